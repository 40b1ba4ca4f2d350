/*
 * Relay gives each test fresh folders, environment variables and a current directory, and undoes
 * them on Dispose. For Relay(true) it also runs the gateway.py stub. These settings are
 * process-wide and are also copied into Config's static Home and GatewayBase, so the assembly
 * attribute below turns off parallel test runs. Start and Run launch Program with the same
 * environment, and MailedCode reads codes from the stub's output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test's world: scratch folders for Home, LocalApplicationData, the desktop, the temp folder and the
// Windows stand-ins' state, stubs/ first on PATH, and (when asked) the gateway stand-in on a free port.
// The settings go into this process's environment, so the exe it starts and Config's own calls see the same.
sealed class Relay : IDisposable {
    /// <summary>
    /// The exe under test is the assembly that holds Config.
    /// </summary>
    public static readonly string Exe = typeof(Config).Assembly.Location;
    static readonly string Root = Path.GetTempPath(), SystemPath = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// Walks up from the test output folder until it finds a directory that contains stubs/.
    /// </summary>
    static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
    public readonly string Dir = Path.Combine(Root, "relay-test-" + Guid.NewGuid().ToString("N"));
    public string Program = Exe;
    readonly List<string> mailed = new List<string>();
    Process gateway;

    public Relay(bool withGateway = false) {
        Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
        Environment.CurrentDirectory = Dir;
        Set("CLAUDE_RELAY_HOME", Config.Home = Path.Combine(Dir, "home"));
        Set("TMPDIR", Path.Combine(Dir, "tmp") + "/");
        Set("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        Set("XDG_DESKTOP_DIR", Path.Combine(Dir, "desktop"));
        Set("CLAUDE_RELAY_WINDOWS_STATE", Path.Combine(Dir, "windows"));
        Set("PATH", Stubs + Path.PathSeparator + SystemPath);
        // Without a gateway, the gateway URL is still set, pointing at port 9 on loopback.
        int port = 9;
        if (withGateway) {
            // Binding to port 0 lets the OS pick a free port, which is read and then released so
            // the stub can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            gateway = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Stubs, "gateway.py"), port, Path.Combine(Dir, "accounts.json"))) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output lines arrive on another thread, so every access to mailed locks it.
            gateway.OutputDataReceived += (s, e) => { lock (mailed) { if (e.Data != null) mailed.Add(e.Data); } };
            gateway.BeginOutputReadLine();
            // Waits until the stub accepts TCP connections before any test call reaches it.
            Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
        }
        Set("CLAUDE_RELAY_GATEWAY", Config.GatewayBase = "http://127.0.0.1:" + port);
    }

    static void Set(string name, string value) { Environment.SetEnvironmentVariable(name, value); }

    static string FindStubs(string dir) {
        return Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/', '\\')));
    }

    public static void Until(Func<bool> done) {
        // Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more so that a
        // timeout fails the test.
        for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    // The code that the gateway stand-in "mailed" to this address last.
    public string MailedCode(string email) {
        string code = null;
        // The email is escaped for the pattern, and the last matching line wins, so a resent code
        // replaces an earlier one.
        Until(() => { lock (mailed) { code = mailed.Select(l => Regex.Match(l, "^code for " + Regex.Escape(email) + ": (\\d{6})$")).Where(m => m.Success).Select(m => m.Groups[1].Value).LastOrDefault(); } return code != null; });
        return code;
    }

    // A new account at the gateway stand-in, made the way the window's registration makes it.
    public Config.LoginResult Account(string email, string password) {
        Config.SendCode(email);
        return Config.RegisterApp(email, password, MailedCode(email));
    }

    public Process Start(params string[] args) {
        // Each argument is wrapped in double quotes so arguments containing spaces stay whole.
        return Process.Start(new ProcessStartInfo(Program, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
    }

    public string Run(out int exit, params string[] args) {
        using (var p = Start(args)) {
            // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up
            // and block the child. The result is stdout followed by stderr.
            var stderr = p.StandardError.ReadToEndAsync();
            string stdout = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            exit = p.ExitCode;
            return stdout + stderr.Result;
        }
    }

    public string TempFile(string name) { return Path.Combine(Dir, "tmp", name); }

    public void Dispose() {
        if (gateway != null) { try { gateway.Kill(); } catch (InvalidOperationException) { } gateway.Dispose(); }
        // The current directory is moved out of Dir so the folder can be deleted. A failed delete
        // is ignored.
        Environment.CurrentDirectory = Root;
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
