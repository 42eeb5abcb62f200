/*
 * Receives global hotkey messages through a hidden, zero-size form and passes the id from each
 * WM_HOTKEY message to the window's _hotKeyPressed delegate. When constructed, the manager passes
 * OnHotKeyPressed to the window's SetCallback. On disposal it calls UnregisterAll before disposing
 * the window. Bindings are kept both in a list and in a dictionary keyed by id.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using SystemTask = System.Threading.Tasks.Task;

#pragma warning disable CA1416, IDE0060, CS0649, CS0169, CS8618

public sealed partial class HotKeyManager : IDisposable
{
      private readonly HotKeyWindow _window;
        private readonly Dictionary<int, HotKeyBinding> _bindingsById = new Dictionary<int, HotKeyBinding>();
private readonly List<HotKeyBinding> _bindings = new List<HotKeyBinding>();
        private nint _mainWindowHandle = IntPtr.Zero;
      private NativeWindowApi.HookHandle _hook;
  private Action<ActionDelegate> _hotKeyAction;

        public HotKeyManager()
        {
    _window = new HotKeyWindow();
            _window.SetCallback(OnHotKeyPressed);
        }

   public void Dispose()
        {
     UnregisterAll();
     _window?.Dispose();
        }

        private sealed partial class HotKeyWindow : Form
        {
         private const int WM_HOTKEY = 0x0312;
         private Action<int> _hotKeyPressed;

  public HotKeyWindow()
  {
     FormBorderStyle = FormBorderStyle.None;
     ShowInTaskbar = false;
    WindowState = FormWindowState.Minimized;
  Opacity = 0d;
    Width = 0;
   Height = 0;
     // Creating the handle here lets the window receive messages even though it is never shown.
     this.CreateHandle();
  }

    protected override void WndProc(ref System.Windows.Forms.Message m)
      {
    if (m.Msg == WM_HOTKEY)
                {
      var id = m.WParam.ToInt32();
        _hotKeyPressed?.Invoke(id);
   }
    base.WndProc(ref m);
      }

     protected override void SetVisibleCore(bool value)
         {
            // Passing false ignores the requested value, so Show or Visible never make the form
            // appear.
            base.SetVisibleCore(false);
        }
 }
}
