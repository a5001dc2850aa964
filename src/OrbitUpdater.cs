/*
 * Asks the Orbit server which client version it offers. When that number is greater than the
 * installed client's product version, it downloads the offered executable next to the client under
 * a random suffix, calls stop, copies the download over the client, and runs the new client with
 * --refresh-client, waiting for it to exit. Both requests go through Request, which fails on any
 * status other than 200. The temporary download is deleted whether the install succeeds or throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

// Replaces the installed client with the build the Orbit server offers, when that build is newer.
// The build is trusted as the configured server's own: client builds are unsigned and the update calls carry no hash.
internal static class OrbitUpdater
{
    internal static void CheckAndInstall(string server, string client, Action stop)
    {
        long offered, installed;
        using (WebResponse response = Request(server + "/api/desktop/version"))
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
            if (!long.TryParse(reader.ReadToEnd().Trim(), out offered)) throw new InvalidDataException("The Orbit server sent an invalid client version.");
        }
        // If the installed product version does not parse as a long, this check does not return
        // and the offered build is installed. For example, installed 7 and offered 7 returns
        // without downloading.
        if (long.TryParse(FileVersionInfo.GetVersionInfo(client).ProductVersion, out installed) && installed >= offered) return;
        string download = client + "." + Guid.NewGuid().ToString("N");
        try
        {
            using (WebResponse response = Request(server + "/api/desktop/OrbitClient.exe"))
            using (Stream source = response.GetResponseStream())
            using (FileStream destination = File.Create(download)) source.CopyTo(destination);
            // stop runs only after the download has finished, so a failed download leaves the
            // running client as it was.
            stop();
            File.Copy(download, client, true);
            using (Process refresh = Process.Start(new ProcessStartInfo(client, "--refresh-client") { UseShellExecute = false, CreateNoWindow = true }))
            {
                refresh.WaitForExit();
                if (refresh.ExitCode != 0) throw new InvalidOperationException("The updated Orbit Client could not install its files.");
            }
        }
        finally { File.Delete(download); }
    }

    private static WebResponse Request(string url)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 15000;
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK) return response;
        response.Dispose();
        throw new WebException("The Orbit server did not send the client update.");
    }
}
