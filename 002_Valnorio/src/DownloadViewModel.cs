public sealed partial class DownloadViewModel : ContentView
{
}
