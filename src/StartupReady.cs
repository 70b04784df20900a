/*
 * Copies an updated bootstrap executable from the Launcher folder over Start.exe at the root, and
 * signals a named event tied to that root.
 */
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace Midnight {
public static class StartupReady {
    /// <summary>
    /// The same root maps to the same name despite case or a trailing separator, because the full
    /// path is trimmed, lower-cased and hashed under the session-local namespace.
    /// </summary>
    public static string Name(string root) { return "Local\\MultimaReady-" + Disk.Hash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant())); }
    public static async Task RefreshBootstrap(string root, System.Action<string> log) {
        string update = Path.Combine(root, "Launcher", "MultimaStart.exe"), current = Path.Combine(root, "Start.exe");
        if (!File.Exists(update)) return;
        try {
            byte[] bytes = File.ReadAllBytes(update);
            if (File.Exists(current) && Disk.HashFile(current) == Disk.Hash(bytes)) return;
            // Start.exe may be locked, so the copy is retried up to 20 times, 500 ms apart (about
            // 10 seconds). Each try writes a temp file first so the target is swapped whole.
            for (int i=0;i<20;i++) {
                try { string tmp=current+"."+System.Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(tmp,bytes);if(File.Exists(current))File.Replace(tmp,current,null);else File.Move(tmp,current);}finally{if(File.Exists(tmp))File.Delete(tmp);} log("Launcher startup updated."); return; }
                catch (IOException) { } catch (System.UnauthorizedAccessException) { }
                await Task.Delay(500);
            }
            log("Startup update pending. Close the updater and restart the launcher, or run the latest Setup.exe.");
        } catch (System.Exception ex) { log("Startup update pending: "+ex.Message); }
    }
    public static void Signal(string root) {
        // If no process has created the event, opening fails and the signal is dropped.
        try { using(System.Threading.EventWaitHandle h=System.Threading.EventWaitHandle.OpenExisting(Name(root))) h.Set(); }
        catch (System.Threading.WaitHandleCannotBeOpenedException) { }
    }
}}
