/*
 * Shows a dark progress window that runs an Updater on the thread pool the first time the window
 * is displayed, and mirrors the Updater's progress in the window. RunContext carries the form, two
 * Progress<T> reporters and the form's cancellation token into Updater.UpdateAsync. The reporters
 * are created on the UI thread, so OnProgress and Log run there and can update the bar, the labels
 * and the capped log. While the run is active the window will not close unless cancellation has
 * been requested. A failure or cancellation turns the button into a close button and shows an
 * inline error; on success the bar is filled and the window closes itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Progress window shown while updating.
/// Dark, minimal design with a determinate progress bar and percentage.
/// </summary>
public sealed partial class ProgressForm : Form
{
    /// <summary>
    /// Palette used by BuildLayout; BorderColor also serves as the bar track colour and the button
    /// hover colour.
    /// </summary>
    private static readonly Color BackgroundColor = Color.FromArgb(15, 24, 34);   // #0F1822
    private static readonly Color PanelColor = Color.FromArgb(20, 31, 44);        // #141F2C
    private static readonly Color BorderColor = Color.FromArgb(30, 42, 58);       // #1E2A3A
    private static readonly Color TextColor = Color.FromArgb(245, 247, 250);      // #F5F7FA
    private static readonly Color MutedTextColor = Color.FromArgb(143, 163, 188); // #8FA3BC
    private static readonly Color AccentColor = Color.FromArgb(59, 130, 246);     // #3B82F6 – clean solid blue
    private static readonly Color ErrorColor = Color.FromArgb(248, 113, 113);     // #F87171 – soft error red

    /// <summary>
    /// The form owns this source; RunContext.RunUpdateAsync passes its token to the update run, so
    /// Cancel stops the run and lets the window close.
    /// </summary>
    private readonly Updater _updater = new Updater();
    /// <summary>
    /// Cancelled only by CancelButton_Click; its IsCancellationRequested flag also tells
    /// FormClosing to allow the window to close while the run is still active.
    /// </summary>
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// True from the start of ProgressForm_Shown until the update task settles, and cleared by
    /// CloseButton_Click; FormClosing reads it to decide whether to block a close.
    /// </summary>
    private bool _isRunning;

    private Label _titleLabel;
    private Label _descriptionLabel;
    private Label _stepLabel;
    private Panel _barTrack;
    private Panel _barFill;
    private Label _counterLabel;
    private Label _percentLabel;
    private Label _speedLabel;
    private Panel _logPanel;
    private TextBox _logBox;
    private Label _errorLabel;
    private Button _cancelButton;

    /// <summary>
    /// Speed sample state for UpdateSpeed: the time and byte count of the last accepted sample, the
    /// item it belongs to, and the smoothed rate.
    /// </summary>
    private DateTime _speedSampleTime;
    private long _speedSampleBytes;
    private string _speedItem = string.Empty;
    private double _speedBytesPerSecond;

    /// <summary>
    /// Returns an HRESULT, where zero means success; ApplyDarkTitleBar relies on this to choose a
    /// fallback.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    // Embedded icon, falling back to the executable's own icon
    private static Icon? LoadIcon()
    {
        // First pass: returns the first manifest resource whose name ends with the given suffix; a
        // null stream moves on to the next name, and any exception drops through to the executable
        // fallback.
        try
        {
            Assembly asm = typeof(ProgressForm).Assembly;
            string[] names = ResourceLoader.GetResourceNames(asm);
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                if (n.EndsWith(TamperGuard.GetString(-2071580229), StringComparison.OrdinalIgnoreCase))
                {
                    using Stream? s = asm.GetManifestResourceStream(n);
                    if (s != null)
                        return new Icon(s);
                }
            }
        }
        catch { }

        // Second pass: takes the icon associated with this process's main module file; if both
        // passes fail, the form gets a null icon.
        try
        {
            string? exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exe))
                return Icon.ExtractAssociatedIcon(exe);
        }
        catch { }

        return null;
    }

    public ProgressForm()
    {
        Text = TamperGuard.GetString(-2071580264);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 400);
        BackColor = BackgroundColor;
        ForeColor = TextColor;
        Font = new Font(TamperGuard.GetString(-2071580284), 9.0f, FontStyle.Regular, GraphicsUnit.Point);
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = LoadIcon();
        ShowInTaskbar = true;
        // BuildLayout has to run before Shown fires, because OnProgress and ShowError write to the
        // controls it creates.
        BuildLayout();
        // Shown fires once, on first display, so the update starts only after the window is
        // visible.
        Shown += ProgressForm_Shown;
        FormClosing += ProgressForm_FormClosing;
    }

    private void BuildLayout()
    {
        // With the 560-pixel client width this gives 512, which leaves a 24-pixel margin on each
        // side; every row below starts at x = 24 and is stacked from the Bottom of the row above.
        int leftColWidth = ClientSize.Width - 48; // single-column

        // Title
        _titleLabel = new Label
        {
            Text = TamperGuard.GetString(-2071580246),
            Font = new Font(TamperGuard.GetString(-2071580223), 14.0f, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = TextColor,
            BackColor = BackgroundColor,
            AutoSize = false,
            Location = new Point(24, 24),
            Size = new Size(leftColWidth, 28),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(_titleLabel);

        // Description
        _descriptionLabel = new Label
        {
            Text = TamperGuard.GetString(-2071580183),
            Font = new Font(TamperGuard.GetString(-2071580284), 11.0f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = TextColor,
            BackColor = BackgroundColor,
            AutoSize = false,
            Location = new Point(24, _titleLabel.Bottom + 14),
            Size = new Size(leftColWidth, 22),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(_descriptionLabel);

        // Step label (secondary line)
        _stepLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(TamperGuard.GetString(-2071580284), 9.0f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = MutedTextColor,
            BackColor = BackgroundColor,
            AutoSize = false,
            AutoEllipsis = true,
            Location = new Point(24, _descriptionLabel.Bottom + 2),
            Size = new Size(leftColWidth, 18),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(_stepLabel);

        // Bar track
        _barTrack = new Panel
        {
            BackColor = BorderColor,
            Location = new Point(24, _stepLabel.Bottom + 12),
            Size = new Size(leftColWidth, 6)
        };
        Controls.Add(_barTrack);

        // Bar fill
        _barFill = new Panel
        {
            BackColor = AccentColor,
            Location = new Point(0, 0),
            Size = new Size(0, 6)
        };
        // The fill sits inside the track at the origin, and OnProgress only changes its Width, so
        // the bar grows from the left within the track.
        _barTrack.Controls.Add(_barFill);

        // Counter, percentage and speed on the same line above the log.
        // The speed is smoothed so it doesn't thrash around.
        _counterLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(TamperGuard.GetString(-2071580284), 8.5f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = MutedTextColor,
            BackColor = BackgroundColor,
            AutoSize = false,
            Location = new Point(24, _barTrack.Bottom + 4),
            Size = new Size(leftColWidth - 50 - 90 - 16, 16),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The three labels share one row: 512 − 50 − 90 − 16 = 356 for the counter, then 8 + 50
        // for the percentage and 8 + 90 for the speed, which adds up exactly to the 512-pixel
        // track width.
        Controls.Add(_counterLabel);

        _percentLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(TamperGuard.GetString(-2071580284), 8.5f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = TextColor,
            BackColor = BackgroundColor,
            AutoSize = false,
            Visible = false,
            Location = new Point(_counterLabel.Right + 8, _barTrack.Bottom + 4),
            Size = new Size(50, 16),
            TextAlign = ContentAlignment.MiddleRight
        };
        Controls.Add(_percentLabel);

        _speedLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(TamperGuard.GetString(-2071580284), 8.5f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = MutedTextColor,
            BackColor = BackgroundColor,
            AutoSize = false,
            Visible = false,
            Location = new Point(_percentLabel.Right + 8, _barTrack.Bottom + 4),
            Size = new Size(90, 16),
            TextAlign = ContentAlignment.MiddleRight
        };
        Controls.Add(_speedLabel);

        // Dark log panel / container with border
        _logPanel = new Panel
        {
            BackColor = PanelColor,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(24, _counterLabel.Bottom + 8),
            Size = new Size(leftColWidth, 165)
        };
        Controls.Add(_logPanel);

        // Log textbox inside the panel
        _logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = PanelColor,
            ForeColor = MutedTextColor,
            Font = new Font(TamperGuard.GetString(-2071580654), 8.5f, FontStyle.Regular, GraphicsUnit.Point),
            Dock = DockStyle.Fill,
            WordWrap = false,
            TabStop = false,
            Cursor = Cursors.Default
        };
        // The inner padded panel insets the docked text box by 8 pixels from the bordered outer
        // panel.
        Panel panel = new Panel
        {
            Padding = new Padding(8),
            Dock = DockStyle.Fill,
            BackColor = PanelColor
        };
        panel.Controls.Add(_logBox);
        _logPanel.Controls.Add(panel);

        // Error label – only shown if something goes wrong, hidden while active
        _errorLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(TamperGuard.GetString(-2071580284), 9.0f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = ErrorColor,
            BackColor = BackgroundColor,
            AutoSize = false,
            AutoEllipsis = true,
            Visible = false,
            Location = new Point(24, _logPanel.Bottom + 6),
            Size = new Size(leftColWidth, 18),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(_errorLabel);

        // Cancel button – bottom-right corner
        _cancelButton = new Button
        {
            Text = TamperGuard.GetString(-2071580671),
            FlatStyle = FlatStyle.Flat,
            BackColor = PanelColor,
            ForeColor = TextColor,
            Font = new Font(TamperGuard.GetString(-2071580284), 9.0f, FontStyle.Regular, GraphicsUnit.Point),
            Size = new Size(96, 30),
            Location = new Point(ClientSize.Width - 24 - 96, ClientSize.Height - 24 - 30),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        // For the 96×30 button at 560×400, the location works out to (440, 346), a 24-pixel margin
        // from the bottom-right corner.
        _cancelButton.FlatAppearance.BorderColor = BorderColor;
        _cancelButton.FlatAppearance.MouseOverBackColor = BorderColor;
        _cancelButton.Click += CancelButton_Click;
        Controls.Add(_cancelButton);

        // Apply dark title bar on handle creation
        HandleCreated += ProgressForm_HandleCreated;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Main update orchestration
    // ─────────────────────────────────────────────────────────────────────────
    private async void ProgressForm_Shown(object sender, EventArgs e)
    {
        // The nested RunContext can reach the form's private _updater and _cts through Owner, so
        // all three fields must be set before RunUpdateAsync is called.
        RunContext context = new RunContext();
        context.Owner = this;
        _isRunning = true;
        bool completed = false;

        try
        {
            // The update runs on the thread pool; its progress and log lines
            // come back to this window through the two Progress instances.
            context.UpdateProgress = new Progress<Updater.ProgressUpdate>(OnProgress);
            context.TextProgress = new Progress<string>(Log);
            // The await resumes on the UI thread because it captures the WinForms synchronization
            // context, so the catch blocks and the completion code can touch controls directly.
            await Task.Run(() => context.RunUpdateAsync());
            completed = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation surfaces here as OperationCanceledException, either thrown from the
            // update or from the token.
            ShowError(TamperGuard.GetString(-2071580409));
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, goes to the log; only the
            // message goes to the error label.
            AppendLog(TamperGuard.GetString(-2071580368) + ex);
            ShowError(ex.Message);
        }
        finally
        {
            _isRunning = false;
        }

        // After a failure or cancellation the window stays open with the error visible; the user
        // closes it with the button.
        if (!completed)
            return;

        _descriptionLabel.Text = TamperGuard.GetString(-2071580379);
        _stepLabel.Text = string.Empty;
        // The bar is forced to full width in case the last progress report left it short.
        _barFill.Width = _barTrack.Width;
        await Task.Delay(800);
        // _isRunning is already false by now, so FormClosing lets this close through.
        Close();
    }

    private void ProgressForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Blocks a user close, such as the title-bar close button, while the run is active; once
        // Cancel has been pressed, closing is allowed even if the task has not finished yet.
        if (_isRunning && !_cts.IsCancellationRequested) e.Cancel = true;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Log + progress helpers
    // ─────────────────────────────────────────────────────────────────────────
    private void OnProgress(Updater.ProgressUpdate update)
    {
        // An update with an empty status keeps the previous description, while the step line is
        // always replaced and is cleared when the detail is null.
        if (!string.IsNullOrEmpty(update.GetStatus()))
            _descriptionLabel.Text = update.GetStatus();
        _stepLabel.Text = update.GetDetail() ?? string.Empty;

        // Overall progress: the steps already finished plus the fraction
        // of the current step, when the current step reports a size.
        if (update.GetTotalFiles() > 0)
        {
            // The current step counts as still in progress, so CompletedFiles − 1 steps are
            // treated as finished. Example: 4 total, 2 completed and 50 of 100 bytes gives step
            // 0.25, done 0.25 and ratio 0.375, which is 192 pixels of a 512-pixel track. Without
            // byte totals, the same update gives 2 × 0.25 = 0.5.
            double step = 1.0 / update.GetTotalFiles();
            double done = Math.Max(0, update.GetCompletedFiles() - 1) * step; // steps already finished
            double ratio = update.GetTotalBytes() > 0
                ? Math.Min(1.0, done + step * ((double)update.GetCompletedBytes() / update.GetTotalBytes()))
                : Math.Min(1.0, update.GetCompletedFiles() * step);
            _barFill.Width = (int)Math.Round(_barTrack.Width * ratio);
        }

        // The status string also serves as the label that FormatCounter inspects for its prefix.
        _counterLabel.Text = FormatCounter(update.GetStatus() ?? string.Empty, update.GetCompletedFiles(), update.GetTotalFiles());

        // The percentage and speed appear only when there is both a byte total and a detail; the
        // detail acts as the key that identifies the item being measured.
        if (update.GetTotalBytes() > 0 && !string.IsNullOrEmpty(update.GetDetail()))
        {
            // This is the current item's own percentage (for example 50 of 100 bytes gives 50),
            // not the overall ratio shown by the bar.
            int pct = (int)Math.Round(100.0 * update.GetCompletedBytes() / update.GetTotalBytes());
            _percentLabel.Text = pct + TamperGuard.GetString(-2071580618);
            _percentLabel.Visible = true;

            // Estimated download speed shown alongside it, using an
            // exponential moving average so the readout settles down.
            UpdateSpeed(update.GetDetail(), update.GetCompletedBytes());
            _speedLabel.Text = FormatSpeed(_speedBytesPerSecond);
            // The speed stays hidden right after an item changes, because UpdateSpeed resets the
            // rate to zero until a second sample arrives.
            _speedLabel.Visible = _speedBytesPerSecond > 0;
        }
        else
        {
            _percentLabel.Visible = false;
            _speedLabel.Visible = false;
            // Resetting clears _speedItem, so the next item always counts as new and reseeds the
            // sample time, even though _speedSampleTime itself is not cleared here.
            ResetSpeed();
        }
    }

    // Track a moving-average of download speed per current item label so it
    // doesn't thrash up and down.
    private void UpdateSpeed(string item, long received)
    {
        DateTime now = DateTime.UtcNow;
        // A new item seeds the sample and reports no speed yet, so bytes from the previous item
        // never count toward the new rate.
        if (item != _speedItem)
        {
            _speedItem = item;
            _speedSampleTime = now;
            _speedSampleBytes = received;
            _speedBytesPerSecond = 0;
            return;
        }

        double elapsed = (now - _speedSampleTime).TotalMilliseconds;
        // Returning early leaves the old sample in place, so bytes keep accumulating until at
        // least 200 ms have passed since it was taken.
        if (elapsed < 200) return; // avoid wild spikes on very fast polls

        long deltaBytes = received - _speedSampleBytes;
        // If the received count goes backwards, the sample is treated as zero progress instead of
        // a negative rate.
        if (deltaBytes < 0) deltaBytes = 0;

        double instant = deltaBytes / (elapsed / 1000.0);
        // The first real sample is taken as it is; after that each sample carries a weight of 0.3.
        // Example: 1,000,000 bytes in 500 ms gives an instant rate of 2,000,000 B/s, and with a
        // previous rate of 1,000,000 the result is 0.3 × 2M + 0.7 × 1M = 1,300,000.
        _speedBytesPerSecond = _speedBytesPerSecond == 0 ? instant : 0.3 * instant + 0.7 * _speedBytesPerSecond;

        _speedSampleTime = now;
        _speedSampleBytes = received;
    }

    private void ResetSpeed()
    {
        _speedItem = string.Empty;
        _speedSampleBytes = 0;
        _speedBytesPerSecond = 0;
    }

    // Human-readable bytes/sec using binary units. Returns empty string if
    // speed is unknown so callers can clear the label without extra checks.
    private static string FormatSpeed(double bytesPerSecond)
    {
        if (bytesPerSecond <= 0) return string.Empty;
        string[] units = new[] { TamperGuard.GetString(-2071580626), TamperGuard.GetString(-2071580640), TamperGuard.GetString(-2071580581), TamperGuard.GetString(-2071580594) };
        int u = 0;
        double v = bytesPerSecond;
        // Divides by 1024 until the value drops below 1024 or the last of the four units is
        // reached. Example: 1,300,000 becomes 1269.5 and then about 1.24 at the third unit.
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        // Values of 10 or more use the first format string and smaller values use the second, with
        // the scaled value and the unit as arguments.
        return v >= 10 ? string.Format(TamperGuard.GetString(-2071580607), v, units[u]) : string.Format(TamperGuard.GetString(-2071580559), v, units[u]);
    }

    private static string FormatCounter(string label, int position, int total)
    {
        // No counter is shown when there is no step total.
        if (total <= 0) return string.Empty;

        // Derive a short kind prefix from the item label so the counter
        // makes sense even when the window is narrow.
        string kind =
            label.StartsWith(TamperGuard.GetString(-2071580573), StringComparison.OrdinalIgnoreCase) ? TamperGuard.GetString(-2071580505) :
            label.StartsWith(TamperGuard.GetString(-2071580525), StringComparison.OrdinalIgnoreCase) ? TamperGuard.GetString(-2071580525) :
            label.StartsWith(TamperGuard.GetString(-2071580483), StringComparison.OrdinalIgnoreCase) ? TamperGuard.GetString(-2071580483) :
            TamperGuard.GetString(-2071580500);

        return string.Format(TamperGuard.GetString(-2071580458), kind, position, total);
    }

    /// <summary>
    /// Target of the Progress&lt;string&gt; reporter, so it runs on the UI thread.
    /// </summary>
    private void Log(string line)
    {
        AppendLog(line);
    }

    private void AppendLog(string line)
    {
        // Cap the log to ~500 lines so an extremely long update can't consume
        // unbounded memory holding the GUI window open.
        if (_logBox.Lines.Length >= 500)
        {
            // Once 500 lines are reached, only the last 499 are kept, so after the append the box
            // holds 500 again.
            string[] trimmed = new string[499];
            Array.Copy(_logBox.Lines, _logBox.Lines.Length - 499, trimmed, 0, 499);
            _logBox.Lines = trimmed;
        }

        _logBox.AppendText(line + Environment.NewLine);
        // Moving the caret to the end and scrolling to it keeps the newest line in view.
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
    }

    private void ShowError(string message)
    {
        // Show an inline error message and switch the button to a close one.
        _errorLabel.Text = message;
        _errorLabel.Visible = true;
        // The button is re-enabled because CancelButton_Click may have disabled it before the
        // cancellation surfaced here.
        _cancelButton.Text = TamperGuard.GetString(-2071580424);
        _cancelButton.Enabled = true;
        // Removing the handler before adding it keeps it from being attached twice if ShowError
        // runs more than once.
        _cancelButton.Click -= CloseButton_Click;
        _cancelButton.Click += CloseButton_Click;
    }

    private void CloseButton_Click(object sender, EventArgs e)
    {
        // Clearing the flag first keeps FormClosing from blocking this close.
        _isRunning = false;
        Close();
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
        if (!_cts.IsCancellationRequested)
            _cts.Cancel();
        // The button stays disabled until ShowError re-enables it as a close button.
        _cancelButton.Enabled = false;
        _cancelButton.Text = TamperGuard.GetString(-2071580436);
    }

    /// <summary>
    /// The window handle exists by the time this event fires, which ApplyDarkTitleBar needs because
    /// it passes Handle to DWM.
    /// </summary>
    private void ProgressForm_HandleCreated(object sender, EventArgs e)
    {
        ApplyDarkTitleBar();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Dark title bar (Windows 10/11)
    // ─────────────────────────────────────────────────────────────────────────
    private void ApplyDarkTitleBar()
    {
        try
        {
            int useDark = 1;
            // A nonzero HRESULT from attribute 20 triggers a second try with attribute 19; the
            // empty catch also swallows a load failure of dwmapi.dll, so the title bar simply
            // stays light.
            if (DwmSetWindowAttribute(Handle, 20, ref useDark, sizeof(int)) != 0) // DWMWA_USE_IMMERSIVE_DARK_MODE
                DwmSetWindowAttribute(Handle, 19, ref useDark, sizeof(int));       // legacy attribute
        }
        catch {}
    }

    private sealed partial class RunContext
    {
        public ProgressForm Owner;
        public Progress<Updater.ProgressUpdate> UpdateProgress;
        public Progress<string> TextProgress;

        /// <summary>
        /// Hands the caller's two reporters and the owner form's token to the owner's Updater;
        /// ProgressForm_Shown invokes it through Task.Run.
        /// </summary>
        public Task RunUpdateAsync()
        {
            return Owner._updater.UpdateAsync(UpdateProgress, TextProgress, Owner._cts.Token);
        }
    }
}
