/*
 * Runs a desktop window that lists local character profiles and routes every button through Run,
 * which runs one operation at a time on a pool thread and refreshes the list afterwards. Text from
 * the store and from the operations goes through Write, which moves it to the UI thread and maps
 * it through PublicStatus. When the window is first shown, Startup signals readiness, recovers,
 * refreshes the bootstrap, registers and uploads queued backups. Play updates and prepares the
 * client, waits for the game to exit, then ends the session and uploads. Main derives the
 * installation root, holds a mutex named from it, and shows the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Midnight
{
    /// <summary>
    /// Holds the store and the busy flag that all buttons share. The store gets Write as its
    /// message sink, so store code running on a pool thread can still reach the log.
    /// </summary>
    public class LauncherWindow : Form
    {
        private readonly TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(17, 21, 26), ForeColor = Color.Gainsboro };
        private readonly ListBox profiles = new ListBox { Dock = DockStyle.Left, Width = 200, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(12, 22, 29), ForeColor = Color.Gainsboro };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Top, BackColor = Color.FromArgb(12, 22, 29), ForeColor = Color.Gainsboro };
        private readonly string root;
        private readonly Store store;
        /// <summary>
        /// Set and cleared only in Run, on the UI thread, because the awaited continuation resumes
        /// there. Button reads it before starting any work.
        /// </summary>
        private bool busy;
        public LauncherWindow(string target)
        {
            root = target; Text = "UO Multima";
            SuspendLayout();
            DoubleBuffered = true;
            Size = new Size(760, 520); MinimumSize = new Size(560, 420); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(17, 21, 26); ForeColor = Color.Gainsboro; Font = new Font("Segoe UI", 10);
            store = new Store(root, Write);
            var panel = new OrnatePanel { Dock = DockStyle.Fill, Padding = new Padding(22), BackColor = BackColor };
            var logo = new LivingLogo(Path.Combine(root, "Launcher", "assets", "logo.png")) { Dock = DockStyle.Top, Height = 90 };
            var tools = new CenteredToolPanel { Dock = DockStyle.Top };
            // New character and Backup token take the text field; the others act on the selected
            // profile.
            tools.Controls.Add(Button("New character", () => { string name = input.Text; Run(() => store.New(name)); }));
            // The profile name and the file are read on the UI thread before Run, because the
            // dialog needs the STA UI thread. A cancelled dialog returns null, and then nothing is
            // queued. Selected is null when no profile is highlighted, and that null reaches the
            // store unchanged.
            tools.Controls.Add(Button("Import save", () => { string name = Selected, file = Pick("player.dat|player.dat", null); if (file != null) Run(() => { store.Import(name, file); Write("Imported " + name); }); }));
            tools.Controls.Add(Button("Play", () => { string name = Selected; Run(() => Play(name)); }));
            // The dialog opens in the profile's Backups folder, where Backup writes its dated
            // copies.
            tools.Controls.Add(Button("Restore backup", () => { string name = Selected, file = Pick("Backups|*.dat", Path.Combine(store.Profile(name), "Backups")); if (file != null) Run(() => { store.Restore(name, file); Write("Restored backup for " + name); }); }));
            // Confirmation happens on the UI thread, and the deletion is queued only on Yes.
            tools.Controls.Add(Button("Delete", () => { string name = Selected; if (MessageBox.Show("Delete the local profile " + name + "?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes) Run(() => store.DeleteProfile(name)); }));
            tools.Controls.Add(Button("Backup token", () => { string token = input.Text; Run(() => store.SetToken(token)); }));
            // Docking follows reverse add order: logo, text field and buttons take the top, the
            // profiles the left, and the log, added first, fills what remains.
            panel.Controls.Add(log); panel.Controls.Add(profiles); panel.Controls.Add(tools); panel.Controls.Add(input); panel.Controls.Add(logo); Controls.Add(panel);
            ResumeLayout(true);
            ShowProfiles();
            // Startup waits until the window has been painted, and it goes through Run, so buttons
            // are refused while it works.
            Shown += (sender, e) => Run(Startup);
        }
        private string Selected => profiles.SelectedItem as string;
        /// <summary>
        /// Operations run on a pool thread, so text is marshalled to the UI thread. Only the
        /// PublicStatus mapping of the text reaches the log, never the raw string.
        /// </summary>
        private void Write(string s) { if (InvokeRequired) BeginInvoke(new Action<string>(Write), s); else log.AppendText(PublicStatus.Message(s) + Environment.NewLine); }
        /// <summary>
        /// The label text and the work delegate are supplied by the caller. The returned button is
        /// added to the tools panel.
        /// </summary>
        private OrnateButton Button(string text, Action click)
        {
            var button = new OrnateButton { Text = text };
            // One operation at a time: a click while another runs is refused.
            button.Click += (sender, e) => { if (busy) Write("Wait for the current operation to finish."); else click(); };
            return button;
        }
        private static string Pick(string filter, string folder) { using (var dialog = new OpenFileDialog { Filter = filter, InitialDirectory = folder }) return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null; }
        /// <summary>
        /// Keeps the selection by name across the rebuild. If that name no longer exists, nothing
        /// is selected afterwards.
        /// </summary>
        private void ShowProfiles() { string selected = Selected; profiles.Items.Clear(); profiles.Items.AddRange(store.Names()); profiles.SelectedItem = selected; }
        /// <summary>
        /// async void is safe here only because every exception is caught inside. The raw message
        /// goes to Write, which shows just its PublicStatus mapping, and the dialog shows
        /// PublicStatus.Error. finally always clears busy and reloads the names, so the list picks
        /// up creations and deletions even after a failure.
        /// </summary>
        private async void Run(Action work)
        {
            busy = true;
            try { await Task.Run(work); }
            catch (Exception error) { Write(error.Message); MessageBox.Show(PublicStatus.Error(error), Text); }
            finally { busy = false; ShowProfiles(); }
        }
        /// <summary>
        /// The order matters. Signal runs first so a waiting starter can proceed. Recover runs
        /// before anything uploads, so an interrupted session's save returns to its profile and
        /// joins the queue. Register runs before UploadPending, so the upload has a token. Wait()
        /// blocks this pool thread, and any failure arrives wrapped in an AggregateException.
        /// </summary>
        public void Startup()
        {
            StartupReady.Signal(root);
            store.Recover();
            StartupReady.RefreshBootstrap(root, Write).Wait();
            store.Register(); store.UploadPending();
            Write("Ready.");
        }
        public void Play(string name)
        {
            // The client is updated before Prepare, which checks the profile against its shard,
            // and the snapshot is taken after it, just before launch.
            new Updater(store).Run(); store.Prepare(name); store.PreflightSnapshot(name);
            using (var client = Process.Start(new ProcessStartInfo(Path.Combine(store.Client, "CLIENT.EXE")) { WorkingDirectory = store.Client, UseShellExecute = false }))
            {
                store.Started(name, client); Write("Playing " + name);
                // Blocks for the whole game session. busy stays set, so every button is refused
                // until the client exits. If the start throws, End is skipped and the exception
                // reaches Run.
                client.WaitForExit();
            }
            store.End(name); Write("Saved and backed up " + name);
            store.UploadPending();
        }
    }
    public static class Launcher
    {
        [STAThread] public static void Main()
        {
            // .NET 4.5 does not enable TLS 1.2 by default.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // CatchException sends exceptions thrown on the UI thread to the handler below instead
            // of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => MessageBox.Show(PublicStatus.Error(e.Exception), "Multima launcher");
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // The launcher lives in Launcher/, one folder below the installation root.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            // Held while the launcher runs, so that SetupWindow.Work refuses to install or update
            // under it.
            using (new Mutex(true, "Local\\MidnightLauncher-" + Disk.Hash(System.Text.Encoding.UTF8.GetBytes((root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).ToLowerInvariant()))))
                Application.Run(new LauncherWindow(root));
        }
    }
}
