using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Midnight;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Fixture
{
    public static readonly string Bin = Path.GetDirectoryName(typeof(Fixture).Assembly.Location);
    /// <summary>A blank logo.png in a launcher folder's assets, for the window to show.</summary>
    public static void Logo(string launcher) { Directory.CreateDirectory(Path.Combine(launcher, "assets")); using (var b = new Bitmap(8, 8)) b.Save(Path.Combine(launcher, "assets", "logo.png"), ImageFormat.Png); }
    public static LauncherWindow Window(string root) { Logo(Path.Combine(root, "Launcher")); return new LauncherWindow(root); }
    public static string Temp() { string d = Path.Combine(Path.GetTempPath(), "midnight-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    public static Store NewStore(string root, Action<Config> set = null) { var c = new Config(); set?.Invoke(c); Disk.Save(Path.Combine(root, "launcher.json"), c); return new Store(root, s => { }); }
    public static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);
    public static string Text(params string[] path) => File.ReadAllText(Path.Combine(path));

    /// <summary>The server stand-in on a free loopback port, serving folder; returns its base URL.</summary>
    public static HttpListener Serve(string folder, out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        url = "http://127.0.0.1:" + port + "/";
        return Midnight.Stubs.Server.Start(port, folder);
    }

    /// <summary>Writes files under folder/name/ and their manifest folder/name.json.</summary>
    public static void Publish(string folder, string name, Dictionary<string, byte[]> files)
    {
        foreach (var f in files) Disk.Atomic(Path.Combine(folder, name, f.Key), f.Value);
        Disk.Save(Path.Combine(folder, name + ".json"), new Manifest { version = "2", baseUrl = name + "/", files = files.Select(f => new Entry { path = f.Key, size = f.Value.Length, sha256 = Disk.Hash(f.Value) }).ToArray() });
    }

    /// <summary>Runs Setup.exe or Start.exe as a user would, with HOME at home, then ends the
    /// launcher it started under root; true when that launcher was running.</summary>
    public static bool RunSetup(string exe, string home, string root)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = home;
        using (var p = Process.Start(info)) { bool exited = p.WaitForExit(60000); if (!exited) p.Kill(); Assert.True(exited); Assert.Equal(0, p.ExitCode); }
        bool found = false;
        foreach (string d in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(Path.Combine(root, "Launcher", "MidnightLauncher.exe"))) { found = true; Process.GetProcessById(int.Parse(Path.GetFileName(d))).Kill(); } }
            catch (IOException) { } catch (ArgumentException) { }
        return found;
    }
}
