namespace SolraZo.Foundation;

/// The answer a <see cref="MessageDialog"/> returns, by the button that closed it.
public enum MessageBoxResult
{
    OK,
    Cancel,
    Yes,
    No
}

/// The standard button sets of <see cref="MessageDialog.ShowAsync(string, string, MessageBoxButton, MessageBoxImage)"/>.
public enum MessageBoxButton
{
    OK,
    OKCancel,
    YesNo,
    YesNoCancel
}

/// The glyph beside a dialog's text.
public enum MessageBoxImage
{
    None,
    Error,
    Warning,
    Information,
    Question
}
