using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SetupTests {

    // Shows the form as Main does and closes it once the run has finished; returns its log.
    static string RunWindow(SetupForm form) {
        TextBox log = form.Controls.OfType<TextBox>().Single();
        Button done = form.Controls.OfType<Button>().Single();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate { if (done.Enabled) { timer.Stop(); form.Close(); } };
        form.Shown += delegate { timer.Start(); };
        Application.Run(form);
        return log.Text;
    }

    [Fact]
    public void ParseListKeepsVersionAndGoodEntriesOnly() {
        string ver;
        string[][] list = SetupForm.ParseList("version 3.1.4\r\n/app/a.js src/a.js\n\njunk\n/app/b.js b.js extra\napp/c.js c.js\n/app/d.js ../d.js\n", out ver);
        Assert.Equal("3.1.4", ver);
        Assert.Single(list);
        Assert.Equal(new[] { "/app/a.js", "src/a.js" }, list[0]);
    }

    [Fact]
    public void ClosingBeforeTheEndAsksAndNoKeepsTheWindow() {
        var form = new SetupForm(true);
        string asked = null;
        bool keptOpen = false;
        var answer = new System.Windows.Forms.Timer { Interval = 50 };
        answer.Tick += delegate {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            if (box == null) return;
            answer.Stop();
            asked = (string)box.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Controls.OfType<Button>().Single(b => b.Text == "No").PerformClick();
        };
        form.Shown += delegate { answer.Start(); form.Close(); keptOpen = form.Visible; };
        string log = RunWindow(form);
        Assert.Equal("Cancel and quit?", asked);
        Assert.True(keptOpen);
        Assert.Contains("Nibble has been removed.", log);
    }
}
