/*
 * A setup program that installs or updates the launcher into a root folder, shows its progress in
 * a small themed window, then starts the launcher and closes. Bootstrap picks install or update
 * mode from the running file's name. SetupWindow runs the work on a background task and keeps the
 * window open until that work finishes. DesktopIntegration adds the per-user font and the desktop
 * shortcut. The theme, panel, button and logo classes draw the gold-framed look, and PublicStatus
 * turns raw log text and exceptions into short coded messages.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Midnight
{
    public class SetupWindow : Form
    {
        /// <summary>
        /// Read-only log that fills the panel; every line reaches it through Write, never directly.
        /// </summary>
        private readonly TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(17, 21, 26), ForeColor = Color.Gainsboro };
        /// <summary>
        /// Starts true so the window cannot be closed until the background work ends, whether it
        /// succeeds or fails.
        /// </summary>
        private bool working = true;
        private readonly string root;
        private readonly bool install;
        public SetupWindow(string target, bool installing)
        {
            root = target; install = installing; Text = install ? "Install Multima" : "Update Multima";
            SuspendLayout();
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(640, 340); MinimumSize = Size; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(17, 21, 26); ForeColor = Color.Gainsboro; Font = new Font("Segoe UI", 10);
            var panel = new OrnatePanel { Dock = DockStyle.Fill, Padding = new Padding(22), BackColor = BackColor };
            var title = new Label { Dock = DockStyle.Top, Height = 48, Text = "UO MULTIMA", Font = new Font("Georgia", 22, FontStyle.Bold), ForeColor = MultimaTheme.Gold };
            var status = new Label { Dock = DockStyle.Top, Height = 42, Text = install ? "Preparing your journey to Britannia…" : "Preparing Britannia…" };
            var note = new Label { Dock = DockStyle.Bottom, Height = 35, Text = "Your character profiles and backups stay with you.", ForeColor = MultimaTheme.Gold };
            panel.Controls.Add(log); panel.Controls.Add(note); panel.Controls.Add(status); panel.Controls.Add(title); Controls.Add(panel);
            ResumeLayout(true);
            // Cancels every close attempt while work runs; the Shown handler clears the flag
            // before it calls Close itself.
            FormClosing += (sender, e) => e.Cancel = working;
            Shown += async (sender, e) => {
                // On success the window closes on its own; on failure it stays open, showing the
                // logged message and a coded error dialog.
                try { await Task.Run(Work); working = false; Close(); }
                catch (Exception error) { Write(error.Message); working = false; MessageBox.Show(PublicStatus.Error(error), Text); }
            };
        }
        /// <summary>
        /// Safe to call from the worker thread: it re-posts itself to the UI thread. Each raw line
        /// is passed through PublicStatus.Message, so "Installed. Your client folder is …" appears
        /// as "Installation complete. [M100]".
        /// </summary>
        private void Write(string s) { if (InvokeRequired) BeginInvoke(new Action<string>(Write), s); else log.AppendText(PublicStatus.Message(s) + Environment.NewLine); }
        /// <summary>
        /// Runs on a pool thread. Everything up to AppUpdate.Run and the desktop setup happens
        /// while holding the per-root mutex; the launcher is started only after that mutex is
        /// released.
        /// </summary>
        private void Work()
        {
            Directory.CreateDirectory(root);
            using (var installerMutex = new Mutex(true, "Local\\MidnightLauncher-" + Disk.Hash(System.Text.Encoding.UTF8.GetBytes((root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).ToLowerInvariant())), out bool ownsInstallerMutex))
            {
                // Another holder of this root's mutex means the launcher or another setup is still
                // running, so nothing is written.
                if (!ownsInstallerMutex) throw new IOException("Close the launcher before installing/updating.");
                string configFile = Path.Combine(root, "launcher.json");
                // Records whether a config already existed before any install step, so bundled
                // settings never overwrite an existing config.
                bool preserve = File.Exists(configFile);
                var store = new Store(root, Write);
                store.CheckNoClient();
                if (install)
                {
                    string installSettings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install-settings.json");
                    if (File.Exists(installSettings) && !preserve)
                    {
                        var c = Disk.Load<Config>(installSettings);
                        // The Store is rebuilt after the new config is saved, so the checks below
                        // read store.Config from the file that now exists.
                        Disk.Save(configFile, c); store = new Store(root, Write);
                    }
                    AppUpdate.Embedded(root);

                    // Without a manifest URL the embedded client files are written here. Any
                    // existing CLIENT.EXE is copied into PreviousClients first, with a UTC tick
                    // prefix so each copy gets its own name.
                    if (string.IsNullOrWhiteSpace(store.Config.ManifestUrl))
                    {
                        string client = Path.Combine(store.Client, "CLIENT.EXE");
                        if (File.Exists(client)) Disk.Atomic(Path.Combine(root, "PreviousClients", DateTime.UtcNow.Ticks + "-CLIENT.EXE"), File.ReadAllBytes(client));
                        using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("client.exe"))
                        using (var ms = new MemoryStream()) { src.CopyTo(ms); Disk.Atomic(client, ms.ToArray()); }
                        using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("MultimaMidi.dll"))
                        using (var ms = new MemoryStream()) { src.CopyTo(ms); Disk.Atomic(Path.Combine(store.Client, "MultimaMidi.dll"), ms.ToArray()); }
                    }
                    if (string.IsNullOrWhiteSpace(store.Config.ManifestUrl))
                    {
                        using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("MultimaWindow.dll"))
                        using (var ms = new MemoryStream()) { src.CopyTo(ms); Disk.Atomic(Path.Combine(store.Client, "MultimaWindow.dll"), ms.ToArray()); }
                    }
                    // An older launcher found at the root is moved, not deleted, into
                    // PreviousLaunchers under a tick-prefixed name.
                    string oldLauncher = Path.Combine(root, "MidnightLauncher.exe");
                    if (File.Exists(oldLauncher))
                    {
                        string retired = Path.Combine(root, "PreviousLaunchers", DateTime.UtcNow.Ticks + "-MidnightLauncher.exe");
                        Directory.CreateDirectory(Path.GetDirectoryName(retired)); File.Move(oldLauncher, retired);
                    }
                    string installed = Path.Combine(root, "Start.exe");
                    // The running setup executable becomes Start.exe, overwriting any earlier
                    // copy, and Setup.exe.config from beside it becomes Start.exe.config.
                    File.Copy(Assembly.GetExecutingAssembly().Location, installed, true);
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe.config"), Path.Combine(root, "Start.exe.config"), true);
                    File.WriteAllText(Path.Combine(root, "installed.marker"), "2");
                    Write("Installed. Your client folder is " + store.Client);
                }
                // Runs in both install and update mode, after any install files are in place.
                AppUpdate.Run(store);
                if (install)
                {
                    // Font and shortcut failures are only logged, so a successful install still
                    // goes on to start the launcher.
                    try { DesktopIntegration.InstallFont(Path.Combine(root, "Launcher", "assets")); DesktopIntegration.Shortcut(root, true); }
                    catch (Exception e) { Write("Desktop/font setup needs attention: " + e.Message); }
                }
            }
            // Opens the named manual-reset event for this root. Resetting it before the start
            // means a signal left from an earlier run cannot count as this launcher being ready.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, StartupReady.Name(root)))
            {
                ready.Reset();

                using (var opened = Process.Start(new ProcessStartInfo(Path.Combine(root, "Launcher", "MidnightLauncher.exe"))
                {
                    WorkingDirectory = root,
                    UseShellExecute = false
                }))
                {
                    // Waits up to ten seconds for the event. A timeout only adds a log line, and
                    // Work returns either way, so the window then closes.
                    if (!ready.WaitOne(10000)) Write("Launcher started. Waiting for its window…");
                    return;
                }
            }
        }
    }
    public static class Bootstrap
    {
        [STAThread] public static void Main()
        {
            // Sets TLS 1.2 as the process-wide security protocol before any download can take
            // place.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Exceptions on the UI thread are shown as coded dialogs instead of ending the
            // process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => MessageBox.Show(PublicStatus.Error(e.Exception), "Multima launcher");
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            string selfName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            // Only the names Start.exe and MultimaStart.exe mean update mode; any other file name,
            // such as Setup.exe, runs as an installer.
            bool explicitInstaller = !selfName.Equals("Start.exe", StringComparison.OrdinalIgnoreCase) && !selfName.Equals("MultimaStart.exe", StringComparison.OrdinalIgnoreCase);
            string defaultRoot = AppDomain.CurrentDomain.BaseDirectory;
            // MultimaStart.exe lives one folder below the installation root.
            if (selfName.Equals("MultimaStart.exe", StringComparison.OrdinalIgnoreCase)) defaultRoot = Path.GetFullPath(Path.Combine(defaultRoot, ".."));
            // The installer targets C:\UOM on Windows, wherever it is run from; where paths use '/'
            // (Mono on Linux), it targets UOM in the user's home folder.
            if (explicitInstaller) defaultRoot = Path.DirectorySeparatorChar == '/' ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "UOM") : "C:\\UOM";
            // For example, X\Y\MultimaStart.exe updates root X, while Start.exe updates its own
            // folder.
            Application.Run(new SetupWindow(Path.GetFullPath(defaultRoot), explicitInstaller));
        }
    }

    public static class DesktopIntegration
    {
        public const string FontFamilyName = "UO Classic (rough)";
        /// <summary>
        /// Process-wide flag, set only after a successful load, so a failed attempt can be retried.
        /// </summary>
        private static bool fontLoaded;
        [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern int AddFontResourceEx(string file, uint flags, nint reserved);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern nint SendMessageTimeout(nint h, uint m, nint w, nint l, uint flags, uint timeout, out nint result);
        /// <summary>
        /// Copies the bundled font into the per-user fonts folder, registers it for the current
        /// user, loads it into the session, and then notifies windows. Throws IOException when the
        /// source is missing or the load fails.
        /// </summary>
        public static void InstallFont(string assets)
        {
            if (fontLoaded) return;
            string source = Path.Combine(assets, "uo-classic_v0.2.ttf");
            if (!File.Exists(source)) throw new IOException("Bundled Ultima font is missing.");
            // The target is a folder under LocalApplicationData, so no administrator rights are
            // needed.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "Multima-UO-Classic-" + Disk.HashFile(source).Substring(0, 12) + ".ttf");
            // name includes its content hash, so an older/newer bundled font cannot be mistaken as this one
            if (!File.Exists(target) || Disk.HashFile(target) != Disk.HashFile(source)) File.Copy(source, target, true);
            // The registry value maps the family name plus " (TrueType)" to the full path of the
            // copied file, so the font is found again after the next sign-in.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                key.SetValue(FontFamilyName + " (TrueType)", target, Microsoft.Win32.RegistryValueKind.String);
            // AddFontResourceEx returns 0 when no font was added, and this is treated as failure.
            if (AddFontResourceEx(target, 0, IntPtr.Zero) == 0) throw new IOException("Windows could not load the Ultima font.");
            // Sends a window message with a 200 ms timeout; its return and result are both
            // ignored.
            nint ignored; SendMessageTimeout(new IntPtr(0xffff), 0x001d, IntPtr.Zero, IntPtr.Zero, 0x0002, 200, out ignored);
            fontLoaded = true;
        }
        /// <summary>
        /// With replace set to false, an existing shortcut file is left as it is; setup always
        /// passes true.
        /// </summary>
        public static void Shortcut(string root, bool replace)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "UO Multima.lnk");
            if (!replace && File.Exists(path)) return; // do not silently replace the user's existing shortcut
            object shell = null, link = null;
            try
            {
                // Uses WScript.Shell through late binding, so no COM interop assembly is
                // referenced.
                var type = Type.GetTypeFromProgID("WScript.Shell", true); shell = Activator.CreateInstance(type);
                link = type.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var shortcutType = link.GetType();
                // Each pair is a property name and the value it is set to. The ",0" suffix selects
                // the first icon in the .ico file.
                string[][] values = {
                    new[] { "TargetPath", Path.Combine(root, "Start.exe") },
                    new[] { "WorkingDirectory", root },
                    new[] { "Description", "Enter Britannia - UO Multima" },
                    new[] { "IconLocation", Path.Combine(root, "Launcher", "assets", "multima.ico") + ",0" }
                };
                // Each property is set by reflection on the COM shortcut object; Save then writes
                // the .lnk file.
                foreach (var value in values) shortcutType.InvokeMember(value[0], System.Reflection.BindingFlags.SetProperty, null, link, new object[] { value[1] });
                shortcutType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            }
            finally { if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }
    }

    public static class MultimaTheme
    {
        public static readonly Color Gold = Color.FromArgb(197, 164, 106);
        /// <summary>
        /// Draws the full-size frame; buttons use the compact overload instead.
        /// </summary>
        public static void Frame(Graphics g, Rectangle r)
        {
            Frame(g, r, false);
        }
        public static void Frame(Graphics g, Rectangle r, bool compact)
        {
            // Rectangles under 16 px in either side are skipped, since the insets of up to 13 px
            // would overlap.
            if (r.Width < 16 || r.Height < 16) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // a double native border plus shared gold corner marks: lightweight and not a bitmap overlay.
            using (var gold = new Pen(Gold))
            using (var inner = new Pen(Color.FromArgb(93, 75, 46)))
            {
                // DrawRectangle covers width+1 pixels, so for r.Width 100 the gold line runs from
                // 2 to 97, leaving a 2 px margin on both sides; the inner line does the same with
                // a 6 px margin.
                g.DrawRectangle(gold, r.X + 2, r.Y + 2, r.Width - 5, r.Height - 5);
                g.DrawRectangle(inner, r.X + 6, r.Y + 6, r.Width - 13, r.Height - 13);
                // Right and Bottom are exclusive, so Left+9 and Right-10 both sit 9 px inside the
                // edge, which keeps the jewels symmetric.
                Point[] corners = {
                    new Point(r.Left + 9, r.Top + 9), new Point(r.Right - 10, r.Top + 9),
                    new Point(r.Left + 9, r.Bottom - 10), new Point(r.Right - 10, r.Bottom - 10)
                };
                foreach (Point center in corners)
                using (var gem = new LinearGradientBrush(new Rectangle(center.X - 4, center.Y - 4, 8, 8), Color.FromArgb(115, 214, 250), Color.FromArgb(8, 48, 81), 45f)) {
                    // Compact jewels are a 3 px gem in a 4 px gold ring; full jewels are a 12 px
                    // black disc under an 8 px gem and a 10 px ring.
                    if (compact) {
                        // small controls get tiny jewels in the same gold border language.
                        g.FillEllipse(gem, center.X - 1.5f, center.Y - 1.5f, 3f, 3f);
                        g.DrawEllipse(gold, center.X - 2, center.Y - 2, 4, 4);
                    } else {
                        g.FillEllipse(Brushes.Black, center.X - 6, center.Y - 6, 12, 12);
                        g.FillEllipse(gem, center.X - 4, center.Y - 4, 8, 8);
                        g.DrawEllipse(gold, center.X - 5, center.Y - 5, 10, 10);
                    }
                }
                int mid = r.Left + r.Width / 2;
                // An 8 px diamond hangs from the top edge at the horizontal centre.
                Point[] notch = { new Point(mid, r.Top), new Point(mid + 4, r.Top + 4), new Point(mid, r.Top + 8), new Point(mid - 4, r.Top + 4) };
                g.DrawPolygon(gold, notch);
            }
        }
    }
    /// <summary>
    /// Draws the base panel first and then the frame over the client area on every paint.
    /// </summary>
    public class OrnatePanel : Panel { public OrnatePanel() { DoubleBuffered = true; } protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); MultimaTheme.Frame(e.Graphics, ClientRectangle); } }
    public class OrnateButton : Button
    {
        private bool hover;
        /// <summary>
        /// Measures the text with word wrap inside the width on offer less 26, or with no limit
        /// when that width is 30 or less. It then adds 30 horizontally and 18 vertically, with a
        /// minimum height of 32, so text measured at 80×20 gives 110×38.
        /// </summary>
        public override Size GetPreferredSize(Size proposed)
        {
            int textWidth = proposed.Width > 30 ? proposed.Width - 26 : int.MaxValue;
            Size textSize = TextRenderer.MeasureText(Text, Font, new Size(textWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // Keep labels fully inside the decorative frame.
            return new Size(textSize.Width + 30, Math.Max(32, textSize.Height + 18));
        }
        /// <summary>
        /// Changes to text or font alter the preferred size, so the parent is laid out again; for
        /// example, CenteredToolPanel re-runs its rows.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); if (Parent != null) Parent.PerformLayout(); Invalidate(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); if (Parent != null) Parent.PerformLayout(); Invalidate(); }
        public OrnateButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = FlatStyle.Flat; ForeColor = Color.FromArgb(241, 220, 166); BackColor = Color.FromArgb(12, 22, 29); Padding = new Padding(12, 4, 12, 4); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle r = ClientRectangle;
            if (r.Width < 1 || r.Height < 1) return;
            // Fills the background with a vertical gradient whose top colour is lighter while the
            // pointer is over the button.
            using (var brush = new LinearGradientBrush(r, hover ? Color.FromArgb(39, 65, 79) : Color.FromArgb(29, 40, 47), Color.FromArgb(8, 14, 19), 90f)) e.Graphics.FillRectangle(brush, r);
            MultimaTheme.Frame(e.Graphics, r, true);
            // The text box is inset 13 and 7 px to keep it within the margins used in
            // GetPreferredSize; a disabled button uses the system grey.
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(r, -13, -7), Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(r, -10, -8), ForeColor, BackColor);
        }
    }

    /// <summary>
    /// Keeps a framed action set compactly centered at any practical launcher width,
    /// wrapping buttons onto further rows when they do not fit.
    /// </summary>
    public sealed class CenteredToolPanel : Panel
    {
        /// <summary>
        /// Set while Arrange moves children and resizes the panel, because both can raise OnLayout
        /// again.
        /// </summary>
        private bool arranging;
        public override Size GetPreferredSize(Size proposedSize)
        {
            int width = proposedSize.Width > 0 ? proposedSize.Width : Width;
            // The height is the result of a dry run of Arrange that moves nothing.
            return new Size(width, Arrange(false, width));
        }

        /// <summary>
        /// Fills rows from left to right with a 6 px gap and centres each row. When move is true it
        /// places the children; in both cases it returns the total height.
        /// </summary>
        private int Arrange(bool move, int width)
        {
            // For a width of 300 the space available is 292.
            int availableWidth = Math.Max(40, width - 8);
            int y = 4;
            int start = 0;
            var sizes = new System.Collections.Generic.List<Size>();
            // Every child's preferred size is measured once, with the width available offered as
            // its limit.
            foreach (Control control in Controls) sizes.Add(control.GetPreferredSize(new Size(availableWidth, 0)));
            while (start < Controls.Count)
            {
                int end = start;
                int rowWidth = 0;
                int rowHeight = 0;
                while (end < Controls.Count)
                {
                    int itemWidth = Math.Min(availableWidth, sizes[end].Width);
                    // The first item in a row is always accepted, even when it is too wide, so
                    // each pass takes at least one control and the loop ends. With three 120 px
                    // buttons in 292 px, the row width goes 126, then 252, and the third (378)
                    // wraps.
                    if (end > start && rowWidth + itemWidth + 6 > availableWidth) break;
                    rowWidth += itemWidth + 6;
                    rowHeight = Math.Max(rowHeight, sizes[end].Height);
                    end++;
                }
                // rowWidth includes a trailing 6 px gap, so adding 6 back centres the row exactly:
                // (300-252+6)/2 = 27 gives margins of 27 px on both sides.
                int x = Math.Max(4, ((width - rowWidth + 6) / 2));
                for (int i = start; i < end; i++)
                {
                    int itemWidth = Math.Min(availableWidth, sizes[i].Width);
                    // Each control in a row takes the row's tallest height; widths are capped at
                    // the space available.
                    if (move) Controls[i].SetBounds(x, y, itemWidth, rowHeight);
                    x += itemWidth + 6;
                }
                y += rowHeight + 6;
                start = end;
            }
            // With no children this returns 6.
            return y + 2;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Stops re-entry from SetBounds or from setting Height within the same pass.
            if (arranging) return;
            arranging = true;
            try
            {
                int height = Arrange(true, ClientSize.Width);
                // The height is set only when it differs, to avoid another layout pass.
                if (Height != height) Height = height;
            }
            finally { arranging = false; }
        }
    }

    /// <summary>
    /// Clickable launcher brand artwork, animated when the image supports it.
    /// </summary>
    public sealed class LivingLogo : Control
    {
        private Image art;
        private MemoryStream source;
        private bool animated;

        public LivingLogo(string path)
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            TabStop = true;
            // The whole file is read into memory, so the file on disk is not kept open.
            source = new MemoryStream(File.ReadAllBytes(path));
            // the stream remains open for the whole control lifetime, as required by GDI+
            art = Image.FromStream(source);
            animated = ImageAnimator.CanAnimate(art);
            // FrameChanged is called from the animator's own thread while the image is animating.
            if (animated) ImageAnimator.Animate(art, FrameChanged);
            AccessibleName = "UO Multima website";
        }

        /// <summary>
        /// Only posts Invalidate to the UI thread, and only while a handle exists, so the frame
        /// advances on the next paint.
        /// </summary>
        private void FrameChanged(object sender, EventArgs e)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                try { BeginInvoke(new Action(Invalidate)); }
                catch (InvalidOperationException) { /* disposal race only */ }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (art == null) return;
            // Moves the image to the current animation frame before it is drawn.
            if (animated) ImageAnimator.UpdateFrames(art);
            // Fits the image with 4 px margins and keeps its aspect ratio. A 200×100 image in a
            // 108×58 control gets scale 0.5 and is drawn 100×50 at (4,4). A control 8 px wide or
            // less gives scale 0 or below, and nothing is drawn.
            float scale = Math.Min((Width - 8f) / art.Width, (Height - 8f) / art.Height);
            if (scale <= 0) return;
            Size size = new Size((int)(art.Width * scale), (int)(art.Height * scale));
            e.Graphics.DrawImage(art, new Rectangle((Width - size.Width) / 2, (Height - size.Height) / 2, size.Width, size.Height));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Space raise Click, so the logo can be used from the keyboard, since
            // TabStop is on.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && art != null)
            {
                // release image frame references before closing the stream that backs them
                if (animated) ImageAnimator.StopAnimate(art, FrameChanged);
                art.Dispose(); art = null; source.Dispose();
            }
            base.Dispose(disposing);
        }
    }
    public static class PublicStatus
    {
        /// <summary>
        /// Exact codes are matched first; after that, lowercase substring tests run in order and
        /// the first match wins. So "Ready, updated 3 files" gives M101, not M001, and "backup
        /// pending download" gives M201. A null gives M000; text with no match gives M900.
        /// </summary>
        public static string Message(string raw)
        {
            if (raw == null) return "Ready. [M000]";
            if (raw == "M901") return "Game font setup needs attention. [M901]";
            if (raw == "M902") return "Startup recovery needs attention. [M902]";
            if (raw == "M903") return "The selected operation could not finish. [M903]";
            if (raw == "M904") return "The command could not be sent. [M904]";
            if (raw == "M905") return "The game could not be started. [M905]";
            if (raw == "M906") return "The desktop shortcut could not be created. [M906]";
            if (raw == "M907") return "The game could not be closed. [M907]";
            if (raw == "M908") return "Hotkeys could not be activated. [M908]";
            if (raw == "M909") return "Window integration is unavailable. [M909]";
            if (raw == "M910") return "The game font could not be selected. [M910]";
            if (raw == "M911") return "The text colour could not be selected. [M911]";
            if (raw == "M912") return "Music could not be enabled. [M912]";
            if (raw == "M913") return "Sound could not be enabled. [M913]";
            string lower = raw.ToLowerInvariant();
            if (lower.Contains("backup") && (lower.Contains("pending") || lower.Contains("failed") || lower.Contains("deferred"))) return "Backup will retry. [M201]";
            if (lower.Contains("updated") || lower.Contains("updating") || lower.Contains("checking") || lower.Contains("download")) return "Preparing game files. [M101]";
            if (lower.StartsWith("ready")) return "Ready for Britannia. [M001]";
            if (lower.StartsWith("playing")) return "Your journey has begun. [M002]";
            if (lower.StartsWith("selected validated")) return "Realm selected. [M003]";
            if (lower.StartsWith("deleted local profile")) return "Local profile removed. [M301]";
            if (lower.Contains("saved and backed up") || lower.Contains("queue synchronized")) return "Character backup complete. [M200]";
            if (lower.Contains("hotkeys saved")) return "Hotkeys saved. [M401]";
            if (lower.Contains("font selected")) return "Game font ready. [M402]";
            if (lower.StartsWith("imported") || lower.StartsWith("restored backup") || lower.StartsWith("recovered previous")) return "Profile ready. [M302]";
            if (lower.StartsWith("client folder path copied")) return "Folder path copied. [M303]";
            if (lower.StartsWith("client menu moved")) return "Game controls ready. [M403]";
            if (lower.StartsWith("installed")) return "Installation complete. [M100]";
            if (lower.StartsWith("finish or clear")) return "Clear your chat text before using a command hotkey. [M404]";
            if (lower.StartsWith("wait for")) return "Please wait for the current operation to finish. [M005]";
            return "An operation needs attention. [M900]";
        }
        /// <summary>
        /// The type tests run in order, so any IOException subclass, such as a missing file, gives
        /// E203; any other exception type gives E900.
        /// </summary>
        public static string Error(Exception error)
        {
            if (error is System.Net.WebException) return "The connection could not be completed. Please retry. [E201]";
            if (error is UnauthorizedAccessException) return "The selected files could not be accessed. [E202]";
            if (error is IOException) return "The operation could not be completed. Close the game, check your selection, and retry. [E203]";
            return "The operation could not be completed. Please restart the launcher. [E900]";
        }
    }
}
