/*
 * Keeps the Launcher folder under a root in step with a remote manifest, or installs it from a zip
 * embedded in the running assembly. Both paths fill a staging folder and hand it to Commit, which
 * keeps the previous Launcher as .launcher-old. Recover puts that copy back when a swap left no
 * Launcher folder. SafeTree checks each folder before it is deleted or moved.
 */
using System; using System.IO; using System.Collections.Generic;
using System.Linq; using System.Security.Cryptography; using System.IO.Compression;
namespace Midnight {
public static class AppUpdate {
    /// <summary>
    /// A missing root passes. Otherwise the check throws if the root or any entry is a reparse
    /// point (symbolic link or junction), or if any entry carries a player-data name, so the
    /// recursive deletes and moves that follow do not run through links or carry personal files
    /// along.
    /// </summary>
    static void SafeTree(string root) {
        if (!Directory.Exists(root)) return;
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Managed launcher folder is a link.");
        foreach (string p in Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)) {
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Managed launcher folder contains a link.");
            string n = Path.GetFileName(p);
            if (n.Equals("player.dat", StringComparison.OrdinalIgnoreCase) || n.Equals("Characters", StringComparison.OrdinalIgnoreCase) || n.Equals("Client", StringComparison.OrdinalIgnoreCase) || n.Equals("Outbox", StringComparison.OrdinalIgnoreCase)) throw new IOException("Personal files were placed inside Launcher. Move them out before updating.");
        }
    }
    public static void Validate(Manifest m, string root) {
        // Limits are 1 to 200 entries, each at most 64 MiB and 128 MiB in total. Paths must be
        // unique case-insensitively, hashes must be 64 hex digits, and MidnightLauncher.exe must
        // be listed.
        if (m == null || m.files == null || m.files.Length == 0 || m.files.Length > 200) throw new IOException("Invalid launcher manifest.");
        long total=0; var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var e in m.files){ Disk.Under(root,e.path); if(!seen.Add(e.path)||e.size<0||e.size>64L*1024*1024||e.sha256==null||!System.Text.RegularExpressions.Regex.IsMatch(e.sha256,"^[a-fA-F0-9]{64}$")||e.path.Split('/').Any(x=>x.Equals("player.dat",StringComparison.OrdinalIgnoreCase)||x.Equals("Characters",StringComparison.OrdinalIgnoreCase)||x.Equals("Client",StringComparison.OrdinalIgnoreCase)||x.Equals("launcher.json",StringComparison.OrdinalIgnoreCase))) throw new IOException("Invalid launcher entry."); total+=e.size;}
        if(total>128L*1024*1024||!seen.Contains("MidnightLauncher.exe")) throw new IOException("Invalid launcher package size/content.");
    }
    public static void Recover(string root) {
        string app=Path.Combine(root,"Launcher"), old=Path.Combine(root,".launcher-old");
        if (!Directory.Exists(app) && Directory.Exists(old)) Directory.Move(old,app);
    }
    /// <summary>
    /// The order matters: the old backup is dropped, the live folder becomes .launcher-old, then
    /// the stage moves in. If that last move fails and no Launcher is left, the backup is moved
    /// back before rethrowing.
    /// </summary>
    public static void Commit(string root,string stage){ string app=Path.Combine(root,"Launcher"), old=Path.Combine(root,".launcher-old"); SafeTree(stage); SafeTree(app); SafeTree(old); if(Directory.Exists(old))Directory.Delete(old,true); if(Directory.Exists(app))Directory.Move(app,old); try{Directory.Move(stage,app);}catch{ if(!Directory.Exists(app)&&Directory.Exists(old))Directory.Move(old,app); throw;} }
    public static void Run(Store store) {
        Recover(store.Root); store.CheckNoClient();
        string url=store.Config.LauncherManifestUrl; if(string.IsNullOrWhiteSpace(url)) return;
        var m=Disk.Json.Deserialize<Manifest>(System.Text.Encoding.UTF8.GetString(Net.Fetch(url,1048576))); string app=Path.Combine(store.Root,"Launcher"); Validate(m,app);
        // The launcher counts as current when every listed file exists with the listed length and
        // hash; extra unlisted files do not block this return.
        if(m.files.All(e=>File.Exists(Disk.Under(app,e.path))&&new FileInfo(Disk.Under(app,e.path)).Length==e.size&&Disk.HashFile(Disk.Under(app,e.path)).Equals(e.sha256,StringComparison.OrdinalIgnoreCase))) return;
        string stage=Path.Combine(store.Root,".launcher-stage"); SafeTree(stage); if(Directory.Exists(stage))Directory.Delete(stage,true); Directory.CreateDirectory(stage);
        // baseUrl resolves against the manifest URL and defaults to the manifest's own directory.
        // Each path segment is escaped separately so the slashes survive, so a b/x.exe becomes
        // a%20b/x.exe.
        foreach(var e in m.files){store.Log("Updating launcher: "+e.path); string u=new Uri(new Uri(url),m.baseUrl??".").AbsoluteUri; string f=new Uri(new Uri(u),string.Join("/",e.path.Split('/').Select(Uri.EscapeDataString))).AbsoluteUri; Net.Download(f,Disk.Under(stage,e.path),e);}
        Commit(store.Root,stage); store.Log("Launcher updated to "+m.version+". Profiles retained.");
    }
    public static void Embedded(string root) {
        string stage=Path.Combine(root,".launcher-install"); SafeTree(stage); if(Directory.Exists(stage))Directory.Delete(stage,true); Directory.CreateDirectory(stage);
        using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.zip"))using(var z=new ZipArchive(s,ZipArchiveMode.Read)){
            // Backslashes are normalized and directory entries ending in a slash are skipped. An
            // entry over 64 MiB aborts before its file is created.
            foreach(var e in z.Entries){ string n=e.FullName.Replace('\\','/'); if(n.EndsWith("/"))continue; string p=Disk.Under(stage,n); if(e.Length>64L*1024*1024)throw new IOException("Invalid installer payload."); Directory.CreateDirectory(Path.GetDirectoryName(p)); using(var i=e.Open())using(var o=File.Create(p))i.CopyTo(o);}
        }
        Commit(root,stage);
    }
}}
