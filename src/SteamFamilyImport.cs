/*
 * Shows a modal window with an embedded browser on Steam's store so the user can sign in. When the
 * family management page loads, a script in that page reads the signed-in account ID and WebAPI
 * token. Off the UI thread, that token is used to ask Steam's family groups service for the user's
 * group and its shared apps, which are filtered into appId and name pairs. ShowImport blocks on
 * the dialog and returns result, which stays a cancelled marker unless a read succeeds and closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Steam Family bridge used by the installer.
// An embedded browser shows Steam's own pages while this class reads Steam's WebAPI with the page's token.
internal sealed class SteamFamilyImport : Form
{
    /// <summary>
    /// IsLibrary compares this exactly against Uri.GetLeftPart, so it must keep the scheme and host
    /// with no trailing slash.
    /// </summary>
    const string Store = "https://store.steampowered.com";
    const string Library = Store + "/account/familymanagement?tab=library";

    readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
    readonly Button import = new Button { Text = "Import shared games", AutoSize = true, Enabled = false };
    readonly Button openLibrary = new Button { Text = "Open Steam Family", AutoSize = true, Enabled = false };
    readonly Label status = new Label { Text = "Opening Steam…", AutoSize = true };
    /// <summary>
    /// True while ReadLibrary runs. It blocks a second read from starting and keeps the sign-in
    /// hint from overwriting the progress text.
    /// </summary>
    bool reading;
    /// <summary>
    /// Replaced only after a successful read, so closing the window any other way returns this
    /// cancelled marker.
    /// </summary>
    object result = new { cancelled = true };

    internal static object ShowImport(IWin32Window owner)
    {
        using (SteamFamilyImport window = new SteamFamilyImport())
        {
            // ShowDialog returns once Close runs or the user closes the window. The result is read
            // before the using block disposes the form.
            window.ShowDialog(owner);
            return window.result;
        }
    }

    SteamFamilyImport()
    {
        Text = "Import Steam Family";
        ClientSize = new System.Drawing.Size(980, 720);
        StartPosition = FormStartPosition.CenterParent;
        FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        bar.Controls.Add(import);
        bar.Controls.Add(openLibrary);
        bar.Controls.Add(status);
        Controls.Add(web);
        Controls.Add(bar);

        Shown += async delegate
        {
            // WebView2 keeps the Steam cookies under this per-user path.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrbitDesktop", "SteamFamily");
            try
            {
                // The user data folder is passed as the second argument. That is where the Steam
                // cookies persist, so the user stays signed in between imports.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, data, null);
                await web.EnsureCoreWebView2Async(environment);
                // The user may close the window while the two awaits above are pending.
                if (IsDisposed)
                    return;
                CoreWebView2 core = web.CoreWebView2;
                core.NavigationStarting += delegate(object source, CoreWebView2NavigationStartingEventArgs navigation)
                {
                    Uri uri;
                    // Cancels any target that is not an absolute https URL on one of these exact
                    // hosts. Subdomains such as other steamcommunity hosts fail the exact Contains
                    // test. Import is turned off on every navigation start, including ones
                    // cancelled here.
                    navigation.Cancel = !Uri.TryCreate(navigation.Uri, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps)
                        || !new[] { "store.steampowered.com", "login.steampowered.com", "steamcommunity.com" }.Contains(uri.Host);
                    import.Enabled = false;
                };
                // Marking the request handled without supplying a new window means pop-ups never
                // open.
                core.NewWindowRequested += delegate(object source, CoreWebView2NewWindowRequestedEventArgs request) { request.Handled = true; };
                core.NavigationCompleted += async delegate(object source, CoreWebView2NavigationCompletedEventArgs navigation)
                {
                    if (!navigation.IsSuccess)
                    {
                        // Navigations cancelled by the handler above end with OperationCanceled,
                        // so they do not show a load error.
                        if (navigation.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                            status.Text = "Steam could not load. Select Open Steam Family to retry.";
                        return;
                    }
                    // Reaching the family page starts a read automatically. The Import button
                    // repeats it on demand.
                    if (IsLibrary(web.Source))
                        await ReadLibrary();
                    else if (!reading)
                        status.Text = "Sign in on the Steam page, then return to Steam Family.";
                };
                // Enabled only once CoreWebView2 exists, because the click handler below
                // dereferences it.
                openLibrary.Enabled = true;
                core.Navigate(Library);
            }
            catch
            {
                if (!IsDisposed)
                    status.Text = "Could not open Steam. Close the window and try again.";
            }
        };
        import.Click += async delegate { await ReadLibrary(); };
        openLibrary.Click += delegate { web.CoreWebView2.Navigate(Library); };
    }

    static bool IsLibrary(Uri uri)
    {
        return uri != null && uri.GetLeftPart(UriPartial.Authority) == Store && uri.AbsolutePath.TrimEnd('/') == "/account/familymanagement";
    }

    async Task ReadLibrary()
    {
        // Stops overlapping reads, from auto-load plus a click, and reads off the family page.
        if (reading || !IsLibrary(web.Source))
            return;
        reading = true;
        import.Enabled = false;
        openLibrary.Enabled = false;
        status.Text = "Reading the shared library…";
        try
        {
            // Steam's own page exposes this WebAPI token to the signed-in browser session.
            string script = @"(() => {
                if (location.origin !== 'https://store.steampowered.com' || !/^\/account\/familymanagement\/?$/.test(location.pathname)) return null;
                const read = key => JSON.parse(document.querySelector('[data-' + key + ']')?.getAttribute('data-' + key) || '{}');
                const user = read('userinfo'), store = read('store_user_config');
                if (!user.logged_in || !store.webapi_token) return null;
                const steamId = user.steamid || user.steamid64;
                return { steamId: typeof steamId === 'string' ? steamId : '', token: store.webapi_token };
            })()";
            // ExecuteScriptAsync returns the script's value as JSON text. A null from the script
            // deserializes to null rather than a dictionary, so the check below rejects it.
            string json = await web.ExecuteScriptAsync(script);
            Dictionary<string, object> token = Json().DeserializeObject(json) as Dictionary<string, object>;
            if (token == null || Field(token, "token") == "")
                throw new InvalidOperationException("Sign in to Steam before importing.");
            string steamId = Field(token, "steamId"), access = Field(token, "token");
            // If the page gave no usable ID, the ID is taken from the token's JWT payload subject.
            if (steamId == "")
            {
                string[] jwt = access.Split('.');
                if (jwt.Length == 3)
                {
                    // JWT segments use base64url without padding. The code maps the alphabet back
                    // and pads to a multiple of 4. For example, a length of 10 pads to 12 with two
                    // '=' characters, while a length of 12 stays unchanged.
                    string part = jwt[1].Replace('-', '+').Replace('_', '/');
                    part = part.PadRight((part.Length + 3) / 4 * 4, '=');
                    steamId = Field(Json().DeserializeObject(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(part))) as Dictionary<string, object>, "sub");
                }
            }
            // The account ID, from the page or from the token's subject, must be a 64-bit Steam ID.
            if (!Regex.IsMatch(steamId, "^7656[0-9]{13}$"))
                throw new InvalidOperationException("Steam did not return the signed-in account ID.");
            // Network and JSON work stays off the UI thread so Steam and the installer remain responsive.
            object[] games = await Task.Run(delegate { return SharedGames(steamId, access); });
            if (IsDisposed)
                return;
            // Only this path replaces the cancelled marker. It is read by ShowImport after Close.
            result = new { steamId = steamId, games = games };
            Close();
        }
        catch (InvalidOperationException issue)
        {
            // Every message raised as InvalidOperationException here is written for the user, so
            // it is shown as is.
            if (!IsDisposed)
                status.Text = issue.Message;
        }
        catch
        {
            // Network, HTTP, JSON and base64 failures all get this generic retry message.
            if (!IsDisposed)
                status.Text = "Steam could not return the shared library. Try again in this window.";
        }
        finally
        {
            // Runs even after Close. The IsDisposed check keeps the code from touching disposed
            // controls.
            reading = false;
            if (!IsDisposed)
            {
                import.Enabled = IsLibrary(web.Source);
                openLibrary.Enabled = true;
            }
        }
    }

    /// <summary>
    /// A fresh serializer per call with a 4 MiB JSON limit, so larger replies fail into the generic
    /// error.
    /// </summary>
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; }

    static string Field(Dictionary<string, object> record, string name)
    {
        object value;
        // A missing record or key yields "". Other values are converted with invariant culture, so
        // numbers and strings compare the same way.
        return record == null || !record.TryGetValue(name, out value) ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each input must already be a key=value pair. Only the token is URL-escaped. Returns the
    /// reply's "response" object, or null when that object is absent.
    /// </summary>
    static Dictionary<string, object> Query(string method, string token, params string[] input)
    {
        JavaScriptSerializer json = Json();
        string url = "https://api.steampowered.com/IFamilyGroupsService/" + method + "/v1/?access_token=" +
            Uri.EscapeDataString(token) + "&" + string.Join("&", input);
        HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
        // Redirects are not followed. Any status other than 200 that GetResponse returns becomes
        // an IOException.
        request.AllowAutoRedirect = false;
        request.Timeout = 12000;
        request.ReadWriteTimeout = 12000;
        try
        {
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            using (StreamReader body = new StreamReader(response.GetResponseStream()))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException();
                Dictionary<string, object> data = json.DeserializeObject(body.ReadToEnd()) as Dictionary<string, object>;
                object payload;
                return data != null && data.TryGetValue("response", out payload) ? payload as Dictionary<string, object> : null;
            }
        }
        catch (WebException error)
        {
            // Only 401 and 403 become a sign-in message. Other web errors are rethrown and surface
            // as the generic failure.
            using (HttpWebResponse response = error.Response as HttpWebResponse)
                if (response != null && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden))
                    throw new InvalidOperationException("Steam did not authorize this session to read the family library. Sign in again.");
            throw;
        }
    }

    // Looks up the account's family group, then the apps shared in that group.
    static object[] SharedGames(string steamId, string token)
    {
        // Steam's family groups service is called twice in sequence, because the shared library
        // query needs the group ID from the first reply.
        Dictionary<string, object> group = Query("GetFamilyGroupForUser", token, "steamid=" + steamId, "include_family_group_response=true");
        if (group == null) throw new IOException();
        string groupId = Field(group, "family_groupid");
        ulong parsedGroup;
        // A missing, unparsable or zero group ID is treated as the account having no family.
        if (!ulong.TryParse(groupId, out parsedGroup) || parsedGroup == 0) throw new InvalidOperationException("This Steam account does not have an active Steam Family.");
        // The app cap here matches the Take limit in ParseSharedGames.
        Dictionary<string, object> library = Query("GetSharedLibraryApps", token,
            "family_groupid=" + parsedGroup.ToString(CultureInfo.InvariantCulture), "include_own=true", "include_excluded=false",
            "include_non_games=false", "language=english", "max_apps=12000");
        return ParseSharedGames(library, steamId);
    }

    static object[] ParseSharedGames(Dictionary<string, object> library, string steamId)
    {
        // No response object counts as a failure, while a response without apps yields an empty
        // list.
        if (library == null) throw new IOException();
        object payload;
        if (!library.TryGetValue("apps", out payload)) return new object[0];
        return Enumerable.Select(Enumerable.OfType<Dictionary<string, object>>((object[])payload), delegate(Dictionary<string, object> app)
        {
            uint id;
            string name = Field(app, "name").Trim(), reason = Field(app, "exclude_reason");
            object owner;
            object[] owners = app.TryGetValue("owner_steamids", out owner) ? owner as object[] : null;
            // Keeps an app only when its appid parses to a nonzero uint, its trimmed name is
            // non-empty, its exclude_reason is absent or "0", and the user is not among its
            // owners. Apps the account owns are dropped even though include_own is requested. For
            // example, {appid: 440, name: " X ", exclude_reason: 0, owner_steamids: [another ID]}
            // becomes {appId = 440, name = "X"}. Names are cut to 150 characters.
            return uint.TryParse(Field(app, "appid"), out id) && id != 0 && name.Length != 0 && (reason == "" || reason == "0")
                && (owners == null || !owners.Any(delegate(object candidate) { return Convert.ToString(candidate, CultureInfo.InvariantCulture) == steamId; }))
                    ? new { appId = id, name = name.Substring(0, Math.Min(name.Length, 150)) }
                    : null;
        }).Where(app => app != null).Take(12000).ToArray();
    }
}
