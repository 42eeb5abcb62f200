using System;
using System.Diagnostics;
using System.Threading.Tasks;

/// <summary>
/// Waits for a process to exit, killing it if it outlives the timeout.
/// </summary>
public static class ProcessWaiter
{
    /// <summary>
    /// Waits for a process to exit, checking every 250 ms up to the
    /// given timeout. If the process is still running after the timeout,
    /// it is killed.
    /// </summary>
    /// <param name="processId">PID of the process to wait for.</param>
    /// <param name="timeout">Maximum time to wait before giving up.</param>
    /// <param name="cancellationToken">Cancellation support.</param>
    public static async Task WaitForExitAsync(int processId, TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
    {
        // The deadline uses wall-clock UTC, so the total wait is about the timeout plus up to one
        // 250 ms delay.
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Cancellation throws without killing the process.
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRunning(processId)) return;
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }

        // Last-ditch: force-kill so the patcher isn't stuck forever.
        KillProcess(processId);
    }

    private static bool IsRunning(int processId)
    {
        try
        {
            using Process proc = Process.GetProcessById(processId);
            // GetProcessById throws ArgumentException when no such process is running, which
            // counts as exited.
            return !proc.HasExited;
        }
        catch (ArgumentException)
        {
            // Process no longer exists
            return false;
        }
        catch (InvalidOperationException)
        {
            // Process has already exited / can no longer be introspected
            return false;
        }
    }

    private static void KillProcess(int processId)
    {
        try
        {
            using Process proc = Process.GetProcessById(processId);
            // All errors are swallowed, so the caller cannot tell whether the kill took effect.
            proc.Kill();
        }
        catch
        {
            // Best effort – the process may already be gone or we may not have permission
        }
    }
}
