/*
 * Hosts the Orbit web app in a dark-themed WinForms window with an embedded WebView2 browser that
 * stays on one server origin. The constructor builds three stacked views: a startup label, a
 * hidden offline panel with a server-address box, and the browser. Once the form is shown, it
 * creates the WebView2 environment in the given profile folder, wires the handlers, and makes the
 * first navigation. Every handler checks URLs against the shared `url` and `origin` variables,
 * which the reconfigure button can replace while the window runs. Page messages ask for local
 * Steam or ROM scans or a Steam family import, and the answers go back as JSON; `orbit-local`
 * links relaunch this executable instead.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal sealed class OrbitStandaloneWindow : Form
{
    /// <summary>
    /// Registry subkey under HKEY_CURRENT_USER, used only by RememberWindowState to store the
    /// maximized flag.
    /// </summary>
    private const string WindowPreferences = @"Software\Orbit\Desktop";
    /// <summary>
    /// Shared by the form background and the DWM caption and border colours, so the window chrome
    /// blends into the page area.
    /// </summary>
    private static readonly Color TopbarColor = Color.FromArgb(16, 13, 22);
    private readonly WebView2 browser;
    private readonly Label loading;
    private readonly TableLayoutPanel offline;
    private readonly TextBox serverAddress;
    private readonly Label serverError;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(
        IntPtr window,
        int attribute,
        ref int value,
        int size);

    private void ShowOffline(string address)
    {
        // Prefills the box with the address that failed and clears any message left by an earlier
        // reconfigure attempt, so the user starts from a clean panel.
        serverAddress.Text = address;
        serverError.Text = "";
        loading.Hide();
        browser.Hide();
        offline.Show();
        offline.BringToFront();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // DWM attributes can only be set once a native handle exists, which is why this runs here
        // and not in the constructor.
        int darkMode = 1;
        // Attribute 20 enables dark mode; fall back to 19 on builds that reject it.
        if (DwmSetWindowAttribute(Handle, 20, ref darkMode, sizeof(int)) != 0)
            DwmSetWindowAttribute(Handle, 19, ref darkMode, sizeof(int));

        // The remaining attributes are applied after dark mode; their return codes are ignored, so
        // a system that rejects one keeps its default look.
        int cornerPreference = 2;
        int captionColor = ColorTranslator.ToWin32(TopbarColor);
        int borderColor = ColorTranslator.ToWin32(TopbarColor);
        int textColor = ColorTranslator.ToWin32(Color.FromArgb(226, 222, 235));
        DwmSetWindowAttribute(Handle, 33, ref cornerPreference, sizeof(int));
        DwmSetWindowAttribute(Handle, 34, ref captionColor, sizeof(int));
        DwmSetWindowAttribute(Handle, 35, ref borderColor, sizeof(int));
        DwmSetWindowAttribute(Handle, 36, ref textColor, sizeof(int));
    }

    internal OrbitStandaloneWindow(Uri url, string origin, string profile)
    {
        // The window title comes from the URL. For example, a query of `?page=games` with a
        // `#desktop=` fragment gives "Orbit · Games Library (Client)". An unknown or missing page
        // with no such fragment gives "Orbit · Desktop App".
        bool startupLaunch = url.Fragment.StartsWith("#desktop=", StringComparison.Ordinal);
        var query = HttpUtility.ParseQueryString(url.Query);
        string requestedPage = query["page"];
        string pageName = requestedPage == "games" ? "Games Library" :
            requestedPage == "media" ? "Media Library" :
            requestedPage == "friends" ? "Friends" : null;
        Text = pageName != null ? "Orbit · " + pageName + (startupLaunch ? " (Client)" : "") :
            startupLaunch ? "Orbit · Desktop Client" : "Orbit · Desktop App";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        ClientSize = new Size(1240, 820);
        MinimumSize = new Size(560, 400);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = TopbarColor;
        // This is called before any child control exists and before the handle is created, so a
        // saved maximized state is in place on first show.
        RememberWindowState();

        browser = new WebView2() { Dock = DockStyle.Fill };
        loading = new Label()
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            Text = "Loading Orbit…",
            TextAlign = ContentAlignment.MiddleCenter
        };
        // Starts hidden and is revealed only by ShowOffline, which is called from the
        // NavigationCompleted and WebMessageReceived handlers.
        offline = new TableLayoutPanel()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Visible = false,
            Padding = new Padding(32)
        };
        serverAddress = new TextBox() { Width = 300, AccessibleName = "Orbit server address" };
        serverError = new Label() { AutoSize = true, ForeColor = Color.LightSalmon };
        var message = new Label()
        {
            Text = "We're Sorry, we can't find the server",
            ForeColor = Color.White,
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 20, FontStyle.Bold)
        };
        var addressLabel = new Label()
        {
            Text = "Orbit server address",
            ForeColor = Color.FromArgb(197, 180, 216),
            AutoSize = true,
            Margin = new Padding(3, 16, 3, 4)
        };
        var retry = new Button()
        {
            Text = "Retry",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(102, 65, 139)
        };
        var save = new Button()
        {
            Text = "Reconfigure server address",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(47, 35, 63)
        };
        var actions = new FlowLayoutPanel() { AutoSize = true };
        actions.Controls.Add(retry);
        actions.Controls.Add(save);
        offline.Controls.Add(message);
        offline.Controls.Add(addressLabel);
        offline.Controls.Add(serverAddress);
        offline.Controls.Add(actions);
        offline.Controls.Add(serverError);
        // Relies on `browser.CoreWebView2` existing. That holds because the offline panel, whose
        // Retry and Save buttons call this, is only shown from handlers registered after
        // initialization.
        Action navigate = delegate()
        {
            offline.Hide();
            browser.Show();
            loading.Text = "Connecting to Orbit…";
            loading.Show();
            loading.BringToFront();
            browser.CoreWebView2.Navigate(url.AbsoluteUri);
        };
        retry.Click += delegate(object sender, EventArgs args) { navigate(); };
        // Reassigns the captured `url` and `origin` variables themselves, so every handler
        // registered later in Shown sees the new server. If ReconfigureServer throws, the old
        // values stay and the exception text appears under the box.
        save.Click += delegate(object sender, EventArgs args)
        {
            try
            {
                url = OrbitSetup.ReconfigureServer(url, serverAddress.Text);
                origin = OrbitLocalLibrary.AllowedOrigin(url.GetLeftPart(UriPartial.Authority));
                navigate();
            }
            catch (Exception ex) { serverError.Text = ex.Message; }
        };

        // In a Dock.Fill stack the last control added sits on top. The explicit BringToFront calls
        // decide which of the three views the user actually sees.
        Controls.Add(browser);
        Controls.Add(loading);
        Controls.Add(offline);
        loading.BringToFront();
        Shown += async delegate(object sender, EventArgs args)
        {
            try
            {
                // The null first argument means no custom browser folder is given, and `profile`
                // is used as the WebView2 user data folder. Each await is followed by an
                // IsDisposed check because the user may close the window during initialization.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
                if (IsDisposed)
                    return;
                await browser.EnsureCoreWebView2Async(environment);
                if (IsDisposed)
                    return;

                CoreWebView2 view = browser.CoreWebView2;
                view.Settings.AreDevToolsEnabled = false;
                view.Settings.IsStatusBarEnabled = false;
                view.PermissionRequested += async delegate(object source, CoreWebView2PermissionRequestedEventArgs permission)
                {
                    // Only microphone requests are decided here; any other permission kind is left
                    // to WebView2's default handling.
                    if (permission.PermissionKind != CoreWebView2PermissionKind.Microphone)
                        return;
                    // Dispose the deferral rather than leaving it to garbage collection.
                    using (var deferral = permission.GetDeferral())
                    {
                        // The deferral keeps the request pending. Yielding lets the event return
                        // before the modal dialog opens, and the origin is checked afterwards
                        // against the current `origin`.
                        await System.Threading.Tasks.Task.Yield();
                        if (IsDisposed || !Uri.TryCreate(permission.Uri, UriKind.Absolute, out Uri requestUrl) || !IsOrbitOrigin(requestUrl, origin))
                        {
                            permission.State = CoreWebView2PermissionState.Deny;
                            return;
                        }
                        // The answer is not stored in the profile, so the user is asked again on
                        // each request.
                        permission.SavesInProfile = false;
                        permission.State = MessageBox.Show(this,
                            "Allow Orbit to use your microphone for this voice channel?",
                            "Orbit voice", MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) == DialogResult.Yes ?
                            CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                    }
                };
                // Only the navigation accepted by NavigationStarting may hide
                // the startup screen or show the offline page.
                ulong? documentNavigation = null;
                bool steamFamilyOpen = false;
                // `documentNavigation` holds the id recorded by NavigationStarting and is cleared
                // once that navigation finishes. Later completions, such as frames or stale ids,
                // are ignored. Any failure or an HTTP status of 400 or higher, such as 502,
                // switches to the offline panel.
                view.NavigationCompleted += delegate(object source, CoreWebView2NavigationCompletedEventArgs navigation)
                {
                    if (navigation.NavigationId != documentNavigation)
                        return;
                    documentNavigation = null;
                    if (navigation.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                        return;
                    if (!navigation.IsSuccess || navigation.HttpStatusCode >= 400)
                        ShowOffline(origin);
                    else
                        loading.Hide();
                };
                view.WebMessageReceived += async delegate(object source, CoreWebView2WebMessageReceivedEventArgs message)
                {
                    Uri messageUrl;
                    string request;
                    object reply;
                    // Messages from a frame or page outside the Orbit origin are dropped before
                    // their content is read.
                    if (!Uri.TryCreate(message.Source, UriKind.Absolute, out messageUrl) || !IsOrbitOrigin(messageUrl, origin))
                        return;
                    // TryGetWebMessageAsString throws when the page posts a
                    // number or object, even though the event itself succeeded.
                    try { request = message.TryGetWebMessageAsString(); }
                    catch (ArgumentException) { return; }
                    // There is no return after this call, but the string then fails the next check
                    // and the handler exits anyway.
                    if (request == "orbit-server-unavailable")
                        ShowOffline(origin);
                    if (request != "orbit-steam-installed" &&
                        request != "orbit-rom-installed" &&
                        request != "orbit-steam-family")
                        return;
                    try
                    {
                        // `steamFamilyOpen` rejects a second import request while the import
                        // dialog is still open; a rejected request gets no reply. The finally
                        // block clears the flag on every exit path, including the early return.
                        if (request == "orbit-steam-family")
                        {
                            if (steamFamilyOpen)
                                return;
                            steamFamilyOpen = true;
                            try
                            {
                                // Yielding lets the message event finish before the modal import
                                // dialog runs. The page is told the import has started before
                                // ShowImport blocks.
                                await System.Threading.Tasks.Task.Yield();
                                if (IsDisposed || browser.Source == null ||
                                    !IsOrbitOrigin(browser.Source, messageUrl.GetLeftPart(UriPartial.Authority)))
                                    return;
                                view.PostWebMessageAsJson("{\"type\":\"orbit-steam-family-started\"}");
                                reply = new { type = request, family = SteamFamilyImport.ShowImport(this) };
                            }
                            finally
                            {
                                steamFamilyOpen = false;
                            }
                        }
                        else
                        {
                            // Directory or registry scans run on a worker thread so the UI stays
                            // responsive; the await brings the result back to the UI thread.
                            object[] entries = await System.Threading.Tasks.Task.Run<object[]>(delegate
                            {
                                return request == "orbit-rom-installed" ?
                                    OrbitLocalLibrary.InstalledRoms() :
                                    OrbitLocalLibrary.InstalledSteamGames();
                            });
                            reply = new { type = request, entries = entries };
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed scan or import still produces a reply carrying the same `type`,
                        // so the page can pair the error with its request.
                        reply = new { type = request, error = ex.Message };
                    }
                    // The page may have navigated elsewhere during the await. The reply is posted
                    // only if the browser still shows the origin the message came from.
                    if (!IsDisposed && browser.Source != null &&
                        IsOrbitOrigin(browser.Source, messageUrl.GetLeftPart(UriPartial.Authority)))
                        view.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(reply));
                };
                // URIs that cannot be parsed are cancelled outright.
                view.NavigationStarting += delegate(object source, CoreWebView2NavigationStartingEventArgs navigation)
                {
                    Uri target;
                    if (!Uri.TryCreate(navigation.Uri, UriKind.Absolute, out target))
                    {
                        navigation.Cancel = true;
                        return;
                    }

                    // Local-library links are handled by LaunchingExternalUriScheme.
                    if (target.Scheme == "orbit-local")
                        return;

                    // Only navigations to the Orbit origin are recorded, so only they can later
                    // hide the loading screen or show the offline panel.
                    if (IsOrbitOrigin(target, origin))
                        documentNavigation = navigation.NavigationId;
                    else
                    {
                        // Cancel foreign destinations and hand user-initiated
                        // ones to the default browser.
                        navigation.Cancel = true;
                        // Foreign navigations that were not user-initiated, such as script
                        // redirects, are simply dropped.
                        if (navigation.IsUserInitiated)
                            OpenExternal(target);
                    }
                };
                view.NewWindowRequested += delegate(object source, CoreWebView2NewWindowRequestedEventArgs request)
                {
                    // Never let WebView2 open a popup window of its own.
                    request.Handled = true;
                    Uri target;
                    // Popups that were not user-initiated are swallowed without opening anything.
                    if (!request.IsUserInitiated || !Uri.TryCreate(request.Uri, UriKind.Absolute, out target))
                        return;
                    // Keep first-party pages inside this window.
                    if (IsOrbitOrigin(target, origin))
                        view.Navigate(target.AbsoluteUri);
                    else
                        OpenExternal(target);
                };
                // The default external-launch prompt is always cancelled. Only `orbit-local` URIs
                // started by a page on the Orbit origin go any further.
                view.LaunchingExternalUriScheme += delegate(object source, CoreWebView2LaunchingExternalUriSchemeEventArgs request)
                {
                    request.Cancel = true;
                    Uri local;
                    Uri caller;
                    if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out local) ||
                        local.Scheme != "orbit-local" ||
                        !Uri.TryCreate(request.InitiatingOrigin, UriKind.Absolute, out caller) ||
                        !IsOrbitOrigin(caller, origin))
                        return;
                    try
                    {
                        // Starts a new copy of this executable without a console window and passes
                        // the URI as a single `--local-library` argument. Any quote is replaced
                        // with `%22`, so the URI cannot end the quoted argument early.
                        Process.Start(new ProcessStartInfo(
                            Assembly.GetExecutingAssembly().Location,
                            "--local-library \"" + local.AbsoluteUri.Replace("\"", "%22") + "\"")
                        { UseShellExecute = false, CreateNoWindow = true });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, "Orbit");
                    }
                };
                // The first navigation is made only after every handler is attached, so
                // NavigationStarting can record its id.
                navigate();
            }
            catch (Exception ex)
            {
                // Initialization failures, such as a missing WebView2 runtime, are reported in the
                // loading label because the browser cannot be used.
                if (!IsDisposed)
                    loading.Text = "Orbit could not open its window.\n" + ex.Message;
            }
        };
    }

    private void RememberWindowState()
    {
        // Only the maximized state is persisted.
        bool maximized = false;
        try
        {
            // This is true only when the stored value equals the integer 1. A missing key returns
            // null, a missing value returns the default 0, and a value of another type (such as
            // the string "1") does not match.
            maximized = object.Equals(Registry.GetValue(@"HKEY_CURRENT_USER\" + WindowPreferences, "Maximized", 0), 1);
        }
        catch (SecurityException)
        {
            // Registry access is optional; a secure policy should not block Orbit.
        }
        if (maximized)
            WindowState = FormWindowState.Maximized;
        // The handler compares against the captured `maximized` variable, so the registry is
        // written only on real transitions. Restoring from minimized to the previous state writes
        // nothing.
        Resize += delegate(object sender, EventArgs args)
        {
            // Ignore minimizing and save only real changes of the maximized state.
            if (WindowState == FormWindowState.Minimized)
                return;
            bool isMaximized = WindowState == FormWindowState.Maximized;
            if (isMaximized == maximized)
                return;
            maximized = isMaximized;
            try
            {
                // The integer 1 or 0 is stored as a DWORD. Write failures caused by policy or
                // permissions are ignored, and the in-memory flag has already been updated.
                Registry.SetValue(@"HKEY_CURRENT_USER\" + WindowPreferences,
                    "Maximized", isMaximized ? 1 : 0);
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
        };
    }

    private static bool IsOrbitOrigin(Uri url, string origin)
    {
        // Compares scheme, host and any non-default port, ignoring case. `origin` must therefore
        // be in the same form as GetLeftPart(UriPartial.Authority) output, with no path and no
        // trailing slash.
        return url.GetLeftPart(UriPartial.Authority).Equals(origin, StringComparison.OrdinalIgnoreCase);
    }

    private void OpenExternal(Uri target)
    {
        // Schemes other than http and https are ignored without any message.
        if (target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttp)
            return;
        try
        {
            // Open the URL through the shell's association.
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Orbit");
        }
    }
}
/// <summary>
/// A plain container of four string properties with no validation, so any of them may be null.
/// </summary>
public sealed class OrbitLocalEntry
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Executable { get; set; }
    public string Category { get; set; }
}
