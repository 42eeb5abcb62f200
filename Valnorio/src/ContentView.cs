using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>Base of the view models bound to the app's views.</summary>
public abstract class ContentView : ObservableObject
{
}
