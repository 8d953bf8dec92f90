/*
 * Tests the setup program's window against a local test site started by a Python script in a
 * scratch HOME. The class fixture starts that site once, points the installer at it through
 * environment variables, puts stubs first on PATH and makes the current folder a work folder
 * holding a copy of tar.exe. The tests share that site folder and the install paths, and each runs
 * a real form through Application.Run. Site files changed by a test are restored afterwards so the
 * tests after it see the original content.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts the stand-in site (a copy under the scratch HOME) and points Nibble Setup at it,
// with stubs/ on PATH and a working folder that holds the stand-in tar.exe.
public sealed class StandIns : IDisposable {
    public readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    static readonly string Home = Environment.GetEnvironmentVariable("HOME");
    public readonly string Site = Path.Combine(Home, "site");
    readonly Process server;

    public StandIns() {
        // Refuses to run unless HOME lies under the temp folder, because the tests write install
        // folders, shortcuts and registry keys under it.
        if (!Home.StartsWith(Path.GetTempPath())) throw new Exception("Run the tests with HOME in a scratch folder (see README).");
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "site.py") + "\" \"" + Site + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the script prints its first line, which is taken as the base URL for both
        // site variables.
        string url = server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("NIBBLE_SITE", url);
        Environment.SetEnvironmentVariable("NIBBLE_GITHUB", url);
        // Uses the ':' separator, so this expects a Unix-style PATH; stubs goes first so its
        // programs are found before the system ones.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        string work = Path.Combine(Home, "work");
        Directory.CreateDirectory(work);
        // Overwrites any copy left by an earlier run; the current folder is then switched to this
        // work folder.
        File.Copy(Path.Combine(Stubs, "tar.exe"), Path.Combine(work, "tar.exe"), true);
        Directory.SetCurrentDirectory(work);
    }

    /// <summary>
    /// Stops the site process when the fixture is disposed after the last test of the class.
    /// </summary>
    public void Dispose() { server.Kill(); }
}

/// <summary>
/// xUnit builds one StandIns for all tests in this class, so they all share a single site process
/// and site folder.
/// </summary>
public class SetupTests : IClassFixture<StandIns> {
    readonly StandIns stand;
    public SetupTests(StandIns s) { stand = s; }

    string SiteFile(string rel) { return Path.Combine(stand.Site, rel); }
    const string RuntimeSha = "example-dev/nibble/releases/download/win-runtime/nibble-runtime-win32-x64.zip.sha256";

    // Shows the form as Main does and closes it once the run has finished; returns its log.
    static string RunWindow(SetupForm form) {
        // Single throws unless the form has exactly one TextBox and one Button, which are the log
        // and the finish button.
        TextBox log = form.Controls.OfType<TextBox>().Single();
        Button done = form.Controls.OfType<Button>().Single();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // The finish button being enabled marks the end of the run; it is checked every 100 ms on
        // the UI thread.
        timer.Tick += delegate { if (done.Enabled) { timer.Stop(); form.Close(); } };
        form.Shown += delegate { timer.Start(); };
        Application.Run(form);
        return log.Text;
    }

    // Runs with one site file changed, then puts it back.
    string RunInstallWith(string rel, string content) {
        // The finally block writes the saved text back even if the run throws, so later tests get
        // the unchanged site file.
        string keep = File.ReadAllText(SiteFile(rel));
        File.WriteAllText(SiteFile(rel), content);
        try { return RunWindow(new SetupForm(false)); }
        finally { File.WriteAllText(SiteFile(rel), keep); }
    }

    [Fact]
    public void ParseListKeepsVersionAndGoodEntriesOnly() {
        string ver;
        // Traced: the version line gives "3.1.4" without its CR. The blank and "junk" lines, the
        // three-field line, "app/c.js" without a leading slash and the "../d.js" target are all
        // dropped, leaving one entry.
        string[][] list = SetupForm.ParseList("version 3.1.4\r\n/app/a.js src/a.js\n\njunk\n/app/b.js b.js extra\napp/c.js c.js\n/app/d.js ../d.js\n", out ver);
        Assert.Equal("3.1.4", ver);
        Assert.Single(list);
        Assert.Equal(new[] { "/app/a.js", "src/a.js" }, list[0]);
    }

    [Fact]
    public void InstallFetchesRuntimeAndAppFilesFromTheSite() {
        string log = RunWindow(new SetupForm(false));
        Assert.Contains("Installing Nibble 2.0.22 (18 files)", log);
        Assert.Contains("Download verified (SHA-256 OK)", log);
        Assert.True(File.Exists(Paths.Exe));
        Assert.False(File.Exists(Path.Combine(Paths.Dir, "resources/default_app.asar")));
        // Skip(1) passes over the version line. Substring(1) drops the leading slash to find the
        // site copy, which must match the installed file under Paths.App.
        foreach (string line in File.ReadAllLines(SiteFile("install-files.txt")).Skip(1)) {
            string[] parts = line.Split(' ');
            Assert.Equal(File.ReadAllText(SiteFile(parts[0].Substring(1))), File.ReadAllText(Path.Combine(Paths.App, parts[1])));
        }
    }

    [Fact]
    public void BadRuntimeChecksumFallsBackToElectronAndRefusesIt() {
        Directory.CreateDirectory(Paths.Dir);
        // Marker file that must survive when the install is refused.
        File.WriteAllText(Path.Combine(Paths.Dir, "earlier.txt"), "earlier install");
        string log = RunInstallWith(RuntimeSha, new string('0', 64));
        Assert.Contains("That download didn't check out; using the standard runtime instead.", log);
        Assert.Contains("Something went wrong: Runtime checksum did not match. Nothing was installed.", log);
        Assert.Equal("earlier install", File.ReadAllText(Path.Combine(Paths.Dir, "earlier.txt")));
    }

    [Fact]
    public void ShortSiteListFallsBackToTheBuiltInList() {
        // The version comes from this short list, but the file count of 18 shows the built-in list
        // was used.
        string log = RunInstallWith("install-files.txt", "version 2.0.23\n/app/package.json package.json\n");
        Assert.Contains("Installing Nibble 2.0.23 (18 files)", log);
        Assert.True(File.Exists(Path.Combine(Paths.App, "src/renderer/social-draw.js")));
    }

    [Fact]
    public void ClosingBeforeTheEndAsksAndNoKeepsTheWindow() {
        var form = new SetupForm(true);
        string asked = null;
        bool keptOpen = false;
        var answer = new System.Windows.Forms.Timer { Interval = 50 };
        answer.Tick += delegate {
            // Any open form other than the setup window is taken to be the confirmation box.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            if (box == null) return;
            answer.Stop();
            // Reads the box's prompt through a non-public property, since it has no public text
            // property.
            asked = (string)box.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Controls.OfType<Button>().Single(b => b.Text == "No").PerformClick();
        };
        // Close runs while the confirmation box is modal; the timer answers No inside that loop,
        // so the window is still visible when Close returns.
        form.Shown += delegate { answer.Start(); form.Close(); keptOpen = form.Visible; };
        string log = RunWindow(form);
        Assert.Equal("Cancel and quit?", asked);
        Assert.True(keptOpen);
        Assert.Contains("Nibble has been removed.", log);
    }

    [Fact]
    public void QuietUninstallRemovesOnlyNibble() {
        Directory.CreateDirectory(Paths.App);
        File.WriteAllText(Paths.Exe, "runtime");
        Directory.CreateDirectory(Paths.Menu);
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.Desk));
        File.WriteAllText(Paths.Desk, "shortcut");
        Directory.CreateDirectory(Paths.AppData);
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Paths.UninKey)) k.SetValue("DisplayName", "Nibble");
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Paths.RunKey)) {
            // The Run key holds this value and an unrelated one; only the latter must remain
            // afterwards.
            k.SetValue("Nibble", "\"C:\\Users\\me\\AppData\\Local\\Programs\\Nibble\\Nibble.exe\"");
            k.SetValue("Other", "C:\\Other\\other.exe");
        }

        // In its own process, as the registry entry runs it: the folder goes once it has exited.
        Process.Start(new ProcessStartInfo("mono", "\"" + typeof(SetupForm).Assembly.Location + "\" /uninstall /quiet") { UseShellExecute = false }).WaitForExit();

        // Backslashes are replaced so the parent folder resolves on Unix; the "Nibble*" pattern
        // also catches renamed leftovers.
        string programs = Path.GetDirectoryName(Paths.Dir.Replace('\\', '/'));
        // Polls for up to 100 × 100 ms = 10 s, because the folder is removed only after the
        // uninstall process has exited.
        for (int i = 0; i < 100 && Directory.GetDirectories(programs, "Nibble*").Length > 0; i++) Thread.Sleep(100);
        Assert.Empty(Directory.GetDirectories(programs, "Nibble*"));
        Assert.False(Directory.Exists(Paths.Menu));
        Assert.False(File.Exists(Paths.Desk));
        Assert.False(Directory.Exists(Paths.AppData));
        Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Paths.UninKey));
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Paths.RunKey)) Assert.Equal(new[] { "Other" }, k.GetValueNames());
    }
}
