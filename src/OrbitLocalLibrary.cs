/*
 * Runs a per-user Windows helper behind the orbit-local URL scheme. HandleProtocol parses each
 * request, checks the server origin with AllowedOrigin, and dispatches to Steam launches, emulator
 * setup, ROM download and play, or catalog queries. The window and the catalog requests read and
 * write the same XML catalog under the local application data folder, and both take one named
 * mutex so only one of them edits it at a time. Replies to the web page are encrypted and
 * authenticated with a per-request key and PUT back to the origin under a ticket. Emulator and
 * core choices are kept as small text files beside the catalog, keyed by console or game id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

// Optional local catalog service for Orbit's backwards-compatible "local" targets.
// It runs only on the player's PC and only exposes entries they chose locally.
internal sealed class OrbitLocalLibrary : Form
{
    /// <summary>
    /// Also used by FindWindow in Run to locate an already open window, so the two must stay
    /// identical or a second launch can no longer bring the first window forward.
    /// </summary>
    private const string Caption = "Orbit · Local apps";
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string title);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
    /// <summary>
    /// Root for every setting file, the catalog, installed emulators and the default ROM folder;
    /// methods that write here create it first.
    /// </summary>
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OrbitDesktop");
    /// <summary>
    /// Holds a single folder path; a missing or blank file falls back to the ROMs folder under
    /// DirectoryPath, as RomFolder shows.
    /// </summary>
    private static readonly string RomFolderSetting = Path.Combine(DirectoryPath, "rom-folder.txt");
    private static readonly string Catalog = Path.Combine(
        DirectoryPath, "local-apps.xml");
    /// <summary>
    /// One serializer instance is shared by ReadEntries and Save, so both read and write the same
    /// List&lt;OrbitLocalEntry&gt; XML shape.
    /// </summary>
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<OrbitLocalEntry>));
    private readonly ListView list = new ListView();
    private readonly ComboBox filter = new ComboBox();
    private readonly ImageList icons = new ImageList();
    /// <summary>
    /// In-memory copy of the catalog. Save clears and refills this same list object rather than
    /// replacing it, so lambdas and the hidden scanner instance keep seeing current data.
    /// </summary>
    private readonly List<OrbitLocalEntry> entries;
    /// <summary>
    /// The three selection buttons start disabled; UpdateButtons enables them only while a list row
    /// is selected.
    /// </summary>
    private readonly Button launch = new Button { Text = "Launch", AutoSize = true, Enabled = false };
    private readonly Button edit = new Button { Text = "Edit", AutoSize = true, Enabled = false };
    private readonly Button remove = new Button { Text = "Remove", AutoSize = true, Enabled = false };

    /// <summary>
    /// Writes under HKCU, so no elevation is needed. The default value names the scheme, the empty
    /// "URL Protocol" value marks the key as a URL handler, and the command passes the whole URL as
    /// %1 after --local-library, quoted so paths with spaces survive.
    /// </summary>
    internal static void Register(string launcher)
    {
        using (var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\orbit-local"))
        {
            protocol.SetValue("", "URL:Orbit local apps");
            protocol.SetValue("URL Protocol", "");
            using (var command = protocol.CreateSubKey(@"shell\open\command"))
                command.SetValue("", "\"" + launcher + "\" --local-library \"%1\"");
        }
    }

    /// <summary>
    /// Allows one window per user session. WaitOne(0) never blocks: if another process holds the
    /// mutex, the existing window is located by its caption and brought forward, and this call
    /// returns at once. The mutex is released in finally only after the message loop ends.
    /// </summary>
    internal static void Run()
    {
        // Prevent multiple browser tabs from making simultaneous catalog/import changes.
        using (var single = new Mutex(false, @"Local\OrbitLocalLibrary"))
        {
            bool own;
            try { own = single.WaitOne(0); }
            catch (AbandonedMutexException) { own = true; }
            if (!own)
            {
                IntPtr existing = FindWindow(null, Caption);
                if (existing != IntPtr.Zero) { ShowWindow(existing, 9); SetForegroundWindow(existing); }
                return;
            }
            try { Application.Run(new OrbitLocalLibrary()); }
            finally { single.ReleaseMutex(); }
        }
    }

    internal static void HandleProtocol(string value)
    {
        Uri uri;
        // Only absolute URIs with exactly the orbit-local scheme get past this point; anything
        // else throws before any query value is read.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "orbit-local")
            throw new InvalidOperationException("Invalid Orbit local request.");
        // The action is compared below against bare names without a leading slash, so requests are
        // expected in the form orbit-local:action?query.
        string action = uri.AbsolutePath;
        // ParseQueryString returns null for absent keys, which is why later checks treat null as
        // empty or invalid.
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (action == "library") Run();
        else if (action == "steam-game")
        {
            // The returned origin is not needed here; the call only serves to throw when the
            // origin is not approved.
            AllowedOrigin(query["origin"]);
            uint appId;
            string operation = query["action"];
            if (!uint.TryParse(query["id"], out appId) || appId == 0 ||
                (operation != "install" && operation != "run"))
                throw new InvalidOperationException("Invalid Steam game request.");
            if (SteamDirectory() == null) throw new InvalidOperationException("Install Steam on this PC first.");
            var info = new ProcessStartInfo("steam://" + operation + "/" + appId)
            {
                UseShellExecute = true
            };
            Process.Start(info);
        }
        else if (action == "rom-folder") ChooseRomFolder();
        else if (action == "emulator-install")
        {
            // The emulator id, console and game come from the server's answer to the claimed
            // ticket, not from the URL itself; ConfigureCatalogEmulator still validates them
            // against the embedded list.
            var emulator = ClaimEmulatorInstall(AllowedOrigin(query["origin"]), query["ticket"]);
            ConfigureCatalogEmulator(true, emulator["id"], emulator["system"], emulator["game"]);
        }
        else if (action == "emulator-select")
        {
            AllowedOrigin(query["origin"]);
            // Here the values come straight from the query, and ConfigureCatalogEmulator rejects
            // any id or console pair that the embedded list does not contain.
            ConfigureCatalogEmulator(false, query["id"], query["system"], query["game"]);
        }
        else if (action == "rom" || action == "rom-install" || action == "emulator" ||
                 action == "core" || action == "reset-game")
            RunRom(action, query["system"], query["origin"], query["ticket"], query["name"], query["game"]);
        else if (action == "launch")
        {
            // A missing id becomes an empty string, which the 32-hex-digit pattern below rejects.
            string id = query["id"] ?? "";
            // Never follow stored paths blindly: a malformed/stale catalog must not turn 'launch <app-id>'
            // into starting an unrelated executable or document elsewhere on the guest's PC.
            if (!Regex.IsMatch(id, "^[a-f0-9]{32}$"))
                throw new InvalidOperationException("Invalid local app.");
            // Reads the catalog file fresh instead of through a window instance, so no mutex is
            // taken for a single launch.
            var entry = ReadEntries().Find(item => item.Id == id);
            if (entry == null) throw new InvalidOperationException("This app is no longer in the local catalog. Sync Local apps in Library settings.");
            if (MessageBox.Show("Launch " + entry.Name + " on this PC?", Caption,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                LaunchEntry(entry);
        }
        else if (action == "add" || action == "list" || action == "rom-status" || action == "steam-list")
        {
            // These four actions answer back to the origin. The ticket names the reply slot, and
            // the key must be 128 hex digits, which Protect turns into 64 bytes split into an
            // encryption key and a MAC key.
            string origin = AllowedOrigin(query["origin"]);
            string ticket = query["ticket"] ?? "";
            string secret = query["key"] ?? "";
            if (!Regex.IsMatch(ticket, "^[a-f0-9]{64}$") || !Regex.IsMatch(secret, "^[a-f0-9]{128}$"))
                throw new InvalidOperationException("Invalid Orbit local request.");
            if (action == "steam-list")
            {
                // Failures while scanning Steam are sent to the page as an error reply instead of
                // surfacing as an exception from the protocol handler.
                try { SendReply(origin, ticket, secret, new { items = InstalledSteamGames() }); }
                catch (Exception error) { SendReply(origin, ticket, secret, new { error = error.Message }); }
                return;
            }
            if (action == "rom-status")
            {
                SendReply(origin, ticket, secret, new { items = InstalledRoms() });
                return;
            }
            object result;
            // Uses the same mutex name as Run, so while the Local apps window is open, catalog
            // requests answer with an error instead of waiting or racing the window's edits.
            using (var single = new Mutex(false, @"Local\OrbitLocalLibrary"))
            {
                bool own;
                try { own = single.WaitOne(0); }
                catch (AbandonedMutexException) { own = true; }
                if (!own) result = new { error = "Close the Local apps window, then try again." };
                else
                {
                    try
                    {
                        // A window instance is built but never shown; it supplies the loaded
                        // entries, AddExecutable and Save. Because Visible is false, its dialogs
                        // open without an owner window.
                        using (var scanner = new OrbitLocalLibrary())
                        {
                            if (action == "add") scanner.AddExecutable();
                            bool changed = false;
                            // Entries without an Id get a fresh 32-hex-digit one, the same format
                            // the launch action accepts; the catalog is rewritten only when at
                            // least one was filled in.
                            foreach (var entry in scanner.entries.Where(item => string.IsNullOrEmpty(item.Id)))
                            {
                                entry.Id = Guid.NewGuid().ToString("N");
                                changed = true;
                            }
                            // A copy is passed because Save clears entries before refilling it;
                            // passing the list itself would empty it first and save nothing.
                            if (changed) scanner.Save(new List<OrbitLocalEntry>(scanner.entries));
                            // The reply holds at most 200 items and only id, name and category;
                            // executable paths stay on this PC.
                            result = new
                            {
                                items = scanner.entries.Take(200).Select(item => new
                                {
                                    id = item.Id,
                                    name = item.Name,
                                    category = item.Category
                                }).ToArray()
                            };
                        }
                    }
                    catch (Exception error) { result = new { error = error.Message }; }
                    finally { single.ReleaseMutex(); }
                }
            }
            // The reply is sent after the mutex is released, so a slow or failing PUT does not
            // keep the catalog locked.
            SendReply(origin, ticket, secret, result);
        }
        else throw new InvalidOperationException("Unknown Orbit local request.");
    }

    /// <summary>
    /// Tries, in order, the per-user SteamPath value, the per-user SteamExe value, the 32-bit
    /// machine-wide InstallPath value and the Steam folder under Program Files (x86). Each
    /// candidate counts only if steam.exe actually exists there; null means none matched.
    /// </summary>
    private static string SteamDirectory()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
        {
            string value = key == null ? null : key.GetValue("SteamPath") as string;
            if (!string.IsNullOrEmpty(value) && File.Exists(Path.Combine(value, "steam.exe"))) return value;
            string exe = key == null ? null : key.GetValue("SteamExe") as string;
            if (!string.IsNullOrEmpty(exe) && File.Exists(exe)) return Path.GetDirectoryName(exe);
        }
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (var key = machine.OpenSubKey(@"Software\Valve\Steam"))
        {
            string path = key == null ? null : key.GetValue("InstallPath") as string;
            if (!string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, "steam.exe"))) return path;
        }
        string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        return File.Exists(Path.Combine(fallback, "steam.exe")) ? fallback : null;
    }

    /// <summary>
    /// Returns the first value on a line of the form "key" "value", matched case-insensitively per
    /// line; escaped characters inside the quotes are allowed, and backslash and quote escapes are
    /// undone afterward. For example a line "installdir" "My Game" with key installdir gives My
    /// Game; a missing key gives an empty string. The key goes into the pattern unescaped, so
    /// callers pass plain literal names.
    /// </summary>
    private static string SteamVdfValue(string raw, string key)
    {
        var match = Regex.Match(raw, "(?im)^\\s*\"" + key + "\"\\s+\"((?:\\\\.|[^\"\\\\])*)\"");
        return match.Success ? match.Groups[1].Value.Replace("\\\\", "\\").Replace("\\\"", "\"") : "";
    }

    /// <summary>
    /// Builds the set of library roots from the Steam folder plus every rooted path found in either
    /// libraryfolders.vdf, then reads each library's appmanifest files. A game is kept only with a
    /// nonzero appid, a StateFlags value with bit 4 set, a non-empty name and an installdir that is
    /// one plain folder name existing under steamapps\common. Unreadable files or folders are
    /// skipped rather than failing the whole scan.
    /// </summary>
    internal static object[] InstalledSteamGames()
    {
        string steam = SteamDirectory();
        if (steam == null) return new object[0];
        // Case-insensitive set, so the same library written with different letter case is scanned
        // once.
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { steam };
        foreach (string settings in new[] { Path.Combine(steam, "steamapps", "libraryfolders.vdf"), Path.Combine(steam, "config", "libraryfolders.vdf") })
        {
            if (!File.Exists(settings)) continue;
            try
            {
                // Matches both "path" lines and numbered keys, so both the keyed and the plain
                // numbered layouts of the file contribute library paths.
                foreach (Match match in Regex.Matches(File.ReadAllText(settings), "(?im)^\\s*\"(?:path|[0-9]+)\"\\s+\"((?:\\\\.|[^\"\\\\])*)\""))
                {
                    // Doubled backslashes in the file are undone, so D:\\Games becomes D:\Games
                    // before the rooted-path check.
                    var path = match.Groups[1].Value.Replace("\\\\", "\\");
                    if (Path.IsPathRooted(path)) libraries.Add(path);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Keyed by appid, so an app whose manifest appears in two libraries is reported once, with
        // the last one read winning.
        var games = new Dictionary<uint, object>();
        foreach (string library in libraries)
        {
            string steamApps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(steamApps)) continue;
            string[] manifests;
            try { manifests = Directory.GetFiles(steamApps, "appmanifest_*.acf"); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (var manifest in manifests)
            {
                try
                {
                    // Manifests over 1 MiB are skipped before being read into memory.
                    if (new FileInfo(manifest).Length > 1024 * 1024) continue;
                    string text = File.ReadAllText(manifest);
                    uint appId, stateFlags;
                    if (!uint.TryParse(SteamVdfValue(text, "appid"), out appId) || appId == 0 ||
                        !uint.TryParse(SteamVdfValue(text, "StateFlags"), out stateFlags) || (stateFlags & 4) == 0) continue;
                    string name = SteamVdfValue(text, "name").Trim();
                    string installdir = SteamVdfValue(text, "installdir");
                    // Rejecting ".", ".." and any invalid file-name character keeps the
                    // Path.Combine below to a single folder directly under common.
                    if (name.Length == 0 || installdir.Length == 0 || installdir == "." || installdir == ".." ||
                        installdir.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                        !Directory.Exists(Path.Combine(steamApps, "common", installdir))) continue;
                    // Names are cut to 150 characters before being sent to the page.
                    games[appId] = new { appid = appId, name = name.Substring(0, Math.Min(name.Length, 150)) };
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return games.Values.ToArray();
    }

    /// <summary>
    /// Returns the chosen path, or null when the user cancels; CheckFileExists means a returned
    /// path existed when chosen.
    /// </summary>
    private static string PickFile(string title, string filter)
    {
        using (var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true,
                                                 RestoreDirectory = true })
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// Shared test used by both InstalledRoms and RunRom, so the page's installed list and the play
    /// check agree on what counts as present.
    /// </summary>
    private static bool IsDownloadedRom(string path)
    {
        // A .part file is an incomplete download; an empty file is not a usable ROM either.
        return !path.EndsWith(".part", StringComparison.OrdinalIgnoreCase) &&
               File.Exists(path) && new FileInfo(path).Length > 0;
    }

    /// <summary>
    /// Walks RomFolder\&lt;console&gt;\&lt;game id&gt; and returns only the game folder names, not
    /// the consoles, deduplicated and capped at 2500. A game folder counts only when it holds at
    /// least one completed file, and the 36-character pattern fits the Guid "D" format RunRom uses
    /// for these folders. A missing root yields an empty array.
    /// </summary>
    internal static string[] InstalledRoms()
    {
        string root = RomFolder();
        // Explicit ASCII ranges: `\w` is Unicode-aware in .NET and would read directories back from the
        // browser differently than the server script's ASCII-only console/game-id contract.
        return !Directory.Exists(root) ? new string[0] : Directory.EnumerateDirectories(root)
            .Where(system => Regex.IsMatch(Path.GetFileName(system), @"^[a-z0-9]{1,24}$"))
            .SelectMany(Directory.EnumerateDirectories)
            .Where(gameFolder => Regex.IsMatch(Path.GetFileName(gameFolder), @"^[a-f0-9-]{36}$") &&
                                 Directory.EnumerateFiles(gameFolder).Any(IsDownloadedRom))
            .Select(Path.GetFileName).Distinct().Take(2500).ToArray();
    }

    /// <summary>
    /// The setting file's trimmed text wins when non-empty; otherwise the default ROMs folder is
    /// used. Existence of the chosen folder is not checked here.
    /// </summary>
    private static string RomFolder()
    {
        string chosen = File.Exists(RomFolderSetting) ? File.ReadAllText(RomFolderSetting).Trim() : "";
        return chosen.Length == 0 ? Path.Combine(DirectoryPath, "ROMs") : chosen;
    }

    /// <summary>
    /// Starts the picker at the current ROM folder. Cancelling leaves the setting unchanged;
    /// DirectoryPath is created first because the setting file lives inside it.
    /// </summary>
    private static void ChooseRomFolder()
    {
        using (var dialog = new FolderBrowserDialog {
            Description = "Choose the local folder for Orbit ROM downloads.",
            ShowNewFolderButton = true,
            SelectedPath = RomFolder()
        })
        {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            Directory.CreateDirectory(DirectoryPath);
            File.WriteAllText(RomFolderSetting, dialog.SelectedPath);
        }
    }

    /// <summary>
    /// Runs an asynchronous download inside a modal dialog and returns true when it completes,
    /// false when the user cancelled, and throws with the server or network error otherwise. The
    /// TLS setting applies to the whole process, not just this client.
    /// </summary>
    private static bool DownloadFile(string url, string name, string target, bool officialPackage)
    {
        // Explicit official source pins are redirected by GitHub/RetroArch; HTTPS-only redirect
        // constraints are enforced below. Other downloads stay on origin and keep redirects off.
        if (officialPackage) ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        using (var client = new OrbitDownloadClient(officialPackage) { Proxy = null })
        using (var dialog = new Form { Text = "Orbit · Downloading", ClientSize = new Size(430, 132),
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false })
        {
            var label = new Label { Text = "Downloading " + name + "…", AutoEllipsis = true,
                Location = new Point(14, 14), Size = new Size(400, 23) };
            var progress = new ProgressBar { Style = ProgressBarStyle.Marquee,
                Location = new Point(14, 45), Size = new Size(400, 20) };
            var cancel = new Button { Text = "Cancel", Location = new Point(332, 86), Size = new Size(82, 28) };
            dialog.Controls.AddRange(new Control[] { label, progress, cancel });
            dialog.CancelButton = cancel;
            Exception failure = null;
            bool finished = false, cancelled = false;
            // Shared by the Cancel button and the window's close box; the guard makes repeated
            // clicks or closes issue CancelAsync only once.
            Action cancelDownload = () =>
            {
                if (finished || cancelled) return;
                cancelled = true;
                cancel.Enabled = false;
                label.Text = "Cancelling download…";
                client.CancelAsync();
            };
            cancel.Click += (sender, args) => cancelDownload();
            // Closing is refused until the completion handler has set finished, and an attempt to
            // close is turned into a cancel, so the dialog never closes while the download still
            // writes the file.
            dialog.FormClosing += (sender, args) => { if (!finished) { args.Cancel = true; cancelDownload(); } };
            client.DownloadProgressChanged += (sender, args) =>
            {
                // Percentages are shown only when the server reported a total size; otherwise the
                // bar stays in marquee mode.
                if (finished || cancelled || args.TotalBytesToReceive <= 0) return;
                progress.Style = ProgressBarStyle.Continuous;
                // Clamped because ProgressBar.Value throws outside its 0 to 100 range.
                progress.Value = Math.Max(0, Math.Min(100, args.ProgressPercentage));
                label.Text = "Downloading " + name + "… " + progress.Value + "%";
            };
            client.DownloadFileCompleted += (sender, args) =>
            {
                failure = args.Error;
                cancelled = cancelled || args.Cancelled;
                // finished is set before Close so the FormClosing handler lets this close through.
                finished = true;
                dialog.Close();
            };
            // ShowDialog keeps process lifetime scoped to the download; completion is asynchronous.
            dialog.Shown += (sender, args) =>
            {
                // Started from Shown on the dialog's UI thread, so WebClient raises the progress
                // and completion events back on that thread and the handlers can update controls
                // directly.
                try { client.DownloadFileAsync(new Uri(url), target); }
                catch (Exception error) { failure = error; finished = true; dialog.Close(); }
            };
            dialog.ShowDialog();
            // Cancellation is checked before failure, so a cancelled download returns false even
            // when its completion also carries an error.
            if (cancelled) return false;
            if (failure != null) throw new InvalidOperationException("Could not download " + name + ". " + failure.Message, failure);
            return finished;
        }
    }

    /// <summary>
    /// WebClient variant that sets redirect handling per request and checks every response before
    /// the download proceeds.
    /// </summary>
    private sealed class OrbitDownloadClient : WebClient
    {
        private readonly bool officialPackage;
        public OrbitDownloadClient(bool officialPackage) { this.officialPackage = officialPackage; }
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            // Still reject unsafe redirects below; official packages explicitly follow HTTPS GitHub/RetroArch redirects.
            request.AllowAutoRedirect = officialPackage;
            return request;
        }
        /// <summary>
        /// Runs on the final response after any redirects. Anything other than a 200 answer with a
        /// length other than zero is disposed and turned into a WebException; an unknown length of
        /// -1 still passes.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            var response = (HttpWebResponse)base.GetWebResponse(request, result);
            var final = response.ResponseUri;
            // Only the explicit Orbit emulator package may redirect through HTTPS GitHub/RetroArch asset hosts.
            bool sourceAllowed = !officialPackage || (final.Scheme == Uri.UriSchemeHttps && (new[] {
                "github.com", "release-assets.githubusercontent.com",
                "objects.githubusercontent.com", "dl.dolphin-emu.org", "buildbot.libretro.com" }).Contains(final.Host));
            if (sourceAllowed &&
                response.StatusCode == HttpStatusCode.OK && response.ContentLength != 0) return response;
            response.Dispose();
            throw new WebException("The server returned an invalid download response.");
        }
    }

    /// <summary>
    /// Redeems a 64-hex-digit ticket at the origin with a 5-second timeout, no proxy and no
    /// redirects, and parses the JSON answer into string pairs; the caller reads its id, system and
    /// game keys. Only a 200 answer is accepted.
    /// </summary>
    private static Dictionary<string, string> ClaimEmulatorInstall(string origin, string ticket)
    {
        if (!Regex.IsMatch(ticket ?? "", "^[a-f0-9]{64}$"))
            throw new InvalidOperationException("Start the installation from the Orbit web page.");
        var request = (HttpWebRequest)WebRequest.Create(origin + "/api/emulators/native/" + ticket);
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 5000;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("Emulator installation request expired.");
            return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
        }
    }

    /// <summary>
    /// Looks up the emulator id in the embedded emulators.json list and requires the console to be
    /// one it supports and any game id to be a Guid in "D" form. Installing downloads and verifies
    /// the package; selecting prefers the already installed package and otherwise asks the user.
    /// The final path goes through LocalExecutable and is stored where RunRom reads it. Cancelling
    /// at any step returns without writing.
    /// </summary>
    private static void ConfigureCatalogEmulator(bool install, string id, string system, string game)
    {
        OrbitEmulator entry;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("emulators.json"))
        using (var reader = new StreamReader(stream))
            entry = new JavaScriptSerializer().Deserialize<OrbitEmulator[]>(reader.ReadToEnd())
                .FirstOrDefault(item => item.id == id);
        Guid parsedGame;
        if (entry == null || !entry.systems.Contains(system) ||
            (!string.IsNullOrEmpty(game) && !Guid.TryParseExact(game, "D", out parsedGame)))
            throw new InvalidOperationException("Choose a compatible emulator and console.");
        Directory.CreateDirectory(DirectoryPath);
        string executable;
        if (install)
        {
            if (string.IsNullOrEmpty(entry.package) || !Environment.Is64BitOperatingSystem)
                throw new InvalidOperationException("This package requires a 64-bit Windows PC.");
            executable = InstallEmulator(entry);
            if (executable == null) return;
        }
        else
        {
            // Prefer the guided package's stable, verified install location.
            executable = string.IsNullOrEmpty(entry.package) ? null : InstalledEmulatorPath(entry);
            // File.Exists returns false for null, so entries without a package always fall through
            // to the file picker.
            if (!File.Exists(executable))
            {
                executable = PickFile("Choose " + entry.name + " on this PC", "Windows executables (*.exe)|*.exe");
                if (executable == null) return;
            }
        }
        executable = LocalExecutable(executable);
        // Without a game the choice applies to the console, for example emulator-snes.txt; with a
        // game it applies only to that game as game-emulator-<game id>.txt. The console name needs
        // no separate pattern check here because it must appear in the emulator's list.
        string file = string.IsNullOrEmpty(game) ? "emulator-" + system + ".txt" : "game-emulator-" + game + ".txt";
        File.WriteAllText(Path.Combine(DirectoryPath, file), executable);
        if (!install) MessageBox.Show(entry.name + " is configured for " + (string.IsNullOrEmpty(game) ? system : "this game") + ".",
            "Orbit · Emulators", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The folder name joins the id with the first 12 hex digits of the package hash, so a release
    /// with a different hash installs into a new folder; for example id abc with hash 0123456789ab…
    /// gives Emulators\abc-0123456789ab. The manifest's forward slashes are turned into Windows
    /// separators.
    /// </summary>
    private static string InstalledEmulatorPath(OrbitEmulator entry)
    {
        return Path.Combine(DirectoryPath, "Emulators", entry.id + "-" + entry.sha256.Substring(0, 12),
            entry.executable.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Returns an existing install at once. Otherwise it downloads to a uniquely named archive,
    /// verifies its SHA-256, extracts into a unique staging folder, checks the executable is
    /// present and moves staging into place in one rename. Returns null when the download was
    /// cancelled.
    /// </summary>
    private static string InstallEmulator(OrbitEmulator entry)
    {
        string executable = InstalledEmulatorPath(entry);
        if (File.Exists(executable)) return executable;
        string root = Path.Combine(DirectoryPath, "Emulators");
        Directory.CreateDirectory(root);
        string folder = Path.Combine(root, entry.id + "-" + entry.sha256.Substring(0, 12));
        string staging = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
        string archive = staging + (entry.package.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) ? ".7z" : ".zip");
        try
        {
            if (!DownloadFile(entry.package, entry.name, archive, true)) return null;
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(archive))
            {
                // BitConverter gives uppercase pairs such as AB-CD, so hyphens are removed and the
                // text lowered; the manifest hash must therefore be lowercase hex to match.
                string hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (hash != entry.sha256) throw new InvalidOperationException("This package differs from the verified release. Use the official download page.");
            }
            // Which extractor runs follows the extension chosen from the package URL above.
            if (archive.EndsWith(".7z")) ExtractSevenZip(archive, staging);
            else ExtractEmulator(archive, staging);
            if (!File.Exists(Path.Combine(staging, entry.executable.Replace('/', Path.DirectorySeparatorChar))))
                throw new InvalidOperationException("The emulator executable is missing from the package.");
            // When the move fails because another instance has already finished the same install,
            // the existing executable is accepted instead of failing.
            try { Directory.Move(staging, folder); }
            catch (IOException) { if (!File.Exists(executable)) throw; }
            return executable;
        }
        finally
        {
            // Removes the archive and any leftover staging folder in every case; after a
            // successful move the staging folder no longer exists.
            try { File.Delete(archive); if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Extracts with tar.exe from the Windows system folder, with both paths quoted. Standard error
    /// is read to the end before WaitForExit so a full pipe cannot stall the child; a non-zero exit
    /// code throws with that error text.
    /// </summary>
    private static void ExtractSevenZip(string archive, string staging)
    {
        string tar = Path.Combine(Environment.SystemDirectory, "tar.exe");
        if (!File.Exists(tar)) throw new InvalidOperationException("This package requires the Windows tar tool.");
        Directory.CreateDirectory(staging);
        var start = new ProcessStartInfo(tar, "-xf \"" + archive + "\" -C \"" + staging + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using (var process = Process.Start(start))
        {
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("Could not extract the emulator. " + error.Trim());
        }
    }

    /// <summary>
    /// Each entry's resolved full path must stay inside the staging folder and contain no colon
    /// after it, and the sum of uncompressed sizes may not pass 1 GiB. The trailing separator on
    /// root makes a sibling folder whose name merely starts with the staging name fail the prefix
    /// test.
    /// </summary>
    private static void ExtractEmulator(string archive, string staging)
    {
        Directory.CreateDirectory(staging);
        string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        long total = 0;
        using (var input = File.OpenRead(archive))
        using (var zip = new ZipArchive(input, ZipArchiveMode.Read))
        {
            foreach (var item in zip.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(staging, item.FullName));
                // The size limit is checked by subtraction so the running total cannot overflow;
                // for example with 900 MiB already counted, a 200 MiB entry exceeds the remaining
                // 124 MiB and is rejected.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || target.Substring(root.Length).Contains(":") ||
                    item.Length > 1024L * 1024 * 1024 - total) throw new InvalidOperationException("Invalid emulator archive.");
                total += item.Length;
                // Entries with an empty Name are directory records; the others get their parent
                // folder created first.
                if (item.Name.Length == 0) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // CreateNew makes a second entry for the same file fail instead of overwriting
                    // the first.
                    using (var source = item.Open()) using (var output = new FileStream(target, FileMode.CreateNew)) source.CopyTo(output);
                }
            }
        }
    }

    /// <summary>
    /// Handles the ROM actions: reset-game clears a game's emulator and core choices, core stores a
    /// RetroArch core, emulator stores an emulator choice, rom checks the file and launches it, and
    /// rom-install downloads it. The console always must match the ASCII pattern; the game id, when
    /// present, must be a Guid in "D" form.
    /// </summary>
    private static void RunRom(string action, string system, string origin, string ticket, string name, string game)
    {
        if (!Regex.IsMatch(system ?? "", "^[a-z0-9]{1,24}$")) throw new InvalidOperationException("Invalid console.");
        Guid gameId = Guid.Empty;
        if (!string.IsNullOrEmpty(game) && !Guid.TryParseExact(game, "D", out gameId))
            throw new InvalidOperationException("Invalid game.");
        Directory.CreateDirectory(DirectoryPath);
        string emulatorOverride = Path.Combine(DirectoryPath, "emulator-" + system + ".txt");
        string systemCore = Path.Combine(DirectoryPath, "core-" + system + ".txt");
        string emulatorFile = string.IsNullOrEmpty(game) ? null : Path.Combine(DirectoryPath, "game-emulator-" + game + ".txt");
        string coreFile = string.IsNullOrEmpty(game) ? null : Path.Combine(DirectoryPath, "game-core-" + game + ".txt");
        bool preinstall = action == "rom-install";
        if (action == "reset-game")
        {
            if (emulatorFile == null) throw new InvalidOperationException("Choose a game.");
            // File.Delete does nothing for a path that does not exist, so resetting a game with no
            // saved choices succeeds.
            File.Delete(emulatorFile); File.Delete(coreFile);
            return;
        }
        if (action == "core")
        {
            string core = PickCore(system);
            // A chosen core is stored for the game when one was given, otherwise for the whole
            // console; cancelling stores nothing.
            if (core != null) File.WriteAllText(coreFile ?? systemCore, core);
            return;
        }

        string romPage = null, romFolder = null, romFile = null;
        if (action != "emulator")
        {
            origin = AllowedOrigin(origin);
            // The file name must be a single name with an extension, at most 180 characters, not
            // ending in a dot or space and not a reserved device name even with an extension, so
            // nul.sfc is rejected. A game id is mandatory on these paths.
            if (!Regex.IsMatch(ticket ?? "", "^[a-f0-9]{64}$") || string.IsNullOrEmpty(name) ||
                !Guid.TryParseExact(game, "D", out gameId) || name.Length > 180 ||
                name.EndsWith(".") || name.EndsWith(" ") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(name, "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)",
                    RegexOptions.IgnoreCase) || Path.GetFileName(name) != name || !Path.HasExtension(name))
                throw new InvalidOperationException("Invalid ROM request.");
            // Base for status reports; the suffixes missing, ready, start, heartbeat, stop, failed
            // and rom are appended to it.
            romPage = origin + "/api/games/native/" + ticket + "/";
            // Same console and game-id layout that InstalledRoms scans.
            romFolder = Path.Combine(RomFolder(), system, gameId.ToString("D"));
            romFile = Path.Combine(romFolder, name);
            // Prefer the browser-rendered filename, but also accept one completed file with the
            // same extension. Ambiguous multi-ROM folders safely launch nothing.
            if (!IsDownloadedRom(romFile) && Directory.Exists(romFolder))
            {
                // Capped at two files rather than enumerating the whole folder.
                string extension = Path.GetExtension(name);
                string[] candidates = Directory.EnumerateFiles(romFolder).Where(file => IsDownloadedRom(file) &&
                    string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase)).
                    Take(2).ToArray();
                if (candidates.Length == 1) romFile = candidates[0];
            }
            // A plain rom request with no usable file reports missing and stops; otherwise ready
            // is reported before the emulator is chosen.
            if (!preinstall && !IsDownloadedRom(romFile)) { UpdatePlay(romPage + "missing"); return; }
            if (!preinstall) UpdatePlay(romPage + "ready");
        }

        string retroarch = Path.Combine(DirectoryPath, "retroarch.txt");
        // Lookup order is the game's own emulator, then the console's, then the shared RetroArch
        // path, which Wii U skips; null when none is saved.
        string emulator = File.Exists(emulatorFile) ? File.ReadAllText(emulatorFile)
            : File.Exists(emulatorOverride) ? File.ReadAllText(emulatorOverride)
            : system != "wiiu" && File.Exists(retroarch) ? File.ReadAllText(retroarch)
            : null;
        // The emulator action always asks; a play request asks only when no saved executable still
        // exists, since File.Exists is false for null. Preinstall never asks.
        if (!preinstall && (action == "emulator" || !File.Exists(emulator)))
        {
            emulator = PickFile(system == "wiiu"
                ? "Locate Cemu or choose another Wii U emulator"
                : action == "emulator" ? "Choose an emulator for " + system : "Locate RetroArch or choose another emulator", "Windows executables (*.exe)|*.exe");
            if (emulator == null) return;
            emulator = LocalExecutable(emulator);
            // The emulator action stores the choice for the game when one is given, else for the
            // console; a play request overwrites the game's file only if one exists, else the
            // console's.
            string target = action == "emulator" ? emulatorFile ?? emulatorOverride
                : File.Exists(emulatorFile) ? emulatorFile : emulatorOverride;
            File.WriteAllText(target, emulator);
            // A RetroArch executable chosen as a console default also becomes the shared fallback
            // that other consoles use.
            if (target == emulatorOverride && Path.GetFileName(emulator).Equals("retroarch.exe", StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(retroarch, emulator);
        }
        if (action == "emulator") return;

        string arguments = "";
        if (!preinstall && string.Equals(Path.GetFileName(emulator), "retroarch.exe", StringComparison.OrdinalIgnoreCase))
        {
            // The core is looked up per game first, then per console; when neither exists or the
            // stored file is gone, the user is asked and the answer saved where the lookup
            // pointed.
            string storedCore = File.Exists(coreFile) ? coreFile : systemCore;
            string core = File.Exists(storedCore) ? File.ReadAllText(storedCore) : null;
            if (!File.Exists(core))
            {
                core = PickCore(system);
                if (core == null) return;
                File.WriteAllText(storedCore, core);
            }
            arguments = "-L \"" + core + "\" ";
        }
        string executableName = Path.GetFileName(emulator) ?? "";
        // These executable names get a fixed argument prefix that replaces any core argument set
        // above.
        if (executableName.StartsWith("duckstation-", StringComparison.OrdinalIgnoreCase)) arguments = "-batch -- ";
        else if (executableName.Equals("Dolphin.exe", StringComparison.OrdinalIgnoreCase)) arguments = "-b -e ";
        else if (executableName.Equals("Cemu.exe", StringComparison.OrdinalIgnoreCase)) arguments = "-g ";
        else if (executableName.Equals("pcsx2-qt.exe", StringComparison.OrdinalIgnoreCase)) arguments = "-batch -- ";

        // Unique incomplete file prevents two instances from racing one final path.
        string partial = Path.Combine(romFolder, ".download-" + Guid.NewGuid().ToString("N") + ".part");
        // A per-game lock keyed to the title id keeps two instances from downloading or
        // running the same game at once.
        using (var gameLock = new Mutex(false, @"Local\OrbitRom-" + gameId.ToString("N")))
        {
            bool owned;
            // Non-blocking; an abandoned per-game mutex is treated as owned so a crashed previous
            // run does not lock the game forever.
            try { owned = gameLock.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            try
            {
                if (!owned) throw new InvalidOperationException("This game is already downloading or running on this PC.");
                // Directory creation stays under the lock.
                Directory.CreateDirectory(romFolder);
                if (!IsDownloadedRom(romFile))
                {
                    // The file vanished since the earlier check; a play request reports missing
                    // again instead of downloading.
                    if (!preinstall) { UpdatePlay(romPage + "missing"); return; }
                    // A preinstall download can take minutes; it uses a client without the 5-second
                    // Play-status timeout.
                    using (var downloader = new OrbitDownloadClient(false) { Proxy = null })
                        downloader.DownloadFile(new Uri(romPage + "rom"), partial);
                    // A complete, fresh file may replace one left stale since the browser reported ready.
                    if (File.Exists(romFile)) File.Replace(partial, romFile, null);
                    else File.Move(partial, romFile);
                }
                if (preinstall) { UpdatePlay(romPage + "ready"); return; }
                // The saved path is validated again with LocalExecutable right before starting, so
                // a moved or network executable is refused.
                ProcessStartInfo info = new ProcessStartInfo(LocalExecutable(emulator),
                    arguments + "\"" + romFile + "\"");
                info.WorkingDirectory = Path.GetDirectoryName(emulator);
                info.UseShellExecute = false;
                using (var process = Process.Start(info))
                {
                    // An emulator that exits within 750 ms counts as a failed start, and no start
                    // status is sent.
                    if (process.WaitForExit(750)) throw new InvalidOperationException("The emulator exited before opening the game.");
                    try
                    {
                        UpdatePlay(romPage + "start");
                        // Sends a heartbeat every 15 seconds while the emulator runs; stop is sent
                        // in finally even when heartbeats fail.
                        while (!process.WaitForExit(15000))
                        {
                            // Tolerate a transient loopback/server hiccup; the next heartbeat retries.
                            try { UpdatePlay(romPage + "heartbeat"); } catch (WebException) { }
                        }
                    }
                    finally
                    {
                        try { UpdatePlay(romPage + "stop"); } catch (WebException) { }
                    }
                }
            }
            catch
            {
                // Play requests pass errors on to the caller; for preinstall the error is reported
                // to the server as failed and swallowed.
                if (!preinstall) throw;
                try { UpdatePlay(romPage + "failed"); } catch (WebException) { }
            }
            finally
            {
                // Removes the partial download on every exit; after a successful move it is
                // already gone and the delete does nothing.
                try { File.Delete(partial); }
                catch (IOException) { }
                finally { if (owned) gameLock.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Returns null on cancel. The name test is repeated after the dialog because the dialog filter
    /// alone does not stop other file names from being chosen.
    /// </summary>
    private static string PickCore(string system)
    {
        var choice = PickFile("Choose the RetroArch core for " + system, "Libretro cores (*_libretro.dll)|*_libretro.dll");
        if (choice != null && !choice.EndsWith("_libretro.dll", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a RetroArch *_libretro.dll core.");
        return choice;
    }

    /// <summary>
    /// Sends an empty PUT with a 5-second timeout, no proxy and no redirects; failures throw
    /// WebException, which only the heartbeat, stop and failed reports catch.
    /// </summary>
    private static void UpdatePlay(string url)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "PUT";
        request.ContentLength = 0L;
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 5000;
        using (request.GetResponse()) { }
    }

    internal static string AllowedOrigin(string text)
    {
        Uri uri;
        // A path other than "/", a query, a fragment or user info all reject the address, so only
        // bare origins are accepted.
        if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.UserInfo != "" ||
            uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "")
            throw new InvalidOperationException("Invalid Orbit server address.");
        string normalized = uri.GetLeftPart(UriPartial.Authority);
        // The deliberate default TLS origin; other origins must pass the local checks below.
        if (string.Equals(normalized, "https://home-server.example",
            StringComparison.OrdinalIgnoreCase)) return normalized;
        if (uri.Scheme != "http") throw new InvalidOperationException("Invalid Orbit server address.");
        string connection = Path.Combine(DirectoryPath, "connection.txt");
        if (File.Exists(connection) && File.ReadLines(connection).FirstOrDefault() == normalized)
            return normalized;
        string host = uri.Host;
        IPAddress ip;
        bool local = IPAddress.TryParse(host, out ip) && (IPAddress.IsLoopback(ip) ||
            NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.GetIPProperties().UnicastAddresses
                .Any(address => address.Address.Equals(ip))));
        if (uri.Port == 8765 && (local || host == "localhost" || string.Equals(host,
            Environment.MachineName, StringComparison.OrdinalIgnoreCase))) return normalized;
        throw new InvalidOperationException("Open Orbit from your configured server, then try again.");
    }

    /// <summary>
    /// Turns the 128-hex-digit secret into 64 bytes: the first 32 key AES-256 in CBC mode and the
    /// last 32 key HMAC-SHA256. The output is Base64 of IV, ciphertext and MAC; for example a
    /// 10-byte JSON gives 16 + 16 + 32 = 64 bytes, or 88 Base64 characters. The caller checked the
    /// secret's format already.
    /// </summary>
    private static string Protect(string secret, string json)
    {
        byte[] key = new byte[64];
        for (int index = 0; index < key.Length; index++) key[index] = Convert.ToByte(secret.Substring(index * 2, 2), 16);
        using (Aes aes = Aes.Create())
        {
            aes.Key = key.Take(32).ToArray();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // A fresh random IV for every reply, so equal replies never produce equal ciphertext.
            aes.GenerateIV();
            byte[] plain = Encoding.UTF8.GetBytes(json);
            byte[] encrypted;
            using (var encryptor = aes.CreateEncryptor())
                encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            // IV is prepended; the HMAC covers IV and ciphertext.
            byte[] envelope = aes.IV.Concat(encrypted).ToArray();
            using (var hmac = new HMACSHA256(key.Skip(32).ToArray()))
                return Convert.ToBase64String(envelope.Concat(hmac.ComputeHash(envelope)).ToArray());
        }
    }

    /// <summary>
    /// Serializes the result, wraps the protected text as {"payload":"…"} and PUTs it to the
    /// ticket's slot at the origin. Base64 needs no JSON escaping, which is why plain concatenation
    /// builds the body.
    /// </summary>
    private static void SendReply(string origin, string ticket, string secret, object result)
    {
        string json = new JavaScriptSerializer().Serialize(result);
        byte[] body = Encoding.UTF8.GetBytes("{\"payload\":\"" + Protect(secret, json) + "\"}");
        var request = (HttpWebRequest)WebRequest.Create(
            origin + "/api/local-apps/tickets/" + ticket);
        request.Method = "PUT";
        request.ContentType = "application/json";
        request.ContentLength = body.Length;
        request.AllowAutoRedirect = false;
        request.Proxy = null;
        request.Timeout = 5000;
        using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        using (request.GetResponse()) { }
    }

    /// <summary>
    /// A missing catalog reads as an empty list; a malformed file throws from the deserializer
    /// instead of being treated as empty.
    /// </summary>
    private static List<OrbitLocalEntry> ReadEntries()
    {
        if (!File.Exists(Catalog)) return new List<OrbitLocalEntry>();
        using (var stream = File.OpenRead(Catalog))
            return (List<OrbitLocalEntry>)Serializer.Deserialize(stream);
    }

    /// <summary>
    /// Loads the catalog once and builds the window; later changes go through Save, which keeps
    /// entries in step with the file. The hidden scanner used by HandleProtocol runs this same
    /// constructor.
    /// </summary>
    private OrbitLocalLibrary()
    {
        Text = Caption;
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Font = SystemFonts.MessageBoxFont;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(720, 420);
        MinimumSize = new Size(480, 300);
        entries = ReadEntries();
        var commands = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                                             Padding = new Padding(0, 1, 0, 4) };
        var add = new Button { Text = "Add .exe", AutoSize = true };
        add.Click += (sender, args) => Act(AddExecutable);
        launch.Click += (sender, args) => Act(LaunchSelected);
        edit.Click += (sender, args) => Act(EditSelected);
        remove.Click += (sender, args) => Act(RemoveSelected);
        filter.DropDownStyle = ComboBoxStyle.DropDownList;
        filter.Items.AddRange(new object[] { "All apps", "Games", "Software" });
        filter.SelectedIndex = 0;
        filter.SelectedIndexChanged += (sender, args) => RefreshEntries();
        commands.Controls.AddRange(new Control[] { add, launch, edit, remove, filter });
        icons.ColorDepth = ColorDepth.Depth32Bit;
        icons.ImageSize = new Size(20, 20);
        list.View = View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = false;
        list.Dock = DockStyle.Fill;
        list.SmallImageList = icons;
        list.Columns.Add("Name", 210);
        list.Columns.Add("Category", 90);
        list.Columns.Add("Executable on this PC", 370);
        list.SelectedIndexChanged += (sender, args) => UpdateButtons();
        list.DoubleClick += (sender, args) => Act(LaunchSelected);
        list.KeyDown += (sender, args) => { if (args.KeyCode == Keys.Return) Act(LaunchSelected); };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                                            Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label { Text = "Games and software on this PC", AutoSize = true,
                                         Margin = new Padding(3, 3, 3, 7) }, 0, 0);
        layout.Controls.Add(commands, 0, 1);
        layout.Controls.Add(list, 0, 2);
        Controls.Add(layout);
        RefreshEntries();
    }

    /// <summary>
    /// Accepts only a rooted path ending in .exe that resolves to an existing file on a non-network
    /// drive, and returns its full path; for example C:\Games\..\Tools\a.exe becomes
    /// C:\Tools\a.exe. UNC paths are refused by their leading double backslash.
    /// </summary>
    private static string LocalExecutable(string value)
    {
        if (!Path.IsPathRooted(value) || !string.Equals(Path.GetExtension(value), ".exe",
             StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose a local .exe file.");
        string full = Path.GetFullPath(value);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(full)).DriveType == DriveType.Network)
            throw new InvalidOperationException("Choose an executable on this PC.");
        if (!File.Exists(full)) throw new FileNotFoundException("This executable was moved or is no longer available.", full);
        return full;
    }

    /// <summary>
    /// Routes button and list actions through one handler, so any exception shows as an error box
    /// owned by the window instead of ending the message loop.
    /// </summary>
    private void Act(Action action)
    {
        try { action(); }
        catch (Exception error) { MessageBox.Show(this, error.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Rows carry their catalog entry in Tag, set by RefreshEntries, so the selected row maps
    /// straight back to the entry object.
    /// </summary>
    private OrbitLocalEntry Selected()
    {
        return list.SelectedItems.Count == 0 ? null : (OrbitLocalEntry)list.SelectedItems[0].Tag;
    }

    private void UpdateButtons()
    {
        bool selected = Selected() != null;
        edit.Enabled = remove.Enabled = launch.Enabled = selected;
    }

    /// <summary>
    /// Rebuilds all rows and icons from entries: index 0 shows everything, 1 only Game and 2 only
    /// Software, sorted by name. The generic application icon sits at image 0 and is used whenever
    /// extraction fails, including for executables LocalExecutable now rejects. Reselection uses
    /// reference equality, so callers must pass the object that is now in entries.
    /// </summary>
    private void RefreshEntries(OrbitLocalEntry selected = null)
    {
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            icons.Images.Clear();
            icons.Images.Add(SystemIcons.Application);
            foreach (var entry in entries.Where(item => filter.SelectedIndex == 0 ||
                 item.Category == (filter.SelectedIndex == 1 ? "Game" : "Software")).OrderBy(item => item.Name))
            {
                int imageIndex = 0;
                try
                {
                    using (var icon = Icon.ExtractAssociatedIcon(LocalExecutable(entry.Executable)))
                    {
                        if (icon != null) { imageIndex = icons.Images.Count; icons.Images.Add(icon); }
                    }
                }
                catch { }
                var row = new ListViewItem(new[] { entry.Name, entry.Category, entry.Executable }, imageIndex);
                row.Tag = entry;
                list.Items.Add(row);
                if (ReferenceEquals(entry, selected)) row.Selected = true;
            }
        }
        finally { list.EndUpdate(); }
        UpdateButtons();
    }

    /// <summary>
    /// Picks an executable, normalizes it, enforces the 200-entry cap and rejects a path already
    /// listed, ignoring case. The default name is the file name cut to 100 characters with category
    /// Game, and nothing is saved unless the details dialog is confirmed. DereferenceLinks lets
    /// choosing a shortcut store its target.
    /// </summary>
    private void AddExecutable()
    {
        using (var open = new OpenFileDialog { Title = "Choose a game or program", CheckFileExists = true,
            Filter = "Windows executables (*.exe)|*.exe", RestoreDirectory = true,
            DereferenceLinks = true })
        {
            // Without a visible window, as in the hidden scanner, the dialog opens without an
            // owner.
            if ((Visible ? open.ShowDialog(this) : open.ShowDialog()) != DialogResult.OK) return;
            string executable = LocalExecutable(open.FileName);
            if (entries.Count >= 200) throw new InvalidOperationException("Local apps can hold up to 200 entries.");
            if (entries.Any(existing => string.Equals(existing.Executable, executable, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("This executable is already in Local apps.");
            string name = Path.GetFileNameWithoutExtension(executable);
            var entry = new OrbitLocalEntry {
                Id = Guid.NewGuid().ToString("N"), Executable = executable,
                Name = name.Substring(0, Math.Min(name.Length, 100)), Category = "Game" };
            if (!EntryDialog(entry)) return;
            Save(new List<OrbitLocalEntry>(entries) { entry });
            // The filter is reset to All apps so the new entry is visible and can be selected.
            if (filter.SelectedIndex != 0) filter.SelectedIndex = 0;
            RefreshEntries(entry);
        }
    }

    /// <summary>
    /// Copies the edited name and category into the entry only on Save; Cancel leaves it untouched.
    /// The Save button is disabled while the trimmed name is empty.
    /// </summary>
    private bool EntryDialog(OrbitLocalEntry entry)
    {
        using (var dialog = new Form { Text = "Local app details", Font = Font,
            StartPosition = Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, ClientSize = new Size(330, 140) })
        {
            var name = new TextBox { Text = entry.Name, Dock = DockStyle.Fill, MaxLength = 100 };
            var category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            category.Items.AddRange(new object[] { "Game", "Software" });
            category.SelectedItem = entry.Category;
            var save = new Button { Text = "Save", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            name.TextChanged += (sender, args) => save.Enabled = name.Text.Trim().Length > 0;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            actions.Controls.AddRange(new Control[] { cancel, save });
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3,
                                                 Padding = new Padding(10) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label { Text = "Name", AutoSize = true }, 0, 0);
            layout.Controls.Add(name, 1, 0);
            layout.Controls.Add(new Label { Text = "Category", AutoSize = true }, 0, 1);
            layout.Controls.Add(category, 1, 1);
            layout.Controls.Add(actions, 0, 2);
            layout.SetColumnSpan(actions, 2);
            dialog.Controls.Add(layout);
            dialog.AcceptButton = save;
            dialog.CancelButton = cancel;
            if ((Visible ? dialog.ShowDialog(this) : dialog.ShowDialog()) != DialogResult.OK) return false;
            entry.Name = name.Text.Trim();
            entry.Category = (string)category.SelectedItem;
            return true;
        }
    }

    /// <summary>
    /// Edits a copy so that cancelling leaves the listed entry unchanged; on save the copy replaces
    /// the original by reference and is reselected.
    /// </summary>
    private void EditSelected()
    {
        var entry = Selected();
        if (entry == null) return;
        var updated = new OrbitLocalEntry { Id = entry.Id, Name = entry.Name,
            Executable = entry.Executable, Category = entry.Category };
        if (!EntryDialog(updated)) return;
        Save(entries.Select(item => ReferenceEquals(item, entry) ? updated : item).ToList());
        RefreshEntries(updated);
    }

    private void RemoveSelected()
    {
        var entry = Selected();
        // Nothing changes unless a row is selected and the user confirms the removal.
        if (entry == null || MessageBox.Show(this, "Remove this entry from Local apps?", Caption,
             MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Save(entries.Where(item => !ReferenceEquals(item, entry)).ToList());
        RefreshEntries();
    }

    private void LaunchSelected()
    {
        var entry = Selected();
        if (entry != null) LaunchEntry(entry);
    }

    /// <summary>
    /// Revalidates the stored path with LocalExecutable before starting it, and starts it from its
    /// own folder so relative files next to the executable resolve.
    /// </summary>
    private static void LaunchEntry(OrbitLocalEntry entry)
    {
        string path = LocalExecutable(entry.Executable);
        Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path),
                                                    UseShellExecute = true });
    }

    /// <summary>
    /// Writes the new list to a temporary file and swaps it in, and only then copies it into
    /// entries, so a failed write leaves memory matching the file on disk.
    /// </summary>
    private void Save(List<OrbitLocalEntry> next)
    {
        // Atomic replace, so a browser request cannot observe a partially written catalog.
        Directory.CreateDirectory(DirectoryPath);
        string staged = Catalog + ".tmp";
        using (var stream = File.Create(staged)) Serializer.Serialize(stream, next);
        if (File.Exists(Catalog)) File.Replace(staged, Catalog, null);
        else File.Move(staged, Catalog);
        entries.Clear();
        entries.AddRange(next);
    }

    protected override void Dispose(bool disposing)
    {
        // The image list is not one of the form's child controls, so it is disposed here
        // explicitly.
        if (disposing) icons.Dispose();
        base.Dispose(disposing);
    }
}
