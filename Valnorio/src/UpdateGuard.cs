using System;
using System.Windows.Forms;

/// <summary>
/// Keeps a second region selection from starting while one is on screen: the one open is brought
/// to the front instead.
/// </summary>
public static class UpdateGuard
{
    private static Form? _selection;

    public static bool IsBusy() => _selection is { IsDisposed: false };

    public static void Focus()
    {
        var form = _selection;
        try
        {
            form?.BeginInvoke(new Action(form.Activate));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not bring the selection forward: {ex.Message}");
        }
    }

    internal static void Enter(Form form) => _selection = form;

    internal static void Leave() => _selection = null;
}
