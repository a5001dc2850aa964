/*
 * Lets a single exe open the Orbit window by carrying its managed dependencies and the native
 * WebView2 loader as manifest resources. Prepare hooks assembly resolution so that a dependency
 * not found on disk is loaded from the resource named after it. It then extracts the loader for
 * the process architecture into the per-user OrbitDesktop folder under local application data, and
 * fails if no WebView2 runtime is installed. Open checks the address and runs the window's message
 * loop, giving it a Window subfolder of that same per-user folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

// Makes the single installed exe able to open the Orbit window: WebView2 travels inside it as resources.
internal static class OrbitWindowRuntime
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrbitDesktop");

    internal static void Prepare()
    {
        AppDomain.CurrentDomain.AssemblyResolve += LoadBundled;
        CheckRuntime();
    }

    internal static void Open(string address)
    {
        Uri url;
        // Only absolute http or https addresses pass; a relative path or a file URI throws.
        if (!Uri.TryCreate(address, UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Invalid Orbit address.");
        // The origin is built from the scheme, host and port only, so the path and query are
        // dropped.
        string origin = OrbitLocalLibrary.AllowedOrigin(url.GetLeftPart(UriPartial.Authority));
        Application.Run(new OrbitStandaloneWindow(url, origin, Path.Combine(Folder, "Window")));
    }

    private static Assembly LoadBundled(object sender, ResolveEventArgs args)
    {
        string name = new AssemblyName(args.Name).Name;
        // Reuses an assembly already loaded under the same simple name, whatever its version,
        // because Assembly.Load of the same image would otherwise load a second copy.
        Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(item => item.GetName().Name == name);
        if (loaded != null) return loaded;
        byte[] image = Bundled(name + ".dll");
        return image == null ? null : Assembly.Load(image);
    }

    private static byte[] Bundled(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (MemoryStream copy = new MemoryStream())
        {
            if (stream == null) return null;
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    // Apart from Prepare, so that AssemblyResolve is hooked before the JIT needs the WebView2 types.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CheckRuntime()
    {
        // For example, X64 gives the resource name win-x64/WebView2Loader.dll. With no such
        // resource nothing is extracted, and the loader is left to its default search.
        string architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        byte[] loader = Bundled("win-" + architecture + "/WebView2Loader.dll");
        if (loader != null)
        {
            string folder = Path.Combine(Folder, "WebView2", architecture);
            string path = Path.Combine(folder, "WebView2Loader.dll");
            Directory.CreateDirectory(folder);
            // A running Orbit window keeps the loader open; an equal copy is left as it is.
            if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(loader)) File.WriteAllBytes(path, loader);
            CoreWebView2Environment.SetLoaderDllFolderPath(folder);
        }
        string version;
        try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException) { version = null; }
        if (string.IsNullOrEmpty(version))
            throw new InvalidOperationException("Orbit needs the Microsoft Edge WebView2 Runtime. Install it from Microsoft, then open Orbit again.");
    }
}
