/*
 * Shared helpers for the tests: reflection access to private fields and methods, a message pump
 * with a deadline, and one STA thread that runs every form test. It also builds .yak zip packages,
 * serves files over loopback HTTP and sets up a temporary working folder with Yak.exe. The UI
 * thread starts once, when TestSupport is first used, and runs queued actions one after another,
 * so form tests never overlap.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace GarveVan.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Reads non-public instance fields only. A wrong name makes GetField return null, and the call
    /// then throws NullReferenceException.
    /// </summary>
    public static T Get<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Looks the method up by name alone, static or instance. Exceptions thrown by the method
    /// arrive wrapped in TargetInvocationException.
    /// </summary>
    public static object? Call(Type type, string method, object? target, params object?[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    public static bool PumpUntil(Func<bool> done, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Pending window messages are processed every 10 ms, so continuations posted to this
        // thread can run. The last check decides the result, so a timeout returns false.
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }

    /// <summary>
    /// CurrentUICulture is per thread, so this only affects the calling thread.
    /// </summary>
    public static void English() => CultureInfo.CurrentUICulture = new CultureInfo("en-US");

    /// <summary>
    /// The static initializer starts the UI thread the first time TestSupport is used.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // With this context, awaits inside the forms resume on this thread instead of the
            // thread pool.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Blocks waiting for the next action. It is a background thread, so it does not keep
            // the process alive at the end.
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        // Windows Forms needs an STA thread, and the apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// Runs a test's forms on one UI thread, as the host has one, with English texts; awaits in the
    /// forms resume on its message queue, which PumpUntil pumps.
    /// </summary>
    public static void OnUiThread(Action test)
    {
        // The failure is captured on the UI thread and rethrown on the test's thread with its
        // original stack, so xUnit reports it there.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { English(); test(); }
            catch (Exception ex) { failure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        // The calling test blocks until its action has run on the UI thread.
        done.Wait();
        failure?.Throw();
    }

    /// <summary>A .yak as Yak builds it: a zip whose manifest.yml names the package and version.</summary>
    public static byte[] YakPackage(string name, string version)
    {
        using var memory = new MemoryStream();
        // The archive must be disposed before ToArray, so that its closing records are written to
        // the stream.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("manifest.yml").Open()))
                writer.Write($"name: {name}\nversion: {version}\nauthors:\n- Norviren\n");
            using (var writer = new StreamWriter(zip.CreateEntry(name + ".rhp").Open()))
                writer.Write("rhp");
        }
        return memory.ToArray();
    }

    /// <summary>Serves fixed files from a loopback port of this test's own; any other path is 404.</summary>
    public sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string BaseUrl;

        public FileServer(Dictionary<string, byte[]> files)
        {
            // Port 0 makes the system pick a free port. The probe is stopped so HttpListener can
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Requests are served one at a time. GetContext throws once the listener is closed,
            // and that ends the loop.
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    // The leading slash is trimmed so the path matches keys such as
                    // "features.xml". Any other path gets 404.
                    var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                    if (files.TryGetValue(path, out var body))
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>A working folder where the plug-in's own lookup finds "Rhino 9/System/Yak.exe".</summary>
    public sealed class RhinoFolder : IDisposable
    {
        /// <summary>
        /// The previous directory is saved before the constructor changes it, so Dispose can
        /// restore it.
        /// </summary>
        private readonly string _previous = Environment.CurrentDirectory;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "rhino-" + Guid.NewGuid().ToString("N"));

        public RhinoFolder()
        {
            Directory.CreateDirectory(Path.Combine(Root, "Rhino 9", "System"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Yak.exe"), Path.Combine(Root, "Rhino 9", "System", "Yak.exe"));
            // The current directory is process-wide, so tests using this must not run in parallel.
            Environment.CurrentDirectory = Root;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
            Directory.Delete(Root, recursive: true);
            // Also removes the per-user Rhino packages folder, so packages installed by a test do
            // not carry over to later tests.
            var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "packages");
            if (Directory.Exists(packages)) Directory.Delete(packages, recursive: true);
        }
    }
}
