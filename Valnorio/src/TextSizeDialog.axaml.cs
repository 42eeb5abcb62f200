/*
 * Dialog that edits a text and a size, returning them as ConfigOptions from Close, or null on
 * cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

/// <summary>Asks for a text and its size; closes with them (ConfigOptions) or with null.</summary>
public sealed partial class TextSizeDialog : Window
{
    private TextBox? _textInput;
    private NumericUpDown? _sizeInput;

    public TextSizeDialog() => InitializeComponent();

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        _textInput = this.FindControl<TextBox>("TextInput");
        _sizeInput = this.FindControl<NumericUpDown>("SizeInput");
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so the controls are loaded and found before
    /// they are filled.
    /// </summary>
    public TextSizeDialog(string? text, int size) : this()
    {
        _textInput!.Text = text;
        _sizeInput!.Value = size;
        Opened += (_, _) => _textInput.Focus();
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e) =>
        Close(new ConfigOptions { Text = _textInput!.Text, Size = (int)(_sizeInput!.Value ?? 16) });

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(null);
}
