using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Controls.Metadata;
using Avalonia.LogicalTree;
using SolraZo.Foundation;

namespace SolraZo.Views;

/// <summary>
/// A table drawn as a list of rows, each row its own small grid of text, under a header with the
/// same columns. No grid spans the whole table, so rows are never measured against one another.
/// </summary>
internal sealed class Table<T> : DockPanel where T : class
{
    /// <summary>
    /// Width is in pixels. Only the widest column stretches; the others keep exactly this width.
    /// </summary>
    public sealed record Column(string Header, double Width, Func<T, string> Text,
        bool Monospace = false, Func<T, string>? BrushKey = null);

    private readonly IReadOnlyList<Column> _columns;

    public ListBox List { get; }

    public Table(IReadOnlyList<Column> columns, double height, SelectionMode selection = SelectionMode.Single)
    {
        List = new ListBox { Background = Brushes.Transparent };

        _columns = columns;

        // The header uses the same columns as the rows, with a rule under it.
        var header = Cells(columns.Select(c => HeaderCell(c.Header)).ToList());
        header.Margin = new Thickness(9, 0, 9, 4);
        var rule = new Border { Height = 1 };
        Palette.Brush(rule, Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        var headed = new StackPanel();
        headed.Children.Add(header);
        headed.Children.Add(rule);
        SetDock(headed, Dock.Top);
        Children.Add(headed);

        List.Height = height;
        List.SelectionMode = selection;
        List.Classes.Add("table");

        // A null item gets an empty block instead of a row.
        List.ItemTemplate = new FuncDataTemplate<T>((item, _) => item is null ? new TextBlock() : RowFor(item));

        // No horizontal scrolling: the widest column gives up its space instead.
        ScrollViewer.SetHorizontalScrollBarVisibility(List, ScrollBarVisibility.Disabled);
        Children.Add(List);
    }

    /// <summary>The displayed rows, as items.</summary>
    public IEnumerable<T>? Items
    {
        get => List.ItemsSource as IEnumerable<T>;
        set => List.ItemsSource = value;
    }

    /// <summary>The selected rows. Empty when nothing is selected.</summary>
    public IEnumerable<T> Selected => List.SelectedItems?.OfType<T>() ?? Array.Empty<T>();

    private static TextBlock HeaderCell(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Palette.Brush(block, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    private Grid RowFor(T item)
    {
        var cells = new List<Control>();
        foreach (var column in _columns)
        {
            // Text is called again for the accessible name, so it has to return the same string
            // both times.
            var text = column.Text(item);
            var block = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
            block.FontSize = 13;
            if (column.Monospace) block.FontFamily = Ui.Monospace;
            // A null key leaves the block's default foreground.
            if (column.BrushKey is { } keyOf && keyOf(item) is { } key) Palette.Brush(block, TextBlock.ForegroundProperty, key);
            // An empty cell gets no tooltip.
            if (text.Length > 0)
                ToolTip.SetTip(block, text);

            cells.Add(block);
        }

        var row = Cells(cells);
        // A screen reader reads the row as one line: each column in order, empty columns left out.
        AutomationProperties.SetName(row, string.Join(", ", _columns.Select(c => c.Text(item)).Where(t => t.Length > 0)));
        return row;
    }

    /// <summary>Cell controls laid out as pixel columns, vertically centered against one another.</summary>
    private Grid Cells(IReadOnlyList<Control> cells)
    {
        var grid = new Grid();
        // The widest column is the one that absorbs every free pixel; the rest are fixed.
        int widest = 0;
        // The comparison is strict, so among equal widths the first column wins. With no columns
        // this loop never reads the list.
        for (int i = 1; i < _columns.Count; i++)
            if (_columns[i].Width > _columns[widest].Width)
                widest = i;
        for (int i = 0; i < _columns.Count; i++)
        {
            // The stretching column never shrinks below its own width, capped at 120. A width of
            // 300 gets a minimum of 120, a width of 80 a minimum of 80.
            grid.ColumnDefinitions.Add(i == widest
                ? new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = Math.Min(_columns[i].Width, 120) }
                : new ColumnDefinition(new GridLength(_columns[i].Width)));
            // cells needs one control per column; fewer throws here.
            cells[i].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }

        return grid;
    }
}
