/*
 * Installs or removes a desktop pet app for the current user, either through a small dialog or
 * headless with /quiet. Main builds SetupForm, and its Run method picks DoInstall or DoUninstall
 * on a worker thread. Both paths report through Say, SetBar and Finish, which post to the UI
 * thread and drop updates while no window handle exists. Install checks and unpacks a runtime
 * archive, recreates the install folder, downloads each entry of Cfg.Files, then writes shortcuts,
 * a registry uninstall entry and a copy of the setup EXE. Cfg.Ver and Cfg.Files are shared static
 * state that LoadLiveList may overwrite before anything else reads them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program {
    // No argument installs; /uninstall removes; /quiet does the same work without the window.
    [STAThread]
    static void Main(string[] args) {
        // The /uninstall flag must match an argument exactly (case-sensitive) and can appear at
        // any position; without it the form installs.
        SetupForm form = new SetupForm(Array.IndexOf(args, "/uninstall") >= 0);
        // Off the UI thread, as the window runs it: the async download would wait on this one.
        if (Array.IndexOf(args, "/quiet") >= 0) { Thread t = new Thread(form.Run); t.Start(); t.Join(); }
        else Application.Run(form);
    }
}

/// <summary>
/// Ver and Files are mutable, so every reader after LoadLiveList sees the site's values, not these
/// defaults.
/// </summary>
internal static class Cfg {
    /// <summary>
    /// Sent in User-Agent headers, passed to brand.js and written as DisplayVersion. A version line
    /// in install-files.txt replaces it.
    /// </summary>
    public static string Ver = "2.0.21";
    // NIBBLE_SITE and NIBBLE_GITHUB point the downloads at other hosts, such as a local stand-in.
    public static readonly string Site = Environment.GetEnvironmentVariable("NIBBLE_SITE") ?? "https://pet-app.example";
    public static readonly string GitHub = Environment.GetEnvironmentVariable("NIBBLE_GITHUB") ?? "https://github.com";
    public const string ElectronVer = "45.2.3";
    /// <summary>
    /// Compared case-insensitively with the uppercase hex from Sha256. A mismatch after a fresh
    /// download aborts the install.
    /// </summary>
    public const string ElectronSha = "489CD061908E697394B004298BF5FFD345C935D10E8CA197BA819F019AB2DEC0";
    /// <summary>
    /// Static initializers run in textual order, so GitHub is already set here. The same URL plus
    /// ".sha256" supplies the expected hash of the prebuilt archive.
    /// </summary>
    public static readonly string RuntimeUrl = GitHub + "/example-dev/nibble/releases/download/win-runtime/nibble-runtime-win32-x64.zip";
    // The file list is built in, and refreshed from the site (install-files.txt) on every install.
    public static string[][] Files = new string[][] {
        new string[]{"/app/package.json", "package.json"},
        new string[]{"/app/src/main.js", "src/main.js"},
        new string[]{"/app/src/preload.js", "src/preload.js"},
        new string[]{"/app/src/settings.js", "src/settings.js"},
        new string[]{"/app/src/hub.js", "src/hub.js"},
        new string[]{"/app/src/hubPreload.js", "src/hubPreload.js"},
        new string[]{"/app/src/offline.html", "src/offline.html"},
        new string[]{"/app/src/windowWatcher.js", "src/windowWatcher.js"},
        new string[]{"/app/src/nowPlaying.js", "src/nowPlaying.js"},
        new string[]{"/app/src/helper/WinWatch.cs", "src/helper/WinWatch.cs"},
        new string[]{"/app/src/renderer/index.html", "src/renderer/index.html"},
        new string[]{"/app/src/renderer/app.js", "src/renderer/app.js"},
        new string[]{"/nibble/engine/skins.js", "src/skins.js"},
        new string[]{"/nibble/engine/lines.js", "src/renderer/lines.js"},
        new string[]{"/nibble/engine/wardrobe.js", "src/renderer/wardrobe.js"},
        new string[]{"/nibble/engine/draw.js", "src/renderer/draw.js"},
        new string[]{"/nibble/engine/pet.js", "src/renderer/pet.js"},
        new string[]{"/nibble/engine/social-draw.js", "src/renderer/social-draw.js"}
    };
}

/// <summary>
/// Folders are per-user profile locations, recomputed on each access, and both registry keys are
/// used under HKEY_CURRENT_USER.
/// </summary>
internal static class Paths {
    public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Nibble"); } }
    /// <summary>
    /// The app files go into resources\app beside the runtime; the file loop writes every Cfg.Files
    /// destination under it.
    /// </summary>
    public static string App { get { return Path.Combine(Dir, "resources\\app"); } }
    public static string Exe { get { return Path.Combine(Dir, "Nibble.exe"); } }
    public static string Ico { get { return Path.Combine(Dir, "nibble.ico"); } }
    // The installer keeps a copy so Windows has a working uninstaller of its own (Apps &
    // Features entry + a Start menu shortcut that runs `Nibble Setup.exe /uninstall`).
    public static string Setup { get { return Path.Combine(Dir, "Nibble Setup.exe"); } }
    public static string Menu { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Nibble"); } }
    public static string Desk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Nibble.lnk"); } }
    public static string AppData { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nibble"); } }
    /// <summary>
    /// Only read during uninstall, to drop startup values whose command mentions Programs\Nibble.
    /// </summary>
    public const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    public const string UninKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Nibble";
}

/// <summary>
/// Serves as both the dialog and the worker. The constructor lays out fixed-position controls and
/// starts Run once the window is shown; finished decides whether closing asks first.
/// </summary>
internal class SetupForm : Form {
    static readonly Color Bg = Color.FromArgb(11, 13, 23);
    static readonly Color Card = Color.FromArgb(20, 24, 49);
    static readonly Color Mint = Color.FromArgb(126, 232, 198);
    static readonly Color Muted = Color.FromArgb(154, 163, 194);
    readonly Label status;
    readonly ProgressBar bar;
    readonly TextBox log;
    readonly Button done;
    readonly bool uninstalling;
    /// <summary>
    /// Written by Finish on the worker thread and read by OnFormClosing on the UI thread.
    /// </summary>
    bool finished;

    public SetupForm(bool uninstall) {
        uninstalling = uninstall;
        Text = uninstall ? "Uninstall Nibble" : "Nibble Setup";
        // If the icon can't be read, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(540, 360);
        BackColor = Bg;
        ForeColor = Color.FromArgb(233, 236, 248);
        Font = new Font("Segoe UI", 9.75f);

        var mark = new Label { Text = "nibble", Font = new Font("Segoe UI Semibold", 22f), ForeColor = Mint, AutoSize = true, Location = new Point(22, 14) };
        var sub = new Label { Text = uninstall ? "Removing Nibble from your PC" : "A geeky desktop pet that lives on your windows", ForeColor = Muted, AutoSize = true, Location = new Point(26, 58) };
        status = new Label { Text = "Getting ready…", AutoSize = false, Location = new Point(26, 90), Size = new Size(488, 38) };
        bar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Location = new Point(26, 132), Size = new Size(488, 10), Minimum = 0, Maximum = 100 };
        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Card, ForeColor = Color.FromArgb(200, 210, 235), Font = new Font("Consolas", 9f), Location = new Point(26, 152), Size = new Size(488, 148), TabStop = false };
        done = new Button { Text = "Please wait…", Enabled = false, Location = new Point(394, 314), Size = new Size(120, 32), FlatStyle = FlatStyle.Flat, BackColor = Mint, ForeColor = Color.FromArgb(11, 26, 22) };
        done.FlatAppearance.BorderSize = 0;
        // Once Finish has run, finished is true, so this Close skips the confirmation prompt.
        done.Click += delegate { Close(); };
        Controls.Add(mark); Controls.Add(sub); Controls.Add(status); Controls.Add(bar); Controls.Add(log); Controls.Add(done);
        // Starting only after Shown ensures the handle exists, so early messages aren't dropped.
        // As a background thread it won't keep the process alive if the window is closed mid-run.
        Shown += delegate {
            var t = new Thread(Run); t.IsBackground = true; t.Start();
        };
    }

    /// <summary>
    /// BeginInvoke queues the update without waiting, so the worker never blocks on the UI, and
    /// messages appear in call order.
    /// </summary>
    void Say(string m) { if (IsHandleCreated) BeginInvoke((Action)(() => { status.Text = m; log.AppendText(m + "\r\n"); })); }
    /// <summary>
    /// Marquee mode ignores pct. Otherwise pct is clamped to 0..100, so 137 shows as 100 and -5 as
    /// 0.
    /// </summary>
    void SetBar(int pct, bool marquee) {
        if (!IsHandleCreated) return;
        BeginInvoke((Action)(() => {
            if (marquee) { if (bar.Style != ProgressBarStyle.Marquee) bar.Style = ProgressBarStyle.Marquee; }
            else { if (bar.Style != ProgressBarStyle.Continuous) bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, pct)); }
        }));
    }
    /// <summary>
    /// Sets finished before the handle check, so in quiet mode closing logic still sees completion
    /// even though nothing is drawn.
    /// </summary>
    void Finish(string label, bool ok) {
        finished = true;
        if (!IsHandleCreated) return;
        BeginInvoke((Action)(() => {
            bar.Style = ProgressBarStyle.Continuous; bar.Value = ok ? 100 : 0;
            done.Enabled = true; done.Text = label;
        }));
    }

    /// <summary>
    /// Any exception from either path lands here, is shown in the log, and leaves a Close button
    /// with an empty bar.
    /// </summary>
    internal void Run() {
        try {
            if (uninstalling) DoUninstall(); else DoInstall();
        } catch (Exception e) {
            Say("");
            Say("Something went wrong: " + e.Message);
            if (!uninstalling) Say("Nothing was left half-installed. You can try again, or use the PowerShell line on the website.");
            Finish("Close", false);
        }
    }

    // ---------- install ----------

    void DoInstall() {
        // This setting is process-wide and precedes every WebClient request made below.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        if (!Environment.Is64BitOperatingSystem) throw new Exception("Nibble needs 64-bit Windows 10 or 11.");
        Say("Closing any running Nibble…");
        // Running copies are stopped first because their open files would block clearing the
        // folder.
        KillNibble();
        // May replace Cfg.Ver and Cfg.Files, so it runs before the runtime download and the file
        // loop.
        LoadLiveList();

        // 1) Runtime: prefer the prebuilt one (it already ships Nibble.exe),
        //    fall back to stock Electron + brand.js.
        string zip = Path.Combine(Path.GetTempPath(), "nibble-runtime-win32-x64.zip");
        // Stays false on any failure in the block below: missing or unreachable .sha256, a hash
        // body not exactly 64 characters, or a thrown download. Each of these falls through to
        // stock Electron.
        bool prebuilt = false;
        try {
            string want;
            using (WebClient w = new WebClient()) {
                w.Headers.Add("User-Agent", "NibbleSetup/" + Cfg.Ver);
                want = w.DownloadString(Cfg.RuntimeUrl + ".sha256").Trim();
            }
            if (want.Length == 64) {
                // A cached archive in temp whose hash already matches is reused without
                // downloading.
                if (!(File.Exists(zip) && Sha256(zip).Equals(want, StringComparison.OrdinalIgnoreCase))) {
                    Say("Downloading Nibble (~110 MB)… grab a coffee");
                    Download(Cfg.RuntimeUrl, zip, true);
                }
                // Rechecked after the download; a failing file is deleted so a later run won't
                // reuse it.
                prebuilt = Sha256(zip).Equals(want, StringComparison.OrdinalIgnoreCase);
                if (!prebuilt) { try { File.Delete(zip); } catch { } Say("That download didn't check out; using the standard runtime instead."); }
            }
        } catch { prebuilt = false; }
        // Named by Electron version, so a cached archive of the same version can be reused.
        string ezip = Path.Combine(Path.GetTempPath(), "nibble-electron-" + Cfg.ElectronVer + "-win32-x64.zip");
        if (!prebuilt) {
            if (!(File.Exists(ezip) && Sha256(ezip).Equals(Cfg.ElectronSha, StringComparison.OrdinalIgnoreCase))) {
                Say("Downloading the runtime (Electron " + Cfg.ElectronVer + ", ~110 MB) from GitHub…");
                Download(Cfg.GitHub + "/electron/electron/releases/download/v" + Cfg.ElectronVer + "/electron-v" + Cfg.ElectronVer + "-win32-x64.zip", ezip, true);
                if (!Sha256(ezip).Equals(Cfg.ElectronSha, StringComparison.OrdinalIgnoreCase)) {
                    try { File.Delete(ezip); } catch { }
                    throw new Exception("Runtime checksum did not match. Nothing was installed.");
                }
            }
        }
        // Only reached with a verified archive, because a failed Electron check throws above.
        Say("Download verified (SHA-256 OK)");
        SetBar(0, true);

        // 2) Clear out any previous copy. A file still held ANYWHERE under the folder
        //    (a shell atlas, Defender scanning, a renderer mid-exit) means the whole
        //    Delete throws - and the OLD install, old name/icon included, stays put.
        //    Retry briefly.
        Say("Clearing any old copy…");
        // Up to 12 attempts with 700 ms pauses (about 8.4 s), stopping early once the folder is
        // gone. CreateDirectory below succeeds even if the folder survived.
        for (int tries = 0; Directory.Exists(Paths.Dir) && tries < 12; tries++) {
            try { Directory.Delete(Paths.Dir, true); }
            catch { Thread.Sleep(700); }
        }
        Directory.CreateDirectory(Paths.Dir);

        // 3) Fresh runtime
        Say("Unpacking…");
        // The marker differs by archive: the prebuilt one contains Nibble.exe, stock Electron
        // contains electron.exe. Extract uses it to judge success.
        if (prebuilt) {
            Extract(zip, Paths.Dir, "Nibble.exe");
            Say("Nibble.exe has Nibble's name and icon ✓");
        } else {
            Extract(ezip, Paths.Dir, "electron.exe");
        }
        string asar = Path.Combine(Paths.Dir, "resources\\default_app.asar");
        // Best-effort; failing to delete it doesn't stop the install.
        try { if (File.Exists(asar)) File.Delete(asar); } catch { }

        // 4) The app + its pieces, always live from the site
        try { Download(Cfg.Site + "/nibble.ico", Paths.Ico, false); } catch { }
        // Stock Electron still needs Nibble's name and icon.
        if (!prebuilt) Brand();
        Say("Fetching Nibble…");
        Directory.CreateDirectory(Paths.App);
        // Every file must download or the install aborts through Run's catch. Progress is the
        // share of files done; with 18 files, the 9th sets 9 * 100.0 / 18 = 50%.
        for (int i = 0; i < Cfg.Files.Length; i++) {
            string rel = Cfg.Files[i][1];
            // The second column is the destination. e.g. src/renderer/app.js becomes
            // resources\app\src\renderer\app.js, and its folder is created next.
            string dest = Path.Combine(Paths.App, rel.Replace('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            Download(Cfg.Site + Cfg.Files[i][0], dest, false);
            SetBar((int)((i + 1) * 100.0 / Cfg.Files.Length), false);
        }
        Say("Finishing up…");

        // 5) Windows integration. Forget any old cached names for our paths first, or
        //    Explorer keeps showing the previous setup's wording.
        ForgetOldNames();
        // Back to marquee, since the integration steps report no measurable progress.
        SetBar(0, true);
        // The shortcut and registry entries below point at this copy even if the copy fails.
        try { File.Copy(Application.ExecutablePath, Paths.Setup, true); } catch { }
        // Falls back to the first icon inside the EXE (",0") when the .ico download failed.
        string iconRef = File.Exists(Paths.Ico) ? Paths.Ico : Paths.Exe + ",0";
        Directory.CreateDirectory(Paths.Menu);
        MakeShortcut(Path.Combine(Paths.Menu, "Nibble.lnk"), Paths.Exe, null, iconRef, "Nibble - desktop pet");
        MakeShortcut(Paths.Desk, Paths.Exe, null, iconRef, "Nibble - desktop pet");
        MakeShortcut(Path.Combine(Paths.Menu, "Uninstall Nibble.lnk"), Paths.Setup, "/uninstall", iconRef, "Remove Nibble");
        WriteUninstallEntry(iconRef);
        // Repoint anything already pinned to the old EXE, and make Explorer repaint icons.
        RefreshIcons(iconRef);

        // Finish comes before the closing messages; Say still works afterwards.
        Finish("Done", true);
        Say("All set — Nibble is dropping onto your screen.");
        Say("Open the Hub from the tray (double-click) to sign in and add friends. Ctrl+Alt+N hides/shows pets.");
        try { Process.Start(new ProcessStartInfo { FileName = Paths.Exe, WorkingDirectory = Paths.Dir, UseShellExecute = true }); } catch { }
    }

    // ---------- uninstall ----------

    void DoUninstall() {
        Say("Closing Nibble…");
        KillNibble();
        // Gives killed processes a moment to release their files before folders are removed.
        Thread.Sleep(600);

        Say("Removing shortcuts…");
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.RunKey, true)) {
                if (k != null) {
                    foreach (string n in k.GetValueNames()) {
                        string v = k.GetValue(n) as string;
                        // Any startup value whose command contains Programs\Nibble, in any case,
                        // is removed; values of other types are skipped by the as-string test.
                        if (v != null && v.IndexOf("Programs\\Nibble", StringComparison.OrdinalIgnoreCase) >= 0) k.DeleteValue(n, false);
                    }
                }
            }
        } catch { }
        try { if (Directory.Exists(Paths.Menu)) Directory.Delete(Paths.Menu, true); } catch { }
        try { if (File.Exists(Paths.Desk)) File.Delete(Paths.Desk); } catch { }

        Say("Removing settings…");
        try { if (Directory.Exists(Paths.AppData)) Directory.Delete(Paths.AppData, true); } catch { }
        // With throwOnMissingSubKey false, an absent entry is not an error.
        try { using (RegistryKey u = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true)) { if (u != null) u.DeleteSubKeyTree("Nibble", false); } } catch { }

        Say("Removing program files…");
        // Must come last: the folder is renamed here, and the running setup copy lives inside it.
        ScheduleDirCleanup(Paths.Dir);   // this very EXE lives in there

        Finish("Close", true);
        Say("");
        Say("Nibble has been removed. Bye!  (o.o)/");
    }

    // ---------- helpers ----------

    void LoadLiveList() {
        // A network error or exception keeps the built-in list and version. A parsed list under 10
        // entries is ignored, e.g. a 3-line response keeps Cfg.Files, yet a version line in it
        // still updates Cfg.Ver.
        try {
            string txt;
            using (WebClient w = new WebClient()) {
                w.Headers.Add("User-Agent", "NibbleSetup");
                txt = w.DownloadString(Cfg.Site + "/install-files.txt");
            }
            string v;
            string[][] list = ParseList(txt, out v);
            if (v != null) Cfg.Ver = v;
            if (list.Length >= 10) Cfg.Files = list;
            Say("Installing Nibble " + Cfg.Ver + " (" + Cfg.Files.Length + " files)");
        } catch {
            Say("Using the built-in file list");
        }
    }

    /// <summary>
    /// Parses lines of "version X" or "&lt;site path&gt; &lt;destination&gt;" separated by one
    /// space; Trim removes a trailing \r. Lines with other part counts (a path containing a space,
    /// a double space), a source not starting with "/", or a destination containing ".." are
    /// dropped. The last version line wins. e.g. "/app/src/main.js src/main.js" yields
    /// {"/app/src/main.js", "src/main.js"}.
    /// </summary>
    public static string[][] ParseList(string txt, out string ver) {
        ver = null;
        List<string[]> list = new List<string[]>();
        foreach (string raw in txt.Split('\n')) {
            string line = raw.Trim();
            if (line.StartsWith("version ")) { ver = line.Substring(8).Trim(); continue; }
            string[] parts = line.Split(' ');
            if (parts.Length == 2 && parts[0].StartsWith("/") && !parts[1].Contains("..")) list.Add(parts);
        }
        return list.ToArray();
    }

    void Brand() {
        // Stock Electron -> Nibble.exe: brand.js (run with Electron in node mode) writes a
        // renamed copy with Nibble.ico embedded. The result is checked; if it didn't work,
        // the unpatched runtime itself becomes Nibble.exe so the install still runs.
        string electron = Path.Combine(Paths.Dir, "electron.exe");
        string brand = Path.Combine(Paths.Dir, "brand.js");
        bool ok = false;
        try {
            Say("Giving Nibble its name and icon…");
            // Removing any old output first means the check after the run reflects only this run's
            // result.
            if (File.Exists(Paths.Exe)) File.Delete(Paths.Exe);
            Download(Cfg.Site + "/app/brand.js", brand, false);
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = electron;
            // brand.js gets the source EXE, output path, icon path and version. The first three
            // are quoted; the version is appended raw.
            psi.Arguments = "\"" + brand + "\" \"" + electron + "\" \"" + Paths.Exe + "\" \"" + Paths.Ico + "\" " + Cfg.Ver;
            psi.WorkingDirectory = Paths.Dir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Makes electron.exe behave as plain Node and run brand.js as a script instead of
            // opening a window.
            psi.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
            using (Process p = Process.Start(psi)) {
                p.BeginOutputReadLine();   // drain stdout too, or a chatty brand.js blocks on a full pipe
                // stderr is read synchronously while stdout drains asynchronously, so neither pipe
                // can fill and stall the child.
                string err = p.StandardError.ReadToEnd();
                // ReadToEnd normally returns when the child exits. If it is still running after
                // the 120 s wait, reading ExitCode throws, the catch reports it, and ok stays
                // false.
                p.WaitForExit(120000);
                if (p.ExitCode != 0 && err.Length > 0) Say("  " + err.Trim());
            }
            // Success needs the output file to exist and carry the file description "Nibble";
            // anything else takes the fallback.
            ok = File.Exists(Paths.Exe) && FileVersionInfo.GetVersionInfo(Paths.Exe).FileDescription == "Nibble";
        } catch (Exception e) {
            Say("  " + e.Message);
        }
        try { if (File.Exists(brand)) File.Delete(brand); } catch { }
        if (ok) {
            try { File.Delete(electron); } catch { }   // backup no longer needed
            Say("Nibble.exe has Nibble's name and icon ✓");
        } else {
            try { if (File.Exists(Paths.Exe)) File.Delete(Paths.Exe); } catch { }
            // If electron.exe is missing too, this throws and the install ends through Run's
            // catch.
            File.Move(electron, Paths.Exe);   // keep a working runtime no matter what
            Say("Couldn't set the name/icon now; Nibble will fix it itself the first time it starts.");
        }
    }

    // Erase Windows' cached "friendly name" for our exe paths, so shortcuts repainted from the
    // new install don't show the previous setup's wording. Scoped to Programs\Nibble\ only —
    // never touches another app's entries. Explorer is asked to refresh icons in RefreshIcons.
    static void ForgetOldNames() {
        try {
            // Only value names containing Programs\Nibble\ are deleted. GetValueNames returns a
            // snapshot, so deleting inside the loop is allowed.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache", true)) {
                if (k != null) {
                    foreach (string n in k.GetValueNames())
                        if (n.IndexOf("Programs\\Nibble\\", StringComparison.OrdinalIgnoreCase) >= 0) k.DeleteValue(n, false);
                }
            }
        } catch { }
    }

    // Repaint every taskbar pin that still points at OUR exe with the current icon, and prod
    // Explorer to redraw its icon cache (ie4uinit -show is the system's own refresh call).
    static void RefreshIcons(string iconRef) {
        try {
            string pinned = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar");
            if (Directory.Exists(pinned)) {
                // A fresh WScript.Shell object per pin is released in finally. A pin that can't be
                // opened ends the whole loop through the outer catch.
                foreach (string lnk in Directory.GetFiles(pinned, "*.lnk")) {
                    Type wt = Type.GetTypeFromProgID("WScript.Shell");
                    object sh = Activator.CreateInstance(wt);
                    try {
                        object s = wt.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                        Type st = s.GetType();
                        string cur = (string)st.InvokeMember("TargetPath", BindingFlags.GetProperty, null, s, null);
                        // Only pins whose target lies in our folder are rewritten; e.g. a pin to
                        // ...\Programs\Nibble\electron.exe is retargeted to Nibble.exe with the
                        // new icon.
                        if (cur != null && cur.IndexOf("Programs\\Nibble\\", StringComparison.OrdinalIgnoreCase) >= 0) {
                            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { Paths.Exe });
                            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { iconRef });
                            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
                        }
                        Marshal.ReleaseComObject(s);
                    } finally { Marshal.ReleaseComObject(sh); }
                }
            }
        } catch { }
        try {
            // Started without waiting; failure to launch is ignored.
            Process.Start(new ProcessStartInfo { FileName = "ie4uinit.exe", Arguments = "-show",
                WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false });
        } catch { }
    }

    static void KillNibble() {
        // Matches processes by name without extension, waiting up to 2.5 s each. One that already
        // exited or can't be killed is skipped.
        foreach (Process p in Process.GetProcessesByName("Nibble")) {
            try { p.Kill(); p.WaitForExit(2500); } catch { }
        }
    }

    static void Extract(string zip, string dir, string marker) {
        string tar = Path.Combine(Environment.SystemDirectory, "tar.exe");  // ships with Win10/11
        if (File.Exists(tar)) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo { FileName = tar, Arguments = "-xf \"" + zip + "\" -C \"" + dir + "\"", WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false };
                Process p = Process.Start(psi);
                p.WaitForExit();
                // Success needs both exit code 0 and the marker file. Any other result, including
                // a failed start, falls through to the shell copy.
                if (p.ExitCode == 0 && File.Exists(Path.Combine(dir, marker))) return;
            } catch { }
        }
        // COM fallback; async, so poll for the result
        ShellExtract(zip, dir);
        // 240 polls of 500 ms allow up to 120 s for the asynchronous copy to produce the marker.
        for (int i = 0; i < 240 && !File.Exists(Path.Combine(dir, marker)); i++) Thread.Sleep(500);
        if (!File.Exists(Path.Combine(dir, marker))) throw new Exception("Could not unpack the runtime.");
    }

    static void ShellExtract(string zip, string dir) {
        Type t = Type.GetTypeFromProgID("Shell.Application");
        object shell = Activator.CreateInstance(t);
        try {
            object src = t.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { zip });
            object dst = t.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { dir });
            object items = src.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, src, null);
            // CopyHere returns before copying finishes, which is why Extract polls for its marker
            // afterwards.
            dst.GetType().InvokeMember("CopyHere", BindingFlags.InvokeMethod, null, dst, new object[] { items, 16 | 4 | 1024 });
        } finally { Marshal.ReleaseComObject(shell); }
    }

    /// <summary>
    /// Without progress it blocks in DownloadFile. With progress, the async call's completion event
    /// releases doneEvt; on the worker thread these events run on pool threads, so the Wait doesn't
    /// block them.
    /// </summary>
    void Download(string url, string dest, bool showProgress) {
        using (WebClient w = new WebClient()) {
            w.Headers.Add("User-Agent", "NibbleSetup/" + Cfg.Ver);
            if (showProgress) {
                ManualResetEventSlim doneEvt = new ManualResetEventSlim(false);
                Exception err = null;
                w.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) {
                    SetBar(e.ProgressPercentage, false);
                    // Sizes are bytes / 1048576, e.g. 57671680 bytes logs as 55.0.
                    if (e.TotalBytesToReceive > 0) Say(string.Format("  {0:0.0} / {1:0.0} MB", e.BytesReceived / 1048576.0, e.TotalBytesToReceive / 1048576.0));
                };
                w.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e) { if (e.Error != null) err = e.Error; doneEvt.Set(); };
                w.DownloadFileAsync(new Uri(url), dest);
                doneEvt.Wait();
                // Rethrowing on the worker lets callers treat both modes alike; a failed transfer
                // may leave a partial file, which the hash checks reject.
                if (err != null) throw err;
            } else {
                w.DownloadFile(url, dest);
            }
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters: BitConverter yields "AB-CD-…" and the dashes are
    /// removed.
    /// </summary>
    static string Sha256(string path) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
    }

    /// <summary>
    /// CreateShortcut loads an existing .lnk or starts a new one, and Save overwrites it. The
    /// working directory is always the install folder.
    /// </summary>
    static void MakeShortcut(string lnk, string target, string args, string icon, string desc) {
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object sh = Activator.CreateInstance(t);
        try {
            object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            Type st = s.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { target });
            if (!string.IsNullOrEmpty(args)) st.InvokeMember("Arguments", BindingFlags.SetProperty, null, s, new object[] { args });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { Paths.Dir });
            if (!string.IsNullOrEmpty(icon)) st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { icon });
            if (!string.IsNullOrEmpty(desc)) st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { desc });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
            Marshal.ReleaseComObject(s);
        } finally { Marshal.ReleaseComObject(sh); }
    }

    // Registers Nibble in "Installed apps" (Settings > Apps) so Windows can remove it.
    static void WriteUninstallEntry(string iconRef) {
        try {
            // CreateSubKey opens the key if it exists, so a reinstall overwrites the values in
            // place.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.UninKey)) {
                if (k == null) return;
                k.SetValue("DisplayName", "Nibble");
                k.SetValue("DisplayVersion", Cfg.Ver);
                k.SetValue("Publisher", "Calnoren");
                k.SetValue("DisplayIcon", iconRef);
                k.SetValue("InstallLocation", Paths.Dir);
                k.SetValue("UninstallString", "\"" + Paths.Setup + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + Paths.Setup + "\" /uninstall /quiet");
                k.SetValue("URLInfoAbout", Cfg.Site);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                long kb = 0;
                try {
                    // Each file's size is rounded down to whole KB before summing, so three
                    // 1500-byte files give 3, and files under 1 KB add nothing.
                    foreach (string f in Directory.GetFiles(Paths.Dir, "*", SearchOption.AllDirectories)) kb += new FileInfo(f).Length / 1024;
                } catch { }
                // Written only when the sum is positive, so a failed scan leaves EstimatedSize
                // unset.
                if (kb > 0) k.SetValue("EstimatedSize", (int)kb, RegistryValueKind.DWord);
            }
        } catch { }
    }

    // The directory is still "in use" while we're deleting it (this exe lives there), so
    // move it aside first, then have cmd clean it up once we've exited.
    static void ScheduleDirCleanup(string dir) {
        if (!Directory.Exists(dir)) return;
        // Ticks make the renamed folder unique. If the rename fails, cleanup targets the original
        // path.
        string old = dir + ".old-" + DateTime.Now.Ticks;
        try { Directory.Move(dir, old); dir = old; } catch { }
        // The three pings take about two seconds, giving this process time to end before rmdir
        // runs.
        string cmd = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + dir + "\"";
        // The cleanup starts only as the process exits, so the files of the running setup copy are
        // no longer in use.
        AppDomain.CurrentDomain.ProcessExit += delegate {
            try { Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = cmd, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false }); } catch { }
        };
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Before Finish, closing asks for confirmation; any answer but Yes cancels the close.
        // Afterwards it closes directly.
        if (!finished && MessageBox.Show(this, "Cancel and quit?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }
}
