/*
 * Starts the patcher. It hooks the assembly and resource resolvers, reads an optional process id
 * to wait for and runs the progress window until it closes. Any exception that escapes is appended
 * with a UTC timestamp to a file beside the executable, and the process exits with code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

internal static class Program
{
    /// <summary>
    /// Updater reads this through GetWaitProcessId; it stays null when no valid id was given.
    /// </summary>
    private static Int32? waitProcessId;
    
    public static Int32? GetWaitProcessId()
    {
        return waitProcessId;
    }
    
    private static void SetWaitProcessId(Int32? value)
    {
        waitProcessId = value;
    }

    [STAThread()]
    public static Int32 Main(String[] args)
    {
        try
        {
            // Both resolvers are hooked before ProgressForm is created, so types it needs from
            // catalog assemblies can be resolved.
            AssemblyLoader.RegisterAssemblyResolver();
            ResourceResolver.RegisterResourceResolver();
            SetWaitProcessId(ParseWaitProcessId(args));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (ProgressForm form = new ProgressForm())
            {
                Application.Run(form);
            }
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                String err = Path.Combine(AppContext.BaseDirectory, TamperGuard.GetString(-2071579887));
                String line = DateTime.UtcNow.ToString(TamperGuard.GetString(-2071579847)) + TamperGuard.GetString(-2071579855) + ex?.ToString() + Environment.NewLine;
                File.AppendAllText(err, line);
            }
            catch { }
            return 1;
        }
    }

    private static Int32? ParseWaitProcessId(String[] args)
    {
        // Stopping at Length - 1 ensures args[i + 1] exists; a flag followed by non-numeric text
        // is skipped, the scan continues and the first valid pair wins.
        for (Int32 i = 0; i < args.Length - 1; i++)
        {
            Int32 n;
            if (args[i] == TamperGuard.GetString(-2071579863) && Int32.TryParse(args[i + 1], out n))
                return n;
        }
        return null;
    }
}
