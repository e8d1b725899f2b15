using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace SolraZo.Tests.Settings;

/// <summary>
/// Stand-in for the desktop's folder picker, which the headless platform lacks: the window's
/// storage provider answers every folder pick with the folder given here, and knows no paths.
/// </summary>
public class FolderPicker : DispatchProxy
{
    private string _path = "";

    public static void Answer(TopLevel window, string path)
    {
        var provider = Create<IStorageProvider, FolderPicker>();
        ((FolderPicker)(object)provider)._path = path;
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, provider);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        nameof(IStorageProvider.OpenFolderPickerAsync) => Task.FromResult<IReadOnlyList<IStorageFolder>>([Folder.For(_path)]),
        nameof(IStorageProvider.TryGetFolderFromPathAsync) => Task.FromResult<IStorageFolder?>(null),
        _ => throw new NotSupportedException(method.Name),
    };

    /// <summary>The picked folder: only its name and address.</summary>
    public class Folder : DispatchProxy
    {
        private Uri _address = null!;

        public static IStorageFolder For(string path)
        {
            var folder = Create<IStorageFolder, Folder>();
            ((Folder)(object)folder)._address = new Uri(path);
            return folder;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Path" => _address,
            "get_Name" => System.IO.Path.GetFileName(_address.LocalPath),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name),
        };
    }
}
