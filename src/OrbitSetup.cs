/*
 * Installs, updates and launches a per-user Windows desktop client from one executable, whose role
 * comes from its command-line switches and from the file name it runs under. Main routes switches
 * to OrbitWindowRuntime, OrbitLocalLibrary or a PowerShell launch. Otherwise, a copy named
 * OrbitLauncher or OrbitClient reads connection.txt and either runs the update-then-launch path,
 * hands off to the launcher copy, or starts desktop.ps1 through PowerShell. Without a valid
 * configuration the setup form opens, and its Install copies files, writes the server and token,
 * and creates shortcuts. The launcher and client coordinate through named mutexes and events in
 * the Local namespace.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class OrbitSetup : Form
{
    private const string LinkName = "Orbit Desktop App.lnk";
    /// <summary>
    /// All other paths derive from this folder under LocalApplicationData, so the installation is
    /// per user.
    /// </summary>
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrbitDesktop");
    /// <summary>
    /// Holds exactly two lines, the server authority and a lowercase 64-hex-digit token; any other
    /// content is treated as unconfigured.
    /// </summary>
    private static readonly string Config = Path.Combine(Folder, "connection.txt");
    /// <summary>
    /// The same executable is copied under this name and under Updater; Main picks the role from
    /// the running file's name.
    /// </summary>
    private static readonly string Client = Path.Combine(Folder, "OrbitClient.exe");
    private static readonly string Updater = Path.Combine(Folder, "OrbitLauncher.exe");
    /// <summary>
    /// The initial state reflects whether a Startup shortcut already exists.
    /// </summary>
    private readonly CheckBox startup = new CheckBox();

    [STAThread]
    private static void Main(string[] args)
    {
        // OR-ing adds TLS 1.2 without dropping protocols that are already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        if (args.Length > 0 && (args[0] == "--prepare-window" || args[0] == "--window"))
        {
            try
            {
                OrbitWindowRuntime.Prepare();
                // --window needs exactly one more argument, which is passed to Open;
                // --prepare-window only prepares the runtime.
                if (args[0] == "--window" && args.Length == 2)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    OrbitWindowRuntime.Open(args[1]);
                }
            }
            catch (Exception ex)
            {
                // The exit code reports failure to whatever process started this one.
                Environment.ExitCode = 1;
                MessageBox.Show(ex.Message, "Orbit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        else if (args.Length > 0 && args[0] == "--register-local-library")
        {
            try
            {
                // Failures here produce no message, only exit code 1.
                OrbitLocalLibrary.Register(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                Environment.ExitCode = 1;
            }
        }
        else if (args.Length > 0 && args[0] == "--local-library")
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // A second argument is handled as a protocol invocation; without one the library
                // runs normally.
                if (args.Length > 1) OrbitLocalLibrary.HandleProtocol(args[1]);
                else OrbitLocalLibrary.Run();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Orbit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        else if (args.Length == 3 && args[0] == "--launch")
        {
            try
            {
                string name = Path.GetFileName(args[1]);
                // Only PowerShell executables are accepted, checked by file name; the third
                // argument is Base64 of the UTF-8 argument string handed to that executable.
                if (!string.Equals(name, "powershell.exe", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "pwsh.exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid Orbit launcher configuration.");
                StartDesktop(args[1], Encoding.UTF8.GetString(Convert.FromBase64String(args[2])), Environment.CurrentDirectory);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Orbit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        else
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string executable = Assembly.GetExecutingAssembly().Location;
            string identity = Path.GetFileNameWithoutExtension(executable);
            // Honored only when this process is the installed client copy; it rewrites the client
            // files and then moves an http connection to the public address.
            if (args.Length == 1 && args[0] == "--refresh-client" && executable.Equals(Client, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    InstallClientFiles();
                    MigratePublicConnection();
                }
                catch
                {
                    Environment.ExitCode = 1;
                }
            }
            else
            {
                // Role comes from the file name without extension, so OrbitLauncher.exe runs as
                // the updater and OrbitClient.exe as the desktop client.
                bool updater = identity.Equals("OrbitLauncher", StringComparison.OrdinalIgnoreCase);
                bool desktop = identity.Equals("OrbitClient", StringComparison.OrdinalIgnoreCase);
                // LaunchWithUpdate starts the client with --run-client, which skips the handoff
                // back to the launcher below.
                bool installedClient = args.Length == 1 && args[0] == "--run-client" && desktop;
                if ((args.Length == 0 && (updater || desktop)) || installedClient)
                {
                    try
                    {
                        string[] connection = ReadConfig();
                        // A missing or malformed config leaves this block and opens the setup
                        // form, while a thrown exception shows a message and exits without it.
                        if (connection.Length == 2 && Regex.IsMatch(connection[1], "^[a-f0-9]{64}$"))
                        {
                            string server = ServerAddress(connection[0]);
                            // The client refreshes the launcher copy before deciding which path to
                            // take.
                            if (desktop) SynchronizeUpdater();
                            if (updater && File.Exists(Client))
                            {
                                LaunchWithUpdate(server);
                                return;
                            }
                            // Starting the client with no arguments forwards to the launcher so
                            // the update check runs first.
                            if (desktop && args.Length == 0 && File.Exists(Updater))
                            {
                                StartDesktop(Updater, "", Folder);
                                return;
                            }
                            OrbitWindowRuntime.Prepare();
                            StartConfiguredClient(server, connection[1]);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Orbit Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                Application.Run(new OrbitSetup());
            }
        }
    }
    /// <summary>
    /// Builds a fixed-size dialog; the form closes only when Install succeeds, and otherwise it
    /// shows the error and stays open for another try.
    /// </summary>
    private OrbitSetup()
    {
        Text = "Instalar Orbit";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Font = SystemFonts.MessageBoxFont;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(480, 198);

        FlowLayoutPanel panel = new FlowLayoutPanel {Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20)};
        panel.Controls.Add(new Label {Text = "Orbit Desktop App", AutoSize = true, Font = new Font(Font.FontFamily, 17)});
        panel.Controls.Add(new Label {Text = "Abre Orbit y recibe avisos de rutina. La aplicación se conecta automáticamente al servidor de Orbit.", AutoSize = true, MaximumSize = new Size(425, 0), Margin = new Padding(3, 7, 3, 12)});
        startup.Text = "Iniciar Orbit al iniciar sesión en Windows";
        startup.AutoSize = true;
        startup.Checked = File.Exists(LinkPath(Environment.SpecialFolder.Startup));
        startup.Margin = new Padding(3, 10, 3, 13);
        panel.Controls.Add(startup);
        Button install = new Button {Text = "Instalar y abrir", AutoSize = true};
        install.Click += delegate {
            try { Install(); Close(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Orbit", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        panel.Controls.Add(install);
        Controls.Add(panel);
        AcceptButton = install;
    }

    private static string ServerAddress(string text)
    {
        Uri parsed;
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out parsed) || parsed.UserInfo != "" || parsed.AbsolutePath != "/" || parsed.Query != "" || parsed.Fragment != "")
        {
            throw new ArgumentException("Ingresá una dirección válida de Orbit.");
        }
        string value = parsed.GetLeftPart(UriPartial.Authority);
        if (String.Equals(value, "https://home-server.example", StringComparison.OrdinalIgnoreCase)) return value;
        if (parsed.Scheme != "http") throw new ArgumentException("Usá la dirección pública de Orbit o una IPv4 local.");
        if (parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return value;
        IPAddress address;
        if (!IPAddress.TryParse(parsed.Host, out address)) throw new ArgumentException("Ingresá una dirección IPv4 local o localhost.");
        byte[] bytes = address.GetAddressBytes();
        if (bytes.Length != 4 || (bytes[0] != 10 && bytes[0] != 127 && !(bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) && !(bytes[0] == 192 && bytes[1] == 168)))
        {
            throw new ArgumentException("La dirección debe pertenecer a tu red local.");
        }
        return value;
    }

    private static string[] ReadConfig()
    {
        // A missing file yields an empty array, which every caller treats as unconfigured.
        return File.Exists(Config) ? File.ReadAllLines(Config) : new string[0];
    }

    private static void MigratePublicConnection()
    {
        string[] connection = ReadConfig();
        Uri saved;
        // Only a valid-token config with an http server is rewritten; the token is kept and only
        // the server changes.
        if (connection.Length != 2 || !Regex.IsMatch(connection[1], "^[a-f0-9]{64}$") || !Uri.TryCreate(connection[0], UriKind.Absolute, out saved) || saved.Scheme != Uri.UriSchemeHttp) return;
        WriteConnection("https://home-server.example", connection[1]);
    }

    /// <summary>
    /// Writing to a uniquely named temporary file, then replacing or moving it, keeps readers from
    /// seeing a half-written config; the finally removes the temporary file if the swap did not
    /// consume it.
    /// </summary>
    private static void WriteConnection(string server, string token)
    {
        Directory.CreateDirectory(Folder);
        string temporary = Config + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllLines(temporary, new string[] {server, token});
            if (File.Exists(Config)) File.Replace(temporary, Config, null);
            else File.Move(temporary, Config);
        }
        finally { File.Delete(temporary); }
    }

    private static void SynchronizeUpdater()
    {
        long installed;
        // The copy is skipped when the launcher's ProductVersion parses as a number at or above
        // this threshold; otherwise the launcher is overwritten with this executable.
        if (File.Exists(Updater) && long.TryParse(FileVersionInfo.GetVersionInfo(Updater).ProductVersion, out installed) && installed >= 20261111022126104) return;
        // Up to 30 attempts 100 ms apart wait out a file in use; access denied stops at once, and
        // giving up is silent.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            try { File.Copy(Assembly.GetExecutingAssembly().Location, Updater, true); return; }
            catch (IOException) { Thread.Sleep(100); }
            catch (UnauthorizedAccessException) { return; }
        }
    }

    internal static Uri ReconfigureServer(Uri current, string input)
    {
        string server = input.Trim();
        if (!server.Contains("://"))
        {
            string tailscale = new Uri("https://home-server.example").Authority;
            server = server.TrimEnd('/').Equals(tailscale, StringComparison.OrdinalIgnoreCase) ? "https://home-server.example" : "http://" + server;
        }
        Uri parsed;
        // The regex separates an explicit ":80", which IsDefaultPort also reports, from no port at
        // all, so only the latter is changed to 8765.
        if (Uri.TryCreate(server, UriKind.Absolute, out parsed) && parsed.Scheme == "http" && parsed.IsDefaultPort && !Regex.IsMatch(server, ":\\d+/?$")) server = new UriBuilder(parsed){Port = 8765}.Uri.AbsoluteUri;
        string authority = ServerAddress(server);
        if (authority == current.GetLeftPart(UriPartial.Authority)) return current;
        string token = NewToken();
        WriteConnection(authority, token);
        UriBuilder destination = new UriBuilder(authority);
        destination.Query = current.Query.TrimStart('?');
        destination.Fragment = "desktop=" + token;
        return destination.Uri;
    }

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, the exact form the config regex accepts.
    /// </summary>
    private static string NewToken()
    {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Wraps a path or value in double quotes for the PowerShell command line.
    /// </summary>
    private static string Quote(string text)
    {
        return "\"" + text + "\"";
    }

    private static string LinkPath(Environment.SpecialFolder folder)
    {
        return Path.Combine(Environment.GetFolderPath(folder), LinkName);
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding; each shortcut targets the launcher
    /// with no arguments, so opening it always goes through the update path.
    /// </summary>
    private static void SaveShortcut(Environment.SpecialFolder folder)
    {
        dynamic shortcut = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shortcut.CreateShortcut(LinkPath(folder));
        link.TargetPath = Updater;
        link.Arguments = "";
        link.WorkingDirectory = Folder;
        link.IconLocation = Path.Combine(Folder, "orbit.ico") + ",0";
        link.Description = "Orbit · Cliente de escritorio";
        link.Save();
    }

    /// <summary>
    /// Starts without a shell or console window and returns without waiting for the process.
    /// </summary>
    private static void StartDesktop(string executable, string arguments, string directory)
    {
        Process.Start(new ProcessStartInfo(executable, arguments) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory });
    }

    /// <summary>
    /// The order matters: the running client is stopped before its executable is overwritten, and
    /// the config is written before the launcher starts and reads it. The Startup shortcut is
    /// created or deleted to match the checkbox.
    /// </summary>
    private void Install()
    {
        const string server = "https://home-server.example";
        OrbitWindowRuntime.Prepare();
        string[] existing = ReadConfig();
        // An existing token is reused only when the config already points to the public address,
        // so a reinstall keeps the same pairing.
        string token = existing.Length == 2 && existing[0] == server && Regex.IsMatch(existing[1], "^[a-f0-9]{64}$") ? existing[1] : NewToken();
        StopInstalledClient();
        InstallClientFiles();
        string executable = Assembly.GetExecutingAssembly().Location;
        // This skips copying onto itself when setup runs from the launcher copy.
        if (!String.Equals(executable, Updater, StringComparison.OrdinalIgnoreCase)) File.Copy(executable, Updater, true);
        WriteConnection(server, token);
        SaveShortcut(Environment.SpecialFolder.DesktopDirectory);
        SaveShortcut(Environment.SpecialFolder.Programs);
        if (startup.Checked) SaveShortcut(Environment.SpecialFolder.Startup);
        else File.Delete(LinkPath(Environment.SpecialFolder.Startup));
        StartDesktop(Updater, "", Folder);
    }

    /// <summary>
    /// Signals the client's update event; if that event is absent, no client is running and the
    /// method returns. It then waits up to 3.5 s for the client's instance mutex, counting an
    /// abandoned one as closed. Finally it waits for OrbitClient processes running from Client,
    /// throwing IOException if any is still alive.
    /// </summary>
    private static void StopInstalledClient()
    {
        EventWaitHandle request;
        if (!EventWaitHandle.TryOpenExisting("Local\\OrbitLifeClient.Update", out request)) return;
        using (request) request.Set();
        Mutex instance;
        if (!Mutex.TryOpenExisting("Local\\OrbitLifeClient", out instance)) return;
        bool closed;
        try {
            try { closed = instance.WaitOne(3500); }
            catch (AbandonedMutexException) { closed = true; }
            // The mutex is released right away because acquiring it only proves the client let go.
            if (closed) instance.ReleaseMutex();
            else throw new IOException("Orbit Client is still closing.");
        }
        finally { if (instance != null) instance.Dispose(); }
        DateTime until = DateTime.UtcNow.AddSeconds(5);
        foreach (Process process in Process.GetProcessesByName("OrbitClient"))
        using (process)
        {
            if (process.HasExited) continue;
            // Processes whose path cannot be read are skipped rather than waited on.
            try { if (!process.MainModule.FileName.Equals(Client, StringComparison.OrdinalIgnoreCase)) continue; }
            catch (Win32Exception) { continue; }
            catch (InvalidOperationException) { continue; }
            // Each wait uses what is left of one shared 5-second deadline, so several processes do
            // not extend the total.
            int remaining = Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds);
            if (!process.WaitForExit(remaining)) throw new IOException("Orbit Client is still in use.");
        }
    }

    /// <summary>
    /// A named mutex keeps a second launcher from running concurrently; it returns immediately.
    /// Update errors are written to update-status.txt and launching continues. A running client is
    /// signalled through its Open event; otherwise the client is started with --run-client.
    /// </summary>
    private static void LaunchWithUpdate(string server)
    {
        using (Mutex check = new Mutex(false, "Local\\OrbitClientUpdater"))
        {
            bool owns;
            try { owns = check.WaitOne(0); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns) return;
            try
            {
                // StopInstalledClient is passed as a delegate to the updater.
                try { OrbitUpdater.CheckAndInstall(server, Client, StopInstalledClient); }
                catch (Exception ex)
                {
                    try { File.WriteAllText(Path.Combine(Folder, "update-status.txt"), ex.Message); }
                    catch (IOException) { }
                }
                EventWaitHandle open;
                if (EventWaitHandle.TryOpenExisting("Local\\OrbitLifeClient.Open", out open))
                {
                    using (open) open.Set();
                }
                else StartDesktop(Client, "--run-client", Folder);
            }
            finally { check.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Copies this executable to Client unless it already is Client, registers it, then extracts
    /// three embedded resources, overwriting earlier copies.
    /// </summary>
    private static void InstallClientFiles()
    {
        Directory.CreateDirectory(Folder);
        string single = Assembly.GetExecutingAssembly().Location;
        if (!String.Equals(single, Client, StringComparison.OrdinalIgnoreCase)) File.Copy(single, Client, true);
        OrbitLocalLibrary.Register(Client);
        string[] bundled = new string[] {"desktop.ps1", "orbit.ico", "orbit-notification.wav"};
        foreach (string name in bundled)
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (FileStream destination = File.Create(Path.Combine(Folder, name))) source.CopyTo(destination);
    }

    private static void StartConfiguredClient(string server, string token)
    {
        // Missing client or script files are reinstalled before the launch.
        if (!File.Exists(Client) || !File.Exists(Path.Combine(Folder, "desktop.ps1"))) InstallClientFiles();
        string shell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        // The token goes unquoted; callers pass it only after the 64-hex-digit check, so it holds
        // no spaces.
        string arguments = "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File " + Quote(Path.Combine(Folder, "desktop.ps1")) + " -DataDir " + Quote(Folder) + " -Url " + Quote(server) + " -ClientToken " + token;
        StartDesktop(shell, arguments, Folder);
    }
}
