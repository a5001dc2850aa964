/*
 * Exercises OrbitLocalLibrary through its orbit-local: protocol handler and its window: the saved
 * catalog and its filter, refusal of unknown or malformed ids, and the list, steam-list,
 * rom-install, rom and emulator-install actions against a local Server. Replies the handler stores
 * on the server are checked and decrypted by Reply with the Key sent in the request. Server-side
 * effects are read from the Server's request log. The embedded emulators.json catalog and
 * AllowedOrigin are checked as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

public class LocalLibraryTests
{
    private const string Ticket = "fedcba9876543210fedcba9876543210fedcba9876543210fedcba9876543210";
    /// <summary>
    /// 64 bytes, 00 through 3f, written as 128 hex characters; Reply turns the string back into the
    /// same bytes.
    /// </summary>
    private static readonly string Key = string.Concat(Enumerable.Range(0, 64).Select(index => index.ToString("x2")));

    private static void SaveCatalog(params OrbitLocalEntry[] entries)
    {
        using (var stream = File.Create(Path.Combine(Helpers.Data, "local-apps.xml")))
            new XmlSerializer(typeof(List<OrbitLocalEntry>)).Serialize(stream, entries.ToList());
    }

    // Opens the payload that SendReply stored on the server, as the Orbit page does.
    private static Dictionary<string, object> Reply(Server server)
    {
        var json = new JavaScriptSerializer();
        // The stored ticket file is a JSON object whose payload field is the base64 envelope.
        string payload = (string)json.Deserialize<Dictionary<string, object>>(server.File("api/local-apps/tickets/" + Ticket))["payload"];
        byte[] envelope = Convert.FromBase64String(payload);
        // The first 32 key bytes are the AES key and the last 32 are the HMAC key.
        byte[] key = Enumerable.Range(0, 64).Select(index => Convert.ToByte(Key.Substring(index * 2, 2), 16)).ToArray();
        using (var hmac = new HMACSHA256(key.Skip(32).ToArray()))
            Assert.Equal(envelope.Skip(envelope.Length - 32), hmac.ComputeHash(envelope, 0, envelope.Length - 32));
        using (Aes aes = Aes.Create())
        using (ICryptoTransform decryptor = aes.CreateDecryptor(key.Take(32).ToArray(), envelope.Take(16).ToArray()))
        {
            // The ciphertext lies between IV and tag: for a 96-byte envelope, that is 48 bytes
            // starting at offset 16.
            byte[] plain = decryptor.TransformFinalBlock(envelope, 16, envelope.Length - 48);
            return (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(plain));
        }
    }

    private static void Request(string action, Server server, string query = "")
    {
        // Built as the page would send it: action, escaped origin, the fixed ticket, then any
        // extra query. It runs on the shared UI thread.
        Helpers.OnUiThread(() => OrbitLocalLibrary.HandleProtocol("orbit-local:" + action + "?origin=" + Uri.EscapeDataString(server.Url) + "&ticket=" + Ticket + query));
    }

    [Fact]
    public void CatalogIsSavedAndReadBackByTheWindow()
    {
        Helpers.ResetData();
        var game = new OrbitLocalEntry { Id = Guid.NewGuid().ToString("N"), Name = "Game", Executable = Helpers.Exe, Category = "Game" };
        var tool = new OrbitLocalEntry { Id = Guid.NewGuid().ToString("N"), Name = "Tool", Executable = Helpers.Exe, Category = "Software" };
        Helpers.OnUiThread(() =>
        {
            // Saved with tool first, yet the second window must list Game before Tool.
            using (var window = Helpers.New<OrbitLocalLibrary>()) Helpers.Call(window, "Save", new List<OrbitLocalEntry> { tool, game });
            using (var window = Helpers.New<OrbitLocalLibrary>())
            {
                ListView list = Helpers.Find<ListView>(window).Single();
                Assert.Equal(new[] { "Game", "Tool" }, list.Items.Cast<ListViewItem>().Select(item => item.Text));
                // Selecting the third filter entry must leave tool as the only listed item.
                Helpers.Find<ComboBox>(window).Single().SelectedIndex = 2;
                Assert.Equal(tool.Id, ((OrbitLocalEntry)list.Items.Cast<ListViewItem>().Single().Tag).Id);
            }
        });
    }

    [Fact]
    public void LaunchRefusesAnIdThatIsNotInTheCatalog()
    {
        Helpers.ResetData();
        SaveCatalog(new OrbitLocalEntry { Id = Guid.NewGuid().ToString("N"), Name = "Game", Executable = Helpers.Exe, Category = "Game" });
        // An id absent from the catalog and an id holding a path segment are refused with
        // different messages.
        Exception missing = Assert.Throws<InvalidOperationException>(() => OrbitLocalLibrary.HandleProtocol("orbit-local:launch?id=" + Guid.NewGuid().ToString("N")));
        Assert.Contains("no longer in the local catalog", missing.Message);
        Exception invalid = Assert.Throws<InvalidOperationException>(() => OrbitLocalLibrary.HandleProtocol("orbit-local:launch?id=..%2Fgame"));
        Assert.Equal("Invalid local app.", invalid.Message);
    }

    [Fact]
    public void ListRepliesWithTheCatalogEncryptedForTheTicket()
    {
        using (var server = new Server())
        {
            Helpers.ResetData(server.Url);
            // The entry is saved without an Id, yet the reply must give it a 32-character
            // lowercase hex id.
            SaveCatalog(new OrbitLocalEntry { Name = "Game", Executable = Helpers.Exe, Category = "Game" });
            Request("list", server, "&key=" + Key);
            var item = (Dictionary<string, object>)((object[])Reply(server)["items"]).Single();
            Assert.Equal("Game", item["name"]);
            Assert.Equal("Game", item["category"]);
            Assert.Matches("^[a-f0-9]{32}$", (string)item["id"]);
        }
    }

    [Fact]
    public void SteamListRepliesWithTheInstalledGamesOnly()
    {
        using (var server = new Server())
        {
            Helpers.ResetData(server.Url);
            string steam = Helpers.NewFolder();
            File.WriteAllText(Path.Combine(steam, "steam.exe"), "");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", "Installed"));
            Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", "Updating"));
            // The two manifests differ in StateFlags and installdir; only the first, appid 10, is
            // expected in the reply.
            File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_10.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"10\"\n\t\"name\"\t\t\"Installed Game\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"Installed\"\n}\n");
            File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_20.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"20\"\n\t\"name\"\t\t\"Updating Game\"\n\t\"StateFlags\"\t\t\"2\"\n\t\"installdir\"\t\t\"Updating\"\n}\n");
            // Points the current user's Steam path value at the temporary folder holding steam.exe
            // and steamapps.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);
            Request("steam-list", server, "&key=" + Key);
            var game = (Dictionary<string, object>)((object[])Reply(server)["items"]).Single();
            // appid comes back as a number, not as the manifest's quoted string.
            Assert.Equal(10, game["appid"]);
            Assert.Equal("Installed Game", game["name"]);
        }
    }

    [Fact]
    public void RomInstallDownloadsTheRomAndReportsReady()
    {
        using (var server = new Server())
        {
            Helpers.ResetData(server.Url);
            string game = Guid.NewGuid().ToString("D");
            // The ROM is served at a path built from the ticket, not from the game id.
            server.File("api/games/native/" + Ticket + "/rom", "rom bytes");
            Request("rom-install", server, "&system=snes&name=Game.sfc&game=" + game);
            // The download is stored under ROMs, then system, then game id, then file name, in the
            // data folder.
            Assert.Equal("rom bytes", File.ReadAllText(Path.Combine(Helpers.Data, "ROMs", "snes", game, "Game.sfc")));
            // Readiness is reported as a PUT under the same ticket path.
            Assert.Contains("PUT /api/games/native/" + Ticket + "/ready 200", server.Log);
        }
    }

    [Fact]
    public void RomStartsTheConfiguredEmulatorAndReportsItsPlay()
    {
        using (var server = new Server())
        {
            Helpers.ResetData(server.Url);
            string game = Guid.NewGuid().ToString("D");
            string rom = Path.Combine(Helpers.Data, "ROMs", "snes", game, "Game.sfc");
            Directory.CreateDirectory(Path.GetDirectoryName(rom));
            File.WriteAllText(rom, "rom bytes");
            // The emulator script records its arguments, then sleeps a second before exiting.
            string emulator = Helpers.Script(Path.Combine(Helpers.NewFolder(), "emulator.exe"), "sleep 1\n");
            // emulator-snes.txt holds the path of the emulator used for that system.
            File.WriteAllText(Path.Combine(Helpers.Data, "emulator-snes.txt"), emulator);
            Request("rom", server, "&system=snes&name=Game.sfc&game=" + game);
            Assert.Equal(new[] { rom }, Helpers.Arguments(emulator));
            // Only PUTs under api/games/native are kept, each reduced to its last path segment,
            // and they must come in the order ready, start, stop.
            Assert.Equal(new[] { "ready", "start", "stop" }, server.Log.Where(line => line.StartsWith("PUT /api/games/native/"))
                .Select(line => line.Split(' ')[1].Split('/').Last()));
        }
    }

    [Fact]
    public void EmulatorInstallClaimsItsTicketAndConfiguresTheCatalogEmulator()
    {
        using (var server = new Server())
        {
            Helpers.ResetData(server.Url);
            // The ticket's JSON names emulator cemu and system wiiu, with an empty game.
            server.File("api/emulators/native/" + Ticket, "{\"id\":\"cemu\",\"system\":\"wiiu\",\"game\":\"\"}");
            // Already installed from the verified package, so that no download starts here.
            string cemu = Path.Combine(Helpers.Data, "Emulators", "cemu-a6bcc2bc42a3", "Cemu_2.6", "Cemu.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(cemu));
            File.WriteAllText(cemu, "");
            Request("emulator-install", server);
            // The path is written as bare text with no newline, since ReadAllText must equal it
            // exactly.
            Assert.Equal(cemu, File.ReadAllText(Path.Combine(Helpers.Data, "emulator-wiiu.txt")));
            // The ticket is claimed by fetching it with GET.
            Assert.Contains("GET /api/emulators/native/" + Ticket + " 200", server.Log);
        }
    }

    [Fact]
    public void EmulatorCatalogEntriesPassTheCodesChecks()
    {
        OrbitEmulator[] catalog;
        using (var reader = new StreamReader(typeof(OrbitSetup).Assembly.GetManifestResourceStream("emulators.json")))
            catalog = new JavaScriptSerializer().Deserialize<OrbitEmulator[]>(reader.ReadToEnd());
        // Exactly these five ids, in this order.
        Assert.Equal(new[] { "retroarch", "duckstation", "dolphin", "pcsx2", "cemu" }, catalog.Select(entry => entry.id));
        foreach (OrbitEmulator entry in catalog)
        {
            Assert.All(entry.systems, system => Assert.Matches("^[a-z0-9]{1,24}$", system));
            Assert.EndsWith(".exe", entry.executable);
            Assert.False(Path.IsPathRooted(entry.executable));
            // package and sha256 are either both empty or both set.
            Assert.Equal(entry.package == "", entry.sha256 == "");
            if (entry.package != "") Assert.Matches("^https://github.com/.+[.]zip$", entry.package);
            if (entry.sha256 != "") Assert.Matches("^[a-f0-9]{64}$", entry.sha256);
        }
        // Pairing cemu with psx is refused with this message.
        Exception refused = Assert.Throws<InvalidOperationException>(() => OrbitLocalLibrary.HandleProtocol("orbit-local:emulator-select?origin=https%3A%2F%2Fhome-server.example&id=cemu&system=psx"));
        Assert.Equal("Choose a compatible emulator and console.", refused.Message);
    }

    [Fact]
    public void AllowedOriginAcceptsTheInstallersServerOnly()
    {
        // A trailing slash is dropped, leaving scheme and host.
        Assert.Equal("https://home-server.example", OrbitLocalLibrary.AllowedOrigin("https://home-server.example/"));
        // A different host throws.
        Assert.Throws<InvalidOperationException>(() => OrbitLocalLibrary.AllowedOrigin("https://media-host.example"));
    }
}
