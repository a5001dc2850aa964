// Stand-in for the Orbit home server. It has no routes of its own: GET answers the file at the
// request's path under the folder it serves (index.html for a folder), PUT stores the request body
// as that file, and each request is printed as one line: method, path and status.
using System;
using System.IO;
using System.Net;

internal static class OrbitServer
{
    private static void Main(string[] args)
    {
        if (args.Length == 0 || args.Length > 2)
        {
            Console.Error.WriteLine("Usage: OrbitServer.exe FOLDER [PREFIX, by default http://127.0.0.1:8765/]");
            Environment.ExitCode = 2;
            return;
        }
        string root = Path.GetFullPath(args[0]);
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add(args.Length == 2 ? args[1] : "http://127.0.0.1:8765/");
            listener.Start();
            while (true) Answer(listener.GetContext(), root);
        }
    }

    private static void Answer(HttpListenerContext context, string root)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string path = Path.Combine(root, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
        try
        {
            if (request.HttpMethod == "PUT")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream file = File.Create(path)) request.InputStream.CopyTo(file);
            }
            else if (request.HttpMethod != "GET") response.StatusCode = 405;
            else
            {
                if (Directory.Exists(path)) path = Path.Combine(path, "index.html");
                if (!File.Exists(path)) response.StatusCode = 404;
                else
                {
                    byte[] body = File.ReadAllBytes(path);
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }
        catch (IOException) { response.StatusCode = 500; }
        Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " " + response.StatusCode);
        response.Close();
    }
}
