using System;
using System.Collections.ObjectModel;

public sealed partial class ImageAnnotationViewModel : ContentView, IDisposable
{
    public event EventHandler<string>? StatusChanged;
    public ObservableCollection<Annotation> Annotations { get; } = new();
    public void DrawNewAnnotation(CaptureOptions options) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
