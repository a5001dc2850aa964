/*
 * Runs the setup, launcher and client entry points of the program exe, mostly as separate mono
 * processes through Helpers.Run. Checks what they leave in the OrbitDesktop folder and which
 * arguments reach a recording powershell.exe or pwsh.exe script. InstallClientAndOffer prepares an
 * installed client that differs from this build and makes the Server offer this build's version or
 * one above it, which drives the updater tests. Protocol registration, base64 launch arguments and
 * a parse of src/desktop.ps1 are covered too.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// Embedded resources that install and refresh must write byte for byte.
    /// </summary>
    private static readonly string[] Bundled = { "desktop.ps1", "orbit.ico", "orbit-notification.wav" };

    private static byte[] Resource(string name)
    {
        using (Stream stream = typeof(OrbitSetup).Assembly.GetManifestResourceStream(name))
        using (var copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    [Fact]
    public void InstallWritesTheClientFolderUpToTheWindowsShortcuts()
    {
        Helpers.ResetData();
        Helpers.OnUiThread(() =>
        {
            using (var setup = Helpers.New<OrbitSetup>())
                Assert.ThrowsAny<Exception>(() => Helpers.Call(setup, "Install"));
        });
        foreach (string name in Bundled) Assert.Equal(Resource(name), File.ReadAllBytes(Path.Combine(Helpers.Data, name)));
        Assert.True(File.Exists(Path.Combine(Helpers.Data, "OrbitClient.exe")));
        Assert.True(File.Exists(Path.Combine(Helpers.Data, "OrbitLauncher.exe")));
        string[] connection = File.ReadAllLines(Path.Combine(Helpers.Data, "connection.txt"));
        Assert.Equal("https://home-server.example", connection[0]);
        // The second line must be a 64-character lowercase hex token.
        Assert.Matches("^[a-f0-9]{64}$", connection[1]);
    }

    // An installed client that differs from this build, and the version the server offers for this build.
    private static string InstallClientAndOffer(Server server, bool newer)
    {
        Helpers.ResetData(server.Url);
        string client = Path.Combine(Helpers.Data, "OrbitClient.exe");
        File.Copy(Helpers.Exe, client);
        // Appending text makes the installed copy differ from this build, so a replaced client can
        // be told apart.
        File.AppendAllText(client, "installed");
        string version = FileVersionInfo.GetVersionInfo(Helpers.Exe).ProductVersion;
        // This build's ProductVersion must parse as a long. The offer is that number plus one when
        // newer, otherwise the same number: 41 becomes 42 or stays 41.
        server.File("api/desktop/version", (long.Parse(version) + (newer ? 1 : 0)).ToString());
        return client;
    }

    [Fact]
    public void LauncherInstallsANewerClientThenStartsIt()
    {
        using (var server = new Server())
        {
            InstallClientAndOffer(server, true);
            // The server hands out this build at the updater's download path.
            File.Copy(Helpers.Exe, Path.Combine(server.Folder, "api/desktop/OrbitClient.exe"));
            File.Copy(Helpers.Exe, Path.Combine(Helpers.Data, "OrbitLauncher.exe"));
            string bin = Helpers.NewFolder();
            string shell = Helpers.PowerShell(bin);
            // The launcher runs with the recording PowerShell first on PATH and must exit with 0.
            Assert.Equal(0, Helpers.Run(Path.Combine(Helpers.Data, "OrbitLauncher.exe"), "", bin));
            string[] arguments = Helpers.Arguments(shell);
            Assert.Equal(File.ReadAllBytes(Helpers.Exe), File.ReadAllBytes(Path.Combine(Helpers.Data, "OrbitClient.exe")));
            Assert.True(File.Exists(Path.Combine(Helpers.Data, "desktop.ps1")));
            Assert.False(File.Exists(Path.Combine(Helpers.Data, "update-status.txt")));
            // Downloads are named OrbitClient.exe plus a suffix, and none may remain.
            Assert.DoesNotContain(Directory.GetFiles(Helpers.Data), file => Path.GetFileName(file).StartsWith("OrbitClient.exe."));
            Assert.Equal(Path.Combine(Helpers.Data, "desktop.ps1"), arguments[arguments.ToList().IndexOf("-File") + 1]);
        }
    }

    [Fact]
    public void UpdaterLeavesAClientThatIsNotOlder()
    {
        using (var server = new Server())
        {
            string client = InstallClientAndOffer(server, false);
            byte[] installed = File.ReadAllBytes(client);
            bool stopped = false;
            // The offer equals the installed version, so stop must not run and the executable must
            // never be requested.
            OrbitUpdater.CheckAndInstall(server.Url, client, () => stopped = true);
            Assert.False(stopped);
            Assert.Equal(installed, File.ReadAllBytes(client));
            Assert.DoesNotContain(server.Log, line => line.Contains("OrbitClient.exe"));
        }
    }

    [Fact]
    public void ClientSyncsTheLauncherAndStartsDesktopPs1()
    {
        Helpers.ResetData("http://127.0.0.1:8765");
        string client = Path.Combine(Helpers.Data, "OrbitClient.exe");
        File.Copy(Helpers.Exe, client);
        string bin = Helpers.NewFolder();
        string shell = Helpers.PowerShell(bin);
        Assert.Equal(0, Helpers.Run(client, "--run-client", bin));
        // The exact command line: options, desktop.ps1 from the data folder, then the data folder,
        // the server URL and the token from connection.txt.
        Assert.Equal(new[] { "-NoProfile", "-STA", "-WindowStyle", "Hidden", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(Helpers.Data, "desktop.ps1"),
            "-DataDir", Helpers.Data, "-Url", "http://127.0.0.1:8765", "-ClientToken", Helpers.Token }, Helpers.Arguments(shell));
        // Running the client also copies the program to OrbitLauncher.exe.
        Assert.Equal(File.ReadAllBytes(Helpers.Exe), File.ReadAllBytes(Path.Combine(Helpers.Data, "OrbitLauncher.exe")));
    }

    [Fact]
    public void RefreshRewritesTheBundledFilesAndMovesHttpToThePublicServer()
    {
        Helpers.ResetData("http://127.0.0.1:8765");
        string client = Path.Combine(Helpers.Data, "OrbitClient.exe");
        File.Copy(Helpers.Exe, client);
        File.WriteAllText(Path.Combine(Helpers.Data, "desktop.ps1"), "old");
        // No PowerShell is put on PATH; refresh must succeed without starting it.
        Assert.Equal(0, Helpers.Run(client, "--refresh-client"));
        foreach (string name in Bundled) Assert.Equal(Resource(name), File.ReadAllBytes(Path.Combine(Helpers.Data, name)));
        // The first line moves from the local http address to the https one, and the token is
        // kept.
        Assert.Equal(new[] { "https://home-server.example", Helpers.Token }, File.ReadAllLines(Path.Combine(Helpers.Data, "connection.txt")));
    }

    [Fact]
    public void LoneCopyPreparesTheWindow()
    {
        // A copy alone in an empty folder, away from the data folder.
        string lone = Path.Combine(Helpers.NewFolder(), "OrbitSetup.exe");
        File.Copy(Helpers.Exe, lone);
        Assert.Equal(0, Helpers.Run(lone, "--prepare-window"));
    }

    [Fact]
    public void RegisterPointsTheProtocolAtThisExe()
    {
        // Main is called in-process, so the registered command names this test run's Helpers.Exe.
        Helpers.Call(typeof(OrbitSetup), "Main", new object[] { new[] { "--register-local-library" } });
        // %1 is where Windows puts the orbit-local URL being opened.
        Assert.Equal("\"" + Helpers.Exe + "\" --local-library \"%1\"",
            Registry.GetValue(@"HKEY_CURRENT_USER\Software\Classes\orbit-local\shell\open\command", "", null));
    }

    [Fact]
    public void LaunchStartsPowerShellWithTheDecodedArguments()
    {
        string pwsh = Helpers.Script(Path.Combine(Helpers.NewFolder(), "pwsh.exe"));
        // The arguments travel as base64 of UTF-8 text, so the quoted path with a space must still
        // arrive as one argument.
        string arguments = Convert.ToBase64String(Encoding.UTF8.GetBytes("-NoProfile -File \"my script.ps1\""));
        Assert.Equal(0, Helpers.Run(Helpers.Exe, "--launch \"" + pwsh + "\" " + arguments));
        Assert.Equal(new[] { "-NoProfile", "-File", "my script.ps1" }, Helpers.Arguments(pwsh));
    }

    [Fact]
    public void DesktopPs1Parses()
    {
        string root = Path.GetDirectoryName(Helpers.Exe);
        while (!File.Exists(Path.Combine(root, "Orbit.slnx"))) root = Path.GetDirectoryName(root);
        // PowerShell's parser reports syntax errors without running the script; only their count
        // is printed.
        var parse = new ProcessStartInfo(Path.Combine(root, ".tools", "pwsh"), "-NoProfile -Command \"$errors = $null; $tokens = $null; " +
            "[void][System.Management.Automation.Language.Parser]::ParseFile('" + Path.Combine(root, "src", "desktop.ps1") + "', [ref]$tokens, [ref]$errors); $errors.Count\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(parse))
        {
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // block the child.
            Assert.Equal("0", process.StandardOutput.ReadToEnd().Trim());
            process.WaitForExit();
        }
    }
}
