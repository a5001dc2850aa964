/*
 * Drives OrbitStandaloneWindow and OrbitWindowRuntime on the shared UI thread. WithWindow builds a
 * window for a URL, waits until its WebView2 has a CoreWebView2, then passes both to the test.
 * Tests check the loading label, the cancelling of navigation to another host, the offline panel
 * that rewrites connection.txt, and the ROM list answered to web messages. SteamFamilyImport's
 * filtering of a family library is checked too. Raise fires CoreWebView2 events through their
 * private delegate fields, since an event cannot be invoked from outside its class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class WindowTests
{
    // The window as OrbitWindowRuntime.Open makes it, shown on a thread of its own.
    private static void WithWindow(string url, Action<OrbitStandaloneWindow, WebView2> test)
    {
        Helpers.OnUiThread(() =>
        {
            Uri address = new Uri(url);
            // Throws here, before any window exists, for an address AllowedOrigin refuses.
            string origin = OrbitLocalLibrary.AllowedOrigin(address.GetLeftPart(UriPartial.Authority));
            using (var window = new OrbitStandaloneWindow(address, origin, Path.Combine(Helpers.Data, "Window")))
            {
                window.Show();
                WebView2 browser = window.Controls.OfType<WebView2>().Single();
                // Each test body needs the CoreWebView2, so nothing runs before it exists.
                Helpers.Until(() => browser.CoreWebView2 != null);
                test(window, browser);
            }
        });
    }

    private static void Raise(CoreWebView2 view, string name, EventArgs args)
    {
        // Reads the event's backing delegate, which is null until something has subscribed.
        var handler = (Delegate)typeof(CoreWebView2).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
        handler.DynamicInvoke(view, args);
    }

    [Fact]
    public void OpenRefusesAnAddressThatIsNotOrbits()
    {
        Helpers.ResetData();
        // A host other than Orbit's is refused with InvalidOperationException, while an ftp
        // address fails with ArgumentException instead.
        Assert.Throws<InvalidOperationException>(() => OrbitWindowRuntime.Open("http://example.com/"));
        Assert.Throws<ArgumentException>(() => OrbitWindowRuntime.Open("ftp://127.0.0.1:8765/"));
    }

    [Fact]
    public void WindowShowsThePageAndCancelsForeignNavigations()
    {
        using (var server = new Server())
        {
            Helpers.ResetData(server.Url);
            server.File("index.html", "Orbit home page");
            WithWindow(server.Url + "/", (window, browser) =>
            {
                Label loading = window.Controls.OfType<Label>().Single();
                Helpers.Until(() => !loading.Visible);
                // In this WebView2 the first child control shows the loaded page body as text.
                Assert.Equal("Orbit home page", browser.Controls[0].Text);
                var completed = new List<CoreWebView2NavigationCompletedEventArgs>();
                browser.CoreWebView2.NavigationCompleted += (sender, navigation) => completed.Add(navigation);
                browser.CoreWebView2.Navigate("https://other.example/");
                Helpers.Until(() => completed.Count == 1);
                // Navigating to another host completes as cancelled, and Source stays on the
                // server's page.
                Assert.Equal(CoreWebView2WebErrorStatus.OperationCanceled, completed[0].WebErrorStatus);
                Assert.Equal(new Uri(server.Url + "/"), browser.Source);
            });
        }
    }

    [Fact]
    public void OfflinePageReconfiguresTheServer()
    {
        string offline;
        // A server started and disposed at once leaves a URL that no longer answers.
        using (var gone = new Server()) offline = gone.Url;
        using (var server = new Server())
        {
            server.File("index.html", "Orbit home page");
            Helpers.ResetData(offline);
            WithWindow(offline + "/", (window, browser) =>
            {
                TableLayoutPanel page = window.Controls.OfType<TableLayoutPanel>().Single();
                Helpers.Until(() => page.Visible);
                TextBox address = Helpers.Find<TextBox>(page).Single();
                Assert.Equal(offline, address.Text);
                // Entered without the scheme, yet connection.txt must end up with the full http
                // URL.
                address.Text = server.Url.Substring("http://".Length);
                Helpers.Find<Button>(page).Single(button => button.Text == "Reconfigure server address").PerformClick();
                Helpers.Until(() => browser.Controls[0].Text == "Orbit home page");
                Assert.False(page.Visible);
                Assert.Equal(server.Url, File.ReadLines(Path.Combine(Helpers.Data, "connection.txt")).First());
            });
        }
    }

    [Fact]
    public void PageRequestForInstalledRomsIsAnsweredOnlyToTheServersOrigin()
    {
        using (var server = new Server())
        {
            Helpers.ResetData(server.Url);
            string game = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(Path.Combine(Helpers.Data, "ROMs", "snes", game));
            File.WriteAllText(Path.Combine(Helpers.Data, "ROMs", "snes", game, "Game.sfc"), "rom");
            TextWriter console = Console.Out;
            var posted = new StringWriter();
            // Replies posted to the page are read from Console.Out here, so it is redirected and
            // restored in finally.
            Console.SetOut(posted);
            try
            {
                WithWindow(server.Url + "/", (window, browser) =>
                {
                    Helpers.Until(() => browser.Source != null);
                    // The message from another origin must go unanswered; only the one from the
                    // server's origin may produce output.
                    Raise(browser.CoreWebView2, "WebMessageReceived", new CoreWebView2WebMessageReceivedEventArgs("https://other.example/", "orbit-rom-installed"));
                    Raise(browser.CoreWebView2, "WebMessageReceived", new CoreWebView2WebMessageReceivedEventArgs(server.Url + "/", "orbit-rom-installed"));
                    Helpers.Until(() => posted.ToString().Length > 0);
                });
            }
            finally { Console.SetOut(console); }
            // Exactly one JSON line naming the game folder, which shows the foreign message
            // produced nothing.
            Assert.Equal("{\"type\":\"orbit-rom-installed\",\"entries\":[\"" + game + "\"]}" + Environment.NewLine, posted.ToString());
        }
    }

    [Fact]
    public void SteamFamilyKeepsOnlyGamesSharedByOthers()
    {
        const string user = "76561190000000001";
        var library = new Dictionary<string, object>
        {
            ["apps"] = new object[]
            {
                new Dictionary<string, object> { ["appid"] = 10, ["name"] = " Shared ", ["owner_steamids"] = new object[] { "76561190000000002" } },
                new Dictionary<string, object> { ["appid"] = 20, ["name"] = "Own", ["owner_steamids"] = new object[] { user } },
                new Dictionary<string, object> { ["appid"] = 30, ["name"] = "Excluded", ["exclude_reason"] = 2 },
                new Dictionary<string, object> { ["appid"] = 40, ["name"] = "" },
                new Dictionary<string, object> { ["appid"] = 0, ["name"] = "Zero" },
            }
        };
        // Only appid 10 is expected to survive, as it is owned by someone else and has a name to
        // trim. The user's own game, the excluded one, the empty name and appid 0 must all be
        // dropped.
        object[] games = (object[])Helpers.Call(typeof(SteamFamilyImport), "ParseSharedGames", library, user);
        // An anonymous type's ToString lists its fields in order, so this also checks the names
        // appId and name and the trimmed value.
        Assert.Equal("{ appId = 10, name = Shared }", games.Single().ToString());
    }
}
