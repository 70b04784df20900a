/*
 * End-to-end xunit tests, one for each user-facing job, built on Fixture helpers: temp folders, a
 * local file server started by Serve, manifests written by Publish, and NewStore with per-test
 * config edits. Each test lays out a folder state that models an old install, an interrupted
 * session or a server reply. It then runs one operation through Setup, AppUpdate, Store or
 * LauncherWindow, and asserts on the files on disk and the uploads the server received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Midnight;
using Xunit;
using static Fixture;

// One test a job of ../shared/JOBS.md, through the programs as they join the core.
public class Jobs
{
    /// <summary>
    /// Setup runs from its own folder with install-settings.json beside it, over an existing root
    /// that already holds an old client and an old launcher.
    /// </summary>
    [Fact]
    public void Install()
    {
        string home = Temp(), setup = Temp(), root = Path.Combine(home, "UOM");
        foreach (string f in Directory.GetFiles(Path.Combine(Bin, "setup"))) File.Copy(f, Path.Combine(setup, Path.GetFileName(f)));
        Disk.Save(Path.Combine(setup, "install-settings.json"), new Config { ShardPort = 2593 });
        Disk.Atomic(Path.Combine(root, "Client", "CLIENT.EXE"), Bytes("old client"));
        Disk.Atomic(Path.Combine(root, "MidnightLauncher.exe"), Bytes("old launcher"));

        Assert.True(RunSetup(Path.Combine(setup, "Setup.exe"), home, root));

        // The port written to install-settings.json must carry over into launcher.json.
        Assert.Equal(2593, Disk.Load<Config>(Path.Combine(root, "launcher.json")).ShardPort);
        foreach (string f in new[] { "Launcher/MidnightLauncher.exe", "Launcher/assets/logo.png", "Client/MultimaMidi.dll", "Client/MultimaWindow.dll", "Start.exe", "Start.exe.config", "installed.marker" })
            Assert.True(File.Exists(Path.Combine(root, f)), f);
        Assert.NotEqual("old client", Text(root, "Client", "CLIENT.EXE"));
        // Single() requires exactly one kept copy each of the old client and the old launcher.
        Assert.Equal("old client", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "PreviousClients")).Single()));
        Assert.Equal("old launcher", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "PreviousLaunchers")).Single()));
    }

    [Fact]
    public void Start()
    {
        string home = Temp(), root = Temp();
        // Setup.exe runs under the name Start.exe, as the installed starter.
        File.Copy(Path.Combine(Bin, "setup", "Setup.exe"), Path.Combine(root, "Start.exe"));
        File.Copy(Path.Combine(Bin, "setup", "Setup.exe.config"), Path.Combine(root, "Start.exe.config"));
        // A swap interrupted after Launcher was moved aside.
        Disk.Atomic(Path.Combine(root, ".launcher-old", "MidnightLauncher.exe"), File.ReadAllBytes(Path.Combine(Bin, "MidnightLauncher.exe")));
        Logo(Path.Combine(root, ".launcher-old"));

        Assert.True(RunSetup(Path.Combine(root, "Start.exe"), home, root));
        // A .launcher-old folder left by an interrupted swap must be gone after the starter runs.
        Assert.False(Directory.Exists(Path.Combine(root, ".launcher-old")));
    }

    [Fact]
    public void LauncherUpdate()
    {
        // app is the launcher folder that AppUpdate replaces, and root is where the .launcher-old
        // staging folder is created.
        string srv = Temp(), root = Temp(), app = Path.Combine(root, "Launcher");
        using (Serve(srv, out string url))
        {
            Publish(srv, "launcher", new Dictionary<string, byte[]> { { "MidnightLauncher.exe", Bytes("v2") }, { "assets/logo.png", Bytes("logo") } });
            var store = NewStore(root, c => c.LauncherManifestUrl = url + "launcher.json");
            Disk.Atomic(Path.Combine(app, "MidnightLauncher.exe"), Bytes("v1"));

            // The first run swaps v1 for v2 and keeps v1 in .launcher-old.
            AppUpdate.Run(store);
            Assert.Equal("v2", Text(app, "MidnightLauncher.exe"));
            Assert.Equal("v1", Text(root, ".launcher-old", "MidnightLauncher.exe"));

            // Every file matches: nothing is staged or swapped.
            Directory.Delete(Path.Combine(root, ".launcher-old"), true);
            AppUpdate.Run(store);
            Assert.False(Directory.Exists(Path.Combine(root, ".launcher-old")));

            // With the launcher back at v1 and a Characters folder inside it, the swap must throw
            // and leave that folder in place.
            Disk.Atomic(Path.Combine(app, "MidnightLauncher.exe"), Bytes("v1"));
            Directory.CreateDirectory(Path.Combine(app, "Characters"));
            Assert.Throws<IOException>(() => AppUpdate.Run(store));
            Assert.True(Directory.Exists(Path.Combine(app, "Characters")));
        }
    }

    [Fact]
    public void LauncherStart()
    {
        string srv = Temp(), root = Temp();
        using (Serve(srv, out string url))
        {
            // Registration and backups both point at the local server, so Startup can get a token
            // and upload.
            var store = NewStore(root, c => { c.RegistrationUrl = url + "register"; c.BackupUrl = url + "backup"; });
            store.New("Ann");
            // A play session that never reached End, and a newer starter in the launcher package.
            Disk.Atomic(Path.Combine(store.Client, "player.dat"), Bytes("played"));
            Disk.Save(Path.Combine(root, "session.json"), new Session { Character = "Ann" });
            Disk.Atomic(Path.Combine(root, "Launcher", "MultimaStart.exe"), Bytes("starter v2"));

            // A manual-reset event with the name from StartupReady.Name stays signalled, so
            // WaitOne(0) can check it after Startup returns without waiting.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, StartupReady.Name(root)))
            using (var window = Window(root))
            {
                window.Startup();
                Assert.True(ready.WaitOne(0));
            }

            // Recover moved the client save into Ann's profile and cleared session.json. The
            // bootstrap refresh copied the newer starter to Start.exe. Register saved a token, and
            // UploadPending sent Ann's backup and emptied Outbox.
            Assert.Equal("played", Text(store.Profile("Ann"), "player.dat"));
            Assert.False(File.Exists(Path.Combine(root, "session.json")));
            Assert.Equal("starter v2", Text(root, "Start.exe"));
            Assert.True(File.Exists(Path.Combine(root, "backup-token.bin")));
            Assert.Contains("\"character\":\"Ann\"", File.ReadAllText(Directory.GetFiles(srv, "backup-*.json").Single()));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "Outbox")));
        }
    }

    [Fact]
    public void NewProfile()
    {
        var store = NewStore(Temp());
        // A name with an inner space is accepted. The profile's character.json records the store's
        // shard.
        store.New("Ann Lee");
        Assert.Equal(new[] { "Ann Lee" }, store.Names());
        Assert.Equal(store.Shard, Disk.Load<ProfileInfo>(Path.Combine(store.Profile("Ann Lee"), "character.json")).shard);
        // Reusing a name and using a path-like name both throw IOException.
        Assert.Throws<IOException>(() => store.New("Ann Lee"));
        Assert.Throws<IOException>(() => store.New("../Ann"));
    }

    [Fact]
    public void Import()
    {
        string root = Temp(), file = Path.Combine(root, "import.dat");
        var store = NewStore(root);
        store.New("Ann");
        File.WriteAllText(file, "first");
        store.Import("Ann", file);
        Assert.Equal("first", Text(store.Profile("Ann"), "player.dat"));
        // Import never replaces a save.
        File.WriteAllText(file, "second");
        Assert.Throws<IOException>(() => store.Import("Ann", file));
        Assert.Equal("first", Text(store.Profile("Ann"), "player.dat"));
    }

    [Fact]
    public void Play()
    {
        string srv = Temp(), root = Temp();
        using (Serve(srv, out string url))
        {
            var store = NewStore(root, c => c.BackupUrl = url + "backup");
            // The token is both set locally and listed in the server's tokens.txt, so the upload
            // after the session is accepted.
            store.SetToken("personal"); File.WriteAllText(Path.Combine(srv, "tokens.txt"), "personal\n");
            File.Copy(Path.Combine(Bin, "CLIENT.exe"), Path.Combine(store.Client, "CLIENT.EXE"));
            File.WriteAllText(Path.Combine(store.Client, "ART.MUL"), "art");
            // A save left in the client folder before play belongs to no profile. The test expects
            // it to end up in Characters/_Unassigned.
            File.WriteAllText(Path.Combine(store.Client, "player.dat"), "stray");
            store.New("Ann");

            using (var window = Window(root)) window.Play("Ann");

            Assert.Equal("stray", File.ReadAllText(Directory.GetFiles(Path.Combine(store.Characters, "_Unassigned")).Single()));
            // The client copied from Bin writes a save beginning "Session played". End copies it
            // into the profile and makes one backup of it.
            Assert.StartsWith("Session played", Text(store.Profile("Ann"), "player.dat"));
            Assert.Single(Directory.GetFiles(Path.Combine(store.Profile("Ann"), "Backups")));
            Assert.False(File.Exists(Path.Combine(root, "session.json")));
            Assert.Single(Directory.GetFiles(srv, "backup-*.json"));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "Outbox")));
        }
    }

    [Fact]
    public void RestoreBackup()
    {
        string root = Temp(), backup = Path.Combine(root, "old.dat");
        var store = NewStore(root);
        store.New("Ann");
        File.WriteAllText(Path.Combine(store.Profile("Ann"), "player.dat"), "current");
        File.WriteAllText(backup, "older");
        store.Restore("Ann", backup);
        Assert.Equal("older", Text(store.Profile("Ann"), "player.dat"));
        // Restore keeps the replaced save as a before-restore-*.dat backup.
        Assert.Equal("current", File.ReadAllText(Directory.GetFiles(Path.Combine(store.Profile("Ann"), "Backups"), "before-restore-*.dat").Single()));
    }

    [Fact]
    public void DeleteProfile()
    {
        // The backup URL never resolves, and nothing here calls UploadPending, so each
        // Backup(name, true) leaves its upload in Outbox.
        var store = NewStore(Temp(), c => c.BackupUrl = "https://backup.invalid/");
        string dat = Path.Combine(store.Client, "player.dat"), unassigned = Path.Combine(store.Characters, "_Unassigned");
        foreach (string name in new[] { "Ann", "Bo" })
        {
            store.New(name);
            File.WriteAllText(dat, name + " save");
            store.Backup(name, true);
            Disk.Atomic(Path.Combine(unassigned, name + ".dat"), Bytes(name + " save"));
        }
        // The client folder again holds Ann's save, so deleting Ann must remove it along with her
        // unassigned copy and her queued upload, while Bo's remain.
        File.WriteAllText(dat, "Ann save");

        store.DeleteProfile("Ann");

        Assert.Equal(new[] { "Bo" }, store.Names());
        Assert.False(File.Exists(dat));
        Assert.Equal(new[] { "Bo.dat" }, Directory.GetFiles(unassigned).Select(Path.GetFileName));
        Assert.Contains("\"character\":\"Bo\"", File.ReadAllText(Directory.GetFiles(Path.Combine(store.Root, "Outbox")).Single()));
    }

    [Fact]
    public void ServerBackups()
    {
        string srv = Temp();
        using (Serve(srv, out string url))
        {
            var store = NewStore(Temp(), c => { c.RegistrationUrl = url + "register"; c.BackupUrl = url + "backup"; });
            string outbox = Path.Combine(store.Root, "Outbox");
            store.New("Ann");
            File.WriteAllText(Path.Combine(store.Client, "player.dat"), "one");
            store.Backup("Ann", true);

            // Register supplies a token the server accepts, so the first queued upload is sent and
            // Outbox empties.
            store.Register();
            store.UploadPending();
            Assert.Single(Directory.GetFiles(srv, "backup-*.json"));
            Assert.Empty(Directory.GetFiles(outbox));

            // A personal token the server does not know is refused, and the upload stays queued.
            store.SetToken("personal");
            File.WriteAllText(Path.Combine(store.Client, "player.dat"), "two");
            store.Backup("Ann", true);
            // A refused upload throws WebException and keeps its file queued. After the server
            // lists the token, the next UploadPending sends it.
            Assert.Throws<WebException>(() => store.UploadPending());
            Assert.Single(Directory.GetFiles(outbox));
            File.AppendAllText(Path.Combine(srv, "tokens.txt"), "personal\n");
            store.UploadPending();
            Assert.Equal(2, Directory.GetFiles(srv, "backup-*.json").Length);
        }
    }

    [Fact]
    public void StatusWording()
    {
        // null and a bare code each have their own wording. Text that matches no rule, such as a
        // file path, falls back to M900, so the raw string never reaches the log.
        Assert.Equal("Ready. [M000]", PublicStatus.Message(null));
        Assert.Equal("The game could not be started. [M905]", PublicStatus.Message("M905"));
        // First match wins: the backup-retry rule comes before the update wording.
        Assert.Equal("Backup will retry. [M201]", PublicStatus.Message("Backup failed while updating"));
        Assert.Equal("Preparing game files. [M101]", PublicStatus.Message("Updating launcher: MidnightLauncher.exe"));
        Assert.Equal("Ready for Britannia. [M001]", PublicStatus.Message("Ready."));
        Assert.Equal("Profile ready. [M302]", PublicStatus.Message("Imported Ann"));
        Assert.Equal("An operation needs attention. [M900]", PublicStatus.Message(@"C:\secret\path"));
        // Error picks its code from the exception type. Any type without a rule gets E900.
        Assert.EndsWith("[E201]", PublicStatus.Error(new WebException()));
        Assert.EndsWith("[E202]", PublicStatus.Error(new UnauthorizedAccessException()));
        Assert.EndsWith("[E203]", PublicStatus.Error(new FileNotFoundException()));
        Assert.EndsWith("[E900]", PublicStatus.Error(new InvalidOperationException()));
    }
}
