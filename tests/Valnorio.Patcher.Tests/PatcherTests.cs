/*
 * Tests of the updater. Each test writes the installed files into its folder, publishes a manifest
 * with Publish, and runs Updater.UpdateAsync through Run, whose sinks collect the progress reports
 * and log lines. It then checks the folder, the log and the reports. The in-process listener
 * serves whatever the served map holds for a path. The slow flag throttles the listener so that a
 * progress callback can cancel in the middle of a download. Program's private wait field and
 * parser, the assembly's entry point and AppDomain's event fields are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valnorio.Patcher;
using Xunit;

// The updater works on the folder the program lies in (AppContext.BaseDirectory): each test points it
// at a fresh folder and serves the manifest from a listener on 127.0.0.1. The tests share that state,
// so they live in one class and run one at a time.
public sealed class PatcherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own empty
    /// folder.
    /// </summary>
    readonly String dir = Path.Combine(Path.GetTempPath(), "vp-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The name of the file the updater writes the manifest version into; the first test reads "7"
    /// from it after publishing version 7.
    /// </summary>
    readonly String versionFile = TamperGuard.GetString(-2071580045);
    readonly HttpListener http = new HttpListener();
    /// <summary>
    /// Maps a URL path such as "/manifest.json" or "/files/a.txt" to the body Serve sends; tests
    /// overwrite an entry to inject a bad download.
    /// </summary>
    readonly Dictionary<String, Byte[]> served = new Dictionary<String, Byte[]>();
    readonly List<Updater.ProgressUpdate> updates = new List<Updater.ProgressUpdate>();
    readonly List<String> log = new List<String>();
    readonly CancellationTokenSource cts = new CancellationTokenSource();
    /// <summary>
    /// When set, Serve pauses 200 ms after each 64 KiB chunk and Run cancels at the first report
    /// with downloaded bytes, so the cancel lands mid-download.
    /// </summary>
    Boolean slow;

    public PatcherTests()
    {
        Directory.CreateDirectory(dir);
        // Dispose clears this again, so no test inherits another test's folder.
        AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", dir + Path.DirectorySeparatorChar);
        // Binding to port 0 lets the system pick a free port; the probe is stopped so that
        // HttpListener can take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        String url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        http.Prefixes.Add(url);
        http.Start();
        // Serve keeps accepting requests until Dispose closes the listener.
        Task.Run(Serve);
        // The manifest location reaches the updater through this variable; the "no manifest url"
        // case removes it to make the run fail.
        Environment.SetEnvironmentVariable("VALNORIO_MANIFEST_URL", url + "manifest.json");
    }

    public void Dispose()
    {
        http.Close();
        // Program keeps the wait target in a static field, so the process id set by the wait test
        // would otherwise carry into later tests.
        SetWaitFlag(null);
        Environment.SetEnvironmentVariable("VALNORIO_MANIFEST_URL", null);
        AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Update_BringsFolderToManifest_ThenHasNothingToDo()
    {
        Write("a.txt", "old A");
        Write("extra.txt", "x");
        // Resolves to a sibling of the test folder, e.g. /tmp/vp-abc → /tmp/vp-abc.txt.
        String outside = "../" + Path.GetFileName(dir) + ".txt";
        Publish(7, ("a.txt", "new A"), ("sub/b.bin", new String('b', 200000)), (outside, "out"));
        await Run();
        // extra.txt is gone, so files the manifest does not list are removed.
        Assert.Equal(new[] { versionFile, "a.txt", "sub/b.bin" }, Files());
        Assert.Equal("new A", Read("a.txt"));
        Assert.Equal("7", Read(versionFile));
        // A manifest path with ".." is skipped by the verifier, nothing is written outside the folder.
        Assert.False(File.Exists(Path.Combine(dir, outside)));
        Assert.Contains("Skip invalid path: " + outside, log);
        // The report for sub/b.bin must show 2 of 2 files; the skipped ".." entry is not counted
        // among the three listed.
        Assert.Contains(updates, u => u.GetDetail() == "sub/b.bin" && u.GetCompletedFiles() == 2 && u.GetTotalFiles() == 2 && u.GetTotalBytes() == 200000 && u.GetCompletedBytes() == u.GetTotalBytes());

        // A second run against the same manifest must find the folder already matching.
        log.Clear();
        await Run();
        Assert.Contains(TamperGuard.GetString(-2071578864), log);
    }

    [Fact]
    public async Task Update_WaitsForTheProcessNamedOnTheCommandLine()
    {
        Publish(1);
        // The updater must wait for this 4-second process; the `sleep` command has to be on PATH.
        using (System.Diagnostics.Process sleeper = System.Diagnostics.Process.Start("sleep", "4"))
        {
            MethodInfo parse = typeof(Program).GetMethod("ParseWaitProcessId", BindingFlags.NonPublic | BindingFlags.Static);
            // The private parser turns a flag and a process id into a nullable id, which is stored
            // as the process to wait for.
            SetWaitFlag((Int32?)parse.Invoke(null, new Object[] { new[] { TamperGuard.GetString(-2071579863), sleeper.Id.ToString() } }));
            await Run();
            // The process has ended by the time Run returns, so the update waited for it.
            Assert.True(sleeper.HasExited);
            Assert.Equal(0, sleeper.ExitCode); // it ended by itself, within the 30 s
        }
        // The first progress report carries the waiting status.
        Assert.Equal(TamperGuard.GetString(-2071579462), updates[0].GetStatus());
    }

    [Fact]
    public async Task Cancel_DuringDownload_StopsBeforeAnyChange()
    {
        Write("a.txt", "old A");
        // 1 MiB is 16 chunks of 64 KiB; at 200 ms per chunk the download needs about 3 s, so the
        // cancel arrives long before it ends.
        Publish(2, ("a.txt", new String('n', 1 << 20)));
        slow = true;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(Run);
        Assert.Equal("old A", Read("a.txt"));
        Assert.DoesNotContain(versionFile, Files()); // a partly staged copy is left for the next run to clear
    }

    [Theory]
    [InlineData("server down")]
    [InlineData("md5 never matches")]
    [InlineData("no manifest url")]
    public async Task Failure_LeavesInstalledFilesUntouched(String fault)
    {
        Write("a.txt", "old A");
        Write("extra.txt", "x");
        Publish(3, ("a.txt", "new A"));
        // The listener is stopped here: the server is down for the whole run, not only for one
        // request.
        if (fault == "server down") http.Stop();
        // The body no longer matches the MD5 that Publish put into the manifest.
        if (fault == "md5 never matches") served["/files/a.txt"] = Encoding.UTF8.GetBytes("bad A");
        if (fault == "no manifest url") Environment.SetEnvironmentVariable("VALNORIO_MANIFEST_URL", null);
        await Assert.ThrowsAnyAsync<Exception>(Run);
        Assert.Equal("old A", Read("a.txt"));
        Assert.Equal("x", Read("extra.txt"));
        Assert.False(File.Exists(Path.Combine(dir, versionFile)));
        if (fault == "md5 never matches")
            Assert.Equal(2, log.Count(l => l.StartsWith("[W] a.txt attempt")));
    }

    [Fact]
    public async Task InterruptedCommit_IsRecoveredFromTheJournalFirst()
    {
        Write("a.txt" + Constants.BackupExt, "A");              // moved aside, new file not yet in place
        Write("b.txt", "B");
        Write("b.txt" + Constants.BackupExt, "stale B");        // new file in place, backup left
        // The journal names a.txt as being installed, so the run must settle both backups before
        // updating.
        Write(Constants.PatchJournalFile, "INSTALL a.txt");
        Publish(4, ("a.txt", "A"), ("b.txt", "B"));
        await Run();
        // No backup or journal is left, the version file is written, and the run found nothing
        // more to do.
        Assert.Equal(new[] { versionFile, "a.txt", "b.txt" }, Files());
        Assert.Equal("A", Read("a.txt"));
        Assert.Contains(TamperGuard.GetString(-2071578864), log);
    }

    [Fact]
    public void Main_WithoutDisplay_AppendsCrashLineAndReturnsOne()
    {
        String crashLog = Path.Combine(dir, TamperGuard.GetString(-2071579887));
        // Main is called twice to show that the crash log is appended to, not overwritten.
        Assert.Equal(1, StartWithoutDisplay());
        Assert.Equal(1, StartWithoutDisplay());
        String stamp = DateTime.UtcNow.ToString(TamperGuard.GetString(-2071579847)) + TamperGuard.GetString(-2071579855);
        Assert.Equal(2, File.ReadAllLines(crashLog).Count(l => l.StartsWith(stamp) && l.Contains("Exception")));
    }

    [Fact]
    public void Main_RegistersAssemblyAndResourceResolversFirst()
    {
        StartWithoutDisplay();
        foreach (String name in new[] { "AssemblyResolve", "ResourceResolve" })
        {
            // Each event's private field of the same name holds its multicast delegate; Main has
            // already failed at the window, so any handler found was added before that point.
            Delegate handlers = (Delegate)typeof(AppDomain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            Assert.Contains(handlers.GetInvocationList(), d => d.Method.DeclaringType.Assembly == typeof(Updater).Assembly);
        }
    }

    static Int32 StartWithoutDisplay()
    {
        // Mono's Windows Forms opens the X display named here; none is there, so the window cannot open.
        Environment.SetEnvironmentVariable("DISPLAY", ":4711");
        // Main takes the argument array and returns an Int32 exit code.
        return (Int32)typeof(Updater).Assembly.EntryPoint.Invoke(null, new Object[] { new String[0] });
    }

    static void SetWaitFlag(Int32? pid)
    {
        typeof(Program).GetField("waitProcessId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, pid);
    }

    Task Run()
    {
        // A fresh Updater for each run. Both sinks lock because reports may arrive from other
        // threads.
        return new Updater().UpdateAsync(new Sink<Updater.ProgressUpdate>(u =>
        {
            lock (updates) updates.Add(u);
            // Cancelling from inside the callback stops the run right after the first downloaded
            // bytes are reported.
            if (slow && u.GetCompletedBytes() > 0) cts.Cancel();
        }), new Sink<String>(l => { lock (log) log.Add(l); }), cts.Token);
    }

    void Publish(Int32 version, params (String Path, String Text)[] files)
    {
        // The JSON is built by hand with no escaping, so paths must not contain quotes or
        // backslashes.
        StringBuilder json = new StringBuilder("{\"version\":" + version + ",\"files\":[");
        using (MD5 md5 = MD5.Create())
            foreach ((String path, String text) in files)
            {
                Byte[] data = Encoding.UTF8.GetBytes(text);
                served["/files/" + path] = data;
                // Lowercase hex, two digits per byte; byte 0xAB becomes "ab".
                String hash = String.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
                json.Append(String.Format("{{\"path\":\"{0}\",\"size\":{1},\"md5\":\"{2}\"}},", path, data.Length, hash));
            }
        // Drops the last comma; with no files, Publish(1) gives {"version":1,"files":[]}.
        served["/manifest.json"] = Encoding.UTF8.GetBytes(json.ToString().TrimEnd(',') + "]}");
    }

    async Task Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext context;
            try { context = await http.GetContextAsync(); } catch { return; }
            // Each request runs in its own task, so a throttled download does not hold up other
            // requests.
            _ = Task.Run(async () =>
            {
                Byte[] body;
                if (!served.TryGetValue(context.Request.Url.AbsolutePath, out body))
                    context.Response.StatusCode = 404;
                else
                    try
                    {
                        context.Response.ContentLength64 = body.Length;
                        // Writes in 64 KiB chunks; a 200000-byte body takes four writes, the last
                        // one of 3392 bytes.
                        for (Int32 i = 0; i < body.Length; i += 65536)
                        {
                            await context.Response.OutputStream.WriteAsync(body, i, Math.Min(65536, body.Length - i));
                            if (slow) await Task.Delay(200);
                        }
                    }
                    catch { }
                try { context.Response.Close(); } catch { }
            });
        }
    }

    String[] Files()
    {
        // Relative names use the platform separator, so the expected "sub/b.bin" matches only
        // where that separator is '/'.
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
    }

    String Read(String path) { return File.ReadAllText(Path.Combine(dir, path)); }

    void Write(String path, String text) { File.WriteAllText(Path.Combine(dir, path), text); }

    /// <summary>
    /// Calls the action synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to the synchronization context captured when it was created.
    /// </summary>
    sealed class Sink<T> : IProgress<T>
    {
        readonly Action<T> report;
        public Sink(Action<T> report) { this.report = report; }
        public void Report(T value) { report(value); }
    }
}
