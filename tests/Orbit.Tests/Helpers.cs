/*
 * Shared plumbing for the tests: resetting the per-user OrbitDesktop folder, making executable
 * shell scripts that record their arguments, running exes under mono with a time limit, polling
 * conditions, and passing all Windows Forms work to one background STA thread. Server runs the
 * OrbitServer executable on a free loopback port and collects its one-line-per-request log. A test
 * usually calls ResetData first, then prepares files or a Server. It drives the program through
 * OnUiThread, Call or Run, and reads results back through Arguments, Log or File.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

internal static class Helpers
{
    /// <summary>
    /// ResetData writes this as the second line of connection.txt, and tests expect the client to
    /// pass it on unchanged.
    /// </summary>
    internal const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrbitDesktop");
    /// <summary>
    /// Path of the assembly holding OrbitSetup; tests copy and run it as setup, client or launcher.
    /// </summary>
    internal static readonly string Exe = typeof(OrbitSetup).Assembly.Location;

    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "orbit-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // Each test starts from an empty OrbitDesktop folder, optionally connected to a server.
    internal static void ResetData(string server = null)
    {
        if (Directory.Exists(Data)) Directory.Delete(Data, true);
        Directory.CreateDirectory(Data);
        // connection.txt holds the server URL on its first line and the token on its second;
        // without a server the file is not written at all.
        if (server != null) File.WriteAllLines(Path.Combine(Data, "connection.txt"), new[] { server, Token });
    }

    // A shell script standing in for a program: it writes its arguments, one a line, to PATH.args.
    internal static string Script(string path, string rest = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The printf line puts every argument on its own newline-ended line, and rest is appended
        // after it, so a script can do more, such as sleep.
        File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"" + path + ".args\"\n" + rest);
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        return path;
    }

    internal static string[] Arguments(string script)
    {
        // Waits for the trailing newline as well as the file, so a half-written .args is not read.
        // With no arguments, printf still writes one empty line, so this also ends then.
        Until(() => File.Exists(script + ".args") && File.ReadAllText(script + ".args").EndsWith("\n"));
        return File.ReadAllLines(script + ".args");
    }

    // Runs an exe under Mono with a time limit, so that a dialog it shows on failure cannot hang the run.
    internal static int Run(string exe, string arguments, string path = null)
    {
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
        // Putting the folder first on PATH makes scripts placed there, such as the ones from
        // PowerShell, win over any real program of the same name.
        if (path != null) start.EnvironmentVariables["PATH"] = path + ":" + start.EnvironmentVariables["PATH"];
        using (Process process = Process.Start(start))
        {
            // After 60 seconds the process is killed and the test fails rather than waiting
            // forever.
            if (!process.WaitForExit(60000)) { process.Kill(); Assert.Fail(Path.GetFileName(exe) + " " + arguments + " did not end."); }
            return process.ExitCode;
        }
    }

    // Windows PowerShell as StartConfiguredClient starts it here: Mono finds the name with its
    // backslashes on PATH, then runs the file with them turned into slashes.
    internal static string PowerShell(string folder)
    {
        // This file's name contains the backslashes literally, so the PATH lookup finds it; the
        // nested file below is the one that runs, so its .args is the one returned.
        Script(Path.Combine(folder, "WindowsPowerShell\\v1.0\\powershell.exe"));
        return Script(Path.Combine(folder, "WindowsPowerShell", "v1.0", "powershell.exe"));
    }

    internal static void Until(Func<bool> condition)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            // Polling on the UI thread itself must pump messages, or the window work the condition
            // waits on would never run.
            if (Thread.CurrentThread == Ui) Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    // Mono posts every Windows Forms continuation to the thread that made the first control,
    // so all Windows Forms code of the run goes through this one thread, as in the program.
    private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
    /// <summary>
    /// Declared after Work, so the collection is initialized before this thread starts taking from
    /// it.
    /// </summary>
    private static readonly Thread Ui = StartUi();

    private static Thread StartUi()
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                Action action;
                // Waits at most 20 ms for an action and then pumps messages either way, so open
                // windows keep processing between actions.
                if (Work.TryTake(out action, 20)) action();
                Application.DoEvents();
            }
        }) { IsBackground = true };
        // Windows Forms controls expect a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    internal static void OnUiThread(Action action)
    {
        Exception failure = null;
        var done = new ManualResetEventSlim();
        // Exceptions are caught on the UI thread and rethrown below with their original stack, so
        // a failed assertion inside action fails the calling test.
        Work.Add(() =>
        {
            try { action(); }
            catch (Exception error) { failure = error; }
            finally { done.Set(); }
        });
        // If the action has not finished after 90 seconds, the caller gets a TimeoutException.
        if (!done.Wait(90000)) throw new TimeoutException();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static IEnumerable<T> Find<T>(Control parent) where T : Control
    {
        // Walks the whole control tree depth-first, yielding each child before that child's own
        // descendants.
        return parent.Controls.Cast<Control>().SelectMany(child => (child is T ? new[] { (T)child } : new T[0]).Concat(Find<T>(child)));
    }

    internal static object Call(object target, string name, params object[] arguments)
    {
        Type type = target as Type ?? target.GetType();
        // A Type target means a static method, invoked with null. Only non-public methods are
        // found, and the inner exception is rethrown unwrapped so Assert.Throws sees its real
        // type.
        try { return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target is Type ? null : target, arguments); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    internal static T New<T>()
    {
        // Looks up only a non-public parameterless constructor.
        return (T)typeof(T).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(null);
    }
}

// The Orbit server stand-in (stubs/OrbitServer) on a free port, serving a folder of its own.
internal sealed class Server : IDisposable
{
    private readonly Process process;
    private readonly List<string> log = new List<string>();
    internal readonly string Folder = Helpers.NewFolder();
    internal readonly string Url;

    internal Server()
    {
        // Binding port 0 lets the OS choose a free port; the listener is stopped so the server
        // process can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string exe = Path.Combine(Path.GetDirectoryName(Helpers.Exe), "OrbitServer.exe");
        // Url has no trailing slash, and the listener prefix needs one, so it is added here.
        process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Folder + "\" " + Url + "/") { UseShellExecute = false, RedirectStandardOutput = true });
        // Each line the server prints, "method path status", is kept under the lock, since output
        // arrives on another thread.
        process.OutputDataReceived += (sender, line) => { if (line.Data != null) lock (log) log.Add(line.Data); };
        process.BeginOutputReadLine();
        // The server counts as ready once any HTTP answer arrives: a 404 for the empty folder
        // still carries a response, while a refused connection has none and keeps the loop
        // polling.
        Helpers.Until(() =>
        {
            try { using (new WebClient().OpenRead(Url + "/")) return true; }
            catch (WebException error) { return error.Response != null; }
        });
    }

    internal string[] Log
    {
        get { lock (log) return log.ToArray(); }
    }

    /// <summary>
    /// With content, it writes the file under Folder, creating folders, and returns its full path.
    /// Without content, it returns the file's text, for example what a PUT stored.
    /// </summary>
    internal string File(string path, string content = null)
    {
        string file = Path.Combine(Folder, path);
        if (content == null) return System.IO.File.ReadAllText(file);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        System.IO.File.WriteAllText(file, content);
        return file;
    }

    public void Dispose()
    {
        // The server loops forever, so killing the process is how it stops.
        process.Kill();
        process.Dispose();
    }
}
