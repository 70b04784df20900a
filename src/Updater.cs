/*
 * Brings the game Client folder in line with a remote manifest before launch, using a journal so
 * an interrupted replacement can be rolled back. Run first replays any leftover journal through
 * Recover, then validates the manifest. If any file is wrong, or an unlisted .exe or .dll sits in
 * the folder, every listed file is downloaded into a work folder, existing copies are backed up,
 * the journal is saved and the files are swapped in. Unlisted executables are then moved to a
 * Quarantine folder.
 */
using System; using System.IO; using System.Collections.Generic;
using System.Linq; using System.Security.Cryptography;

namespace Midnight
{
public class Updater
{
    private Store store;
    /// <summary>
    /// This file exists only while client files are being replaced, and its presence is what
    /// Recover acts on.
    /// </summary>
    private string Journal => Path.Combine(store.Root, "update-transaction.json");

    public Updater(Store s) { store = s; }

    public static void Validate(Manifest m, string client)
    {
        // Limits are 1 to 2048 entries, each at most 2 GiB (2147483648 bytes), and 8 GiB in total.
        // A player.dat file name is rejected, and CLIENT.EXE and ART.MUL must appear, matched
        // case-insensitively.
        if (m == null || m.files == null || m.files.Length == 0 || m.files.Length > 2048) throw new IOException("Invalid manifest.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var f in m.files)
        {
            Disk.Under(client, f.path);
            if (!paths.Add(f.path) || Path.GetFileName(f.path).Equals("player.dat", StringComparison.OrdinalIgnoreCase) ||
                f.size < 0 || f.size > 2147483648L || !System.Text.RegularExpressions.Regex.IsMatch(f.sha256 ?? "", "^[0-9a-fA-F]{64}$")) throw new IOException("Invalid or duplicate manifest entry.");
            total += f.size;
        }
        if (total > 8589934592L || !paths.Contains("CLIENT.EXE") || !paths.Contains("ART.MUL")) throw new IOException("Manifest must include CLIENT.EXE and ART.MUL, within size limits.");
    }

    /// <summary>
    /// A file counts as good only when it exists with exactly the listed length and its SHA-256
    /// hash matches, ignoring hex case.
    /// </summary>
    bool Good(Entry e)
    {
        string p = Disk.Under(store.Client, e.path);
        return File.Exists(p) && new FileInfo(p).Length == e.size && Disk.HashFile(p).Equals(e.sha256, StringComparison.OrdinalIgnoreCase);
    }

    public void Recover()
    {
        store.CheckNoClient();
        if (!File.Exists(Journal)) return;
        var t = Disk.Load<Transaction>(Journal);
        string work = Disk.Under(store.Root, "Updates/" + t.Folder);
        foreach (var e in t.Files)
        {
            string cur = Disk.Under(store.Client, e.path);
            // Paths recorded as Existing are restored from their backup under old. The rest came
            // new with the update, so any copy now present is deleted.
            if (t.Existing.Contains(e.path)) Disk.Atomic(cur, File.ReadAllBytes(Disk.Under(Path.Combine(work, "old"), e.path)));
            else if (File.Exists(cur)) File.Delete(cur);
        }
        File.Delete(Journal); if (Directory.Exists(work)) Directory.Delete(work, true);
        store.Log("Rolled back an interrupted update; checking release again.");
    }

    public void Run()
    {
        Recover(); store.CheckNoClient();
        if (string.IsNullOrWhiteSpace(store.Config.ManifestUrl))
        {
            if (!File.Exists(Path.Combine(store.Client, "CLIENT.EXE")) || (!File.Exists(Path.Combine(store.Client, "ART.MUL")) && !File.Exists(Path.Combine(store.Client, "art.mul")))) throw new IOException("Client game data is missing. Set ManifestUrl or copy all your game data into " + store.Client + " (keep the supplied CLIENT.EXE).");
            store.Log("Local test mode: no release URL is configured, so release integrity cannot be verified.");
            return;
        }
        var text = System.Text.Encoding.UTF8.GetString(Net.Fetch(store.Config.ManifestUrl, 1024 * 1024));
        var m = Disk.Json.Deserialize<Manifest>(text); Validate(m, store.Client);
        var expected = new HashSet<string>(m.files.Select(e => Disk.Under(store.Client, e.path)), StringComparer.OrdinalIgnoreCase);
        var unexpected = Disk.Files(store.Client).Where(f => (Path.GetExtension(f).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(f).Equals(".dll", StringComparison.OrdinalIgnoreCase)) && !expected.Contains(Path.GetFullPath(f))).ToArray();
        // A single mismatch or stray executable makes the whole manifest the work list, not just
        // the bad files.
        var missing = m.files.Any(e => !Good(e)) || unexpected.Length > 0 ? m.files : new Entry[0];
        if (missing.Length > 0) store.Log("Updating game files before launch.");
        if (missing.Length > 0)
        {
            string folder = Guid.NewGuid().ToString("N"); string work = Path.Combine(store.Root, "Updates", folder); Directory.CreateDirectory(work);
            foreach (var e in missing) { store.Log("Downloading " + e.path); string u = new Uri(new Uri(store.Config.ManifestUrl), m.baseUrl ?? ".").AbsoluteUri; string url = new Uri(new Uri(u), string.Join("/", e.path.Split(new[] { '/' }).Select(Uri.EscapeDataString))).AbsoluteUri; Net.Download(url, Disk.Under(Path.Combine(work, "new"), e.path), e); }
            var existing = missing.Where(e => File.Exists(Disk.Under(store.Client, e.path))).Select(e => e.path).ToArray();
            foreach (var p in existing) { string back = Disk.Under(Path.Combine(work, "old"), p); Directory.CreateDirectory(Path.GetDirectoryName(back)); File.Copy(Disk.Under(store.Client, p), back); }
            // The journal is written after every download and backup is in place and before the
            // first client file changes, so Recover finds the backups it restores.
            Disk.Save(Journal, new Transaction { Folder = folder, Files = missing, Existing = existing });
            try
            {
                foreach (var e in missing) { string cur = Disk.Under(store.Client, e.path); Directory.CreateDirectory(Path.GetDirectoryName(cur)); string next = Disk.Under(Path.Combine(work, "new"), e.path); if (File.Exists(cur)) File.Replace(next, cur, null); else File.Move(next, cur); }
                // Every manifest entry is rechecked after the swap. A failure here, like any
                // exception during replacement, rolls back through Recover and rethrows.
                foreach (var e in m.files) if (!Good(e)) throw new IOException("The game update could not be completed. Please try again.");
                File.Delete(Journal);
            }
            catch { Recover(); throw; }
            Directory.Delete(work, true);
        }
        // Each stray file goes into a UTC-second timestamp folder with a GUID prefix, so equal
        // names do not collide.
        foreach (var f in unexpected) { string q = Path.Combine(store.Root, "Quarantine", DateTime.UtcNow.ToString("yyyyMMddHHmmss"), Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(f)); Directory.CreateDirectory(Path.GetDirectoryName(q)); File.Move(f, q); store.Log("Moved unlisted executable outside Client: " + Path.GetFileName(f)); }
        store.Log("Client is up to date.");
    }
}
}
