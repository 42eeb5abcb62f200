using System.Collections.Specialized;

public sealed partial class EditorWindow
{
    public EditorWindow(System.Drawing.Bitmap bitmap, string filePath) : this() => throw new NotImplementedException();
    public string? ResultPath => EditorResult;
    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    private void UpdateImageDisplay() => throw new NotImplementedException();
    private void ViewModel_StatusChanged(object? sender, string status) => throw new NotImplementedException();
    private void Annotations_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => throw new NotImplementedException();
}
