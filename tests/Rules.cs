/*
 * xunit tests for the guards the jobs rely on. They cover path and name checks in Disk, manifest
 * limits in Updater.Validate and AppUpdate.Validate, size and hash checks in Net.Download, journal
 * rollback and quarantine in the client updater, shard binding and backup retention in Store, and
 * the scheme rules in Net.RequireHttps. Most cases build bad input in a temp folder or on the
 * local server and expect IOException, with a passing case alongside to pin the boundary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Midnight;
using Xunit;
using static Fixture;

// The rules and error paths that the jobs rest on.
public class Rules
{
    /// <summary>
    /// Builds an entry with a well-formed 64-character hex hash, so each case varies only the path
    /// and the size.
    /// </summary>
    static Entry E(string path, long size = 1) => new Entry { path = path, size = size, sha256 = new string('a', 64) };

    [Fact]
    public void UnderAndSafeNameRefuseUnsafeNames()
    {
        string root = Temp();
        Assert.Equal(Path.Combine(root, "a", "b.txt"), Disk.Under(root, "a/b.txt"));
        // Refused are empty names, parent segments, backslashes, drive prefixes, rooted paths,
        // device names with or without an extension, and trailing dots or spaces.
        foreach (string bad in new[] { "", "../x", "a/../b", "a\\b", "c:x", "/etc/x", "NUL.txt", "com1", "x.", "x " })
            Assert.Throws<IOException>(() => Disk.Under(root, bad));
        // Creates the link with ln -s, so this check needs a Unix-like host. A path that passes
        // through a symlinked folder must be refused.
        Process.Start("ln", "-s \"" + Temp() + "\" \"" + Path.Combine(root, "link") + "\"").WaitForExit();
        Assert.Throws<IOException>(() => Disk.Under(root, "link/x"));

        // SafeName trims outer spaces and keeps inner spaces, apostrophes, hyphens and digits.
        Assert.Equal("Ann O'Neil-2", Disk.SafeName("  Ann O'Neil-2 "));
        // _Unassigned is refused because Store uses that folder name for unowned saves. Device
        // names are refused in any letter case, and a 33-character name is too long.
        foreach (string bad in new[] { null, "_Unassigned", "-x", "a/b", "CON", "Lpt1", new string('a', 33) })
            Assert.Throws<IOException>(() => Disk.SafeName(bad));
    }

    [Fact]
    public void ManifestsKeepTheirLimitsAndForbiddenNames()
    {
        string root = Temp();
        Updater.Validate(new Manifest { files = new[] { E("CLIENT.EXE"), E("ART.MUL") } }, root);
        // Each entry set must be refused. The sets are: empty; CLIENT.EXE without ART.MUL; two
        // paths that differ only by case; a path under Saves; one file of 2147483649 bytes; a
        // malformed hash; four extra files of 2147483648 bytes each; and 2049 entries in all.
        foreach (var files in new[] {
            new Entry[0], new[] { E("CLIENT.EXE") }, new[] { E("CLIENT.EXE"), E("ART.MUL"), E("art.mul") },
            new[] { E("CLIENT.EXE"), E("ART.MUL"), E("Saves/player.dat") }, new[] { E("CLIENT.EXE"), E("ART.MUL", 2147483649L) },
            new[] { E("CLIENT.EXE"), E("ART.MUL"), new Entry { path = "x", size = 1, sha256 = "abc" } },
            new[] { E("CLIENT.EXE"), E("ART.MUL") }.Concat(Enumerable.Range(0, 4).Select(i => E("big" + i, 2147483648L))).ToArray(),
            new[] { E("CLIENT.EXE"), E("ART.MUL") }.Concat(Enumerable.Range(0, 2047).Select(i => E("f" + i))).ToArray() })
            Assert.Throws<IOException>(() => Updater.Validate(new Manifest { files = files }, root));

        // The launcher manifest needs MidnightLauncher.exe. It refuses Characters, Client,
        // launcher.json and player.dat paths, a file one byte over 64 MiB, three extra files of 60
        // MiB each, and 201 entries.
        AppUpdate.Validate(new Manifest { files = new[] { E("MidnightLauncher.exe"), E("assets/logo.png") } }, root);
        foreach (var files in new[] {
            new[] { E("assets/logo.png") }, new[] { E("MidnightLauncher.exe"), E("Characters/x") }, new[] { E("MidnightLauncher.exe"), E("Client/CLIENT.EXE") },
            new[] { E("MidnightLauncher.exe"), E("launcher.json") }, new[] { E("MidnightLauncher.exe"), E("a/player.dat") }, new[] { E("MidnightLauncher.exe", 64L * 1024 * 1024 + 1) },
            new[] { E("MidnightLauncher.exe") }.Concat(Enumerable.Range(0, 3).Select(i => E("big" + i, 60L * 1024 * 1024))).ToArray(),
            new[] { E("MidnightLauncher.exe") }.Concat(Enumerable.Range(0, 200).Select(i => E("f" + i))).ToArray() })
            Assert.Throws<IOException>(() => AppUpdate.Validate(new Manifest { files = files }, root));
    }

    [Fact]
    public void DownloadsOfTheWrongSizeAreRefused()
    {
        string srv = Temp(), target = Temp();
        File.WriteAllText(Path.Combine(srv, "f"), "12345");
        using (Serve(srv, out string url))
        {
            // Sizes one byte short and one byte over are both refused. Upper-case hex is accepted,
            // so the hash comparison ignores case.
            string hash = Disk.Hash(Bytes("12345"));
            Assert.Throws<IOException>(() => Net.Download(url + "f", Path.Combine(target, "short"), new Entry { path = "f", size = 4, sha256 = hash }));
            Assert.Throws<IOException>(() => Net.Download(url + "f", Path.Combine(target, "long"), new Entry { path = "f", size = 6, sha256 = hash }));
            Net.Download(url + "f", Path.Combine(target, "good"), new Entry { path = "f", size = 5, sha256 = hash.ToUpperInvariant() });
        }
    }

    [Fact]
    public void AFailedClientUpdateRollsBackFromItsJournal()
    {
        string srv = Temp();
        using (Serve(srv, out string url))
        {
            var store = NewStore(Temp(), c => c.ManifestUrl = url + "client.json");
            Publish(srv, "client", new Dictionary<string, byte[]> { { "CLIENT.EXE", Bytes("new client") }, { "ART.MUL", Bytes("art") } });
            File.WriteAllText(Path.Combine(store.Client, "CLIENT.EXE"), "old client");
            // A folder where ART.MUL must go makes the update fail after CLIENT.EXE was replaced.
            Directory.CreateDirectory(Path.Combine(store.Client, "ART.MUL"));

            Assert.Throws<IOException>(() => new Updater(store).Run());
            Assert.Equal("old client", Text(store.Client, "CLIENT.EXE"));
            Assert.False(File.Exists(Path.Combine(store.Root, "update-transaction.json")));
            Assert.Empty(Directory.GetDirectories(Path.Combine(store.Root, "Updates")));

            // Once the update succeeds its work folder is gone too.
            Directory.Delete(Path.Combine(store.Client, "ART.MUL"));
            new Updater(store).Run();
            Assert.Equal("new client", Text(store.Client, "CLIENT.EXE"));
            Assert.Empty(Directory.GetDirectories(Path.Combine(store.Root, "Updates")));
        }
    }

    [Fact]
    public void UnlistedExecutablesAreQuarantinedOnlyAfterSuccess()
    {
        string srv = Temp();
        using (Serve(srv, out string url))
        {
            var store = NewStore(Temp(), c => c.ManifestUrl = url + "client.json");
            var files = new Dictionary<string, byte[]> { { "CLIENT.EXE", Bytes("client") }, { "ART.MUL", Bytes("art") } };
            Publish(srv, "client", files);
            File.WriteAllText(Path.Combine(store.Client, "hook.dll"), "stray");
            // A download that fails its hash check.
            File.WriteAllText(Path.Combine(srv, "client", "ART.MUL"), "tampered");

            Assert.Throws<IOException>(() => new Updater(store).Run());
            Assert.True(File.Exists(Path.Combine(store.Client, "hook.dll")));

            Publish(srv, "client", files);
            new Updater(store).Run();
            Assert.False(File.Exists(Path.Combine(store.Client, "hook.dll")));
            // After a successful run, hook.dll is moved into a subfolder under Quarantine, hence
            // the search through all directories.
            Assert.Equal("stray", File.ReadAllText(Directory.GetFiles(Path.Combine(store.Root, "Quarantine"), "*hook.dll", SearchOption.AllDirectories).Single()));
            Assert.Equal("art", Text(store.Client, "ART.MUL"));
        }
    }

    [Fact]
    public void StoreBindsProfilesToTheirShardAndKeepsThirtyBackups()
    {
        string root = Temp();
        var store = NewStore(root);
        store.New("Ann");
        // A store configured for another shard port refuses to Prepare a profile created for the
        // default shard.
        Assert.Throws<IOException>(() => NewStore(root, c => c.ShardPort = 2599).Prepare("Ann"));

        string dat = Path.Combine(store.Client, "player.dat");
        File.WriteAllText(dat, "save 0");
        // A new save yields a backup. An unchanged save yields null.
        Assert.NotNull(store.Backup("Ann", false));
        Assert.Null(store.Backup("Ann", false));
        // One save plus 32 changed saves makes 33 backups, trimmed to 30. The profile's player.dat
        // holds the latest save.
        for (int i = 1; i <= 32; i++) { File.WriteAllText(dat, "save " + i); store.Backup("Ann", false); }
        Assert.Equal(30, Directory.GetFiles(Path.Combine(store.Profile("Ann"), "Backups"), "*.dat").Length);
        Assert.Equal("save 32", Text(store.Profile("Ann"), "player.dat"));
    }

    [Fact]
    public void RequireHttpsTakesPlainHttpOnLoopbackOnly()
    {
        foreach (string ok in new[] { "https://example.com/m.json", "http://127.0.0.1:8080/m.json", "http://localhost/m.json" }) Net.RequireHttps(ok);
        foreach (string bad in new[] { "http://example.com/m.json", "https://user:pw@example.com/", "ftp://example.com/", "m.json" })
            Assert.Throws<IOException>(() => Net.RequireHttps(bad));
    }
}
