/*
 * Checks the main window from outside: its seven pages and their navigation buttons, the theme and
 * view toggles, footer updates posted from a worker thread, and a restart after closing. Each test
 * builds one window and disposes it at the end of its using block. The theme test clicks its
 * toggle twice, so Th.Dark ends as it began.
 */
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests {
    [Fact]
    public void BuildsSevenPagesAndShowPageSwitchesThem() {
        using (var f = Ui.Open()) {
            // Pages and navButtons must each hold seven entries, button i is expected to open page
            // i, and the window starts on page 0.
            var pages = (Panel[])Ui.Call(f, "Pages");
            Assert.Equal(7, pages.Length);
            Assert.All(pages, p => Assert.NotNull(p));
            Assert.Equal(7, Ui.Get<System.Collections.Generic.List<Button>>(f, "navButtons").Count);
            Assert.True(pages[0].Visible);
            // After each click the page field must equal the clicked index, and exactly one panel,
            // pages[i], may be visible, so the previous page has to be hidden again.
            for (int i = 0; i < 7; i++) {
                Ui.Get<System.Collections.Generic.List<Button>>(f, "navButtons")[i].PerformClick();
                Ui.Pump(20);
                Assert.Equal(i, Ui.Get<int>(f, "page"));
                Assert.Equal(new[] { i }, Enumerable.Range(0, 7).Where(k => pages[k].Visible));
            }
        }
    }

    [Fact]
    public void ThemeAndViewButtonsChangeWhatTheyShould() {
        using (var f = Ui.Open()) {
            // The flag and the window colour are saved first, so the click can be checked both to
            // flip the flag and to repaint the form in Th.Bg.
            bool dark = Th.Dark; Color bg = f.BackColor;
            Ui.Get<Button>(f, "bTheme").PerformClick();
            Assert.NotEqual(dark, Th.Dark);
            Assert.NotEqual(bg, f.BackColor);
            Assert.Equal(Th.Bg, f.BackColor);
            Ui.Get<Button>(f, "bTheme").PerformClick();
            Assert.Equal(dark, Th.Dark);

            bool simple = Ui.Get<bool>(f, "simpleView");
            string text = Ui.Get<Button>(f, "bView").Text;
            Ui.Get<Button>(f, "bView").PerformClick();
            Assert.NotEqual(simple, Ui.Get<bool>(f, "simpleView"));
            Assert.NotEqual(text, Ui.Get<Button>(f, "bView").Text);
        }
    }

    [Fact]
    public void StatusAndProgressFromAWorkerThreadReachTheFooter() {
        using (var f = Ui.Open()) {
            // Both calls come from a thread-pool task, so the footer is checked only once its
            // label and bar have changed; then the colour and progWhat must match what the worker
            // sent.
            Task.Run(() => { Ui.Call(f, "Status", "from a worker", (Color?)Th.Good); Ui.Call(f, "Progress", "copying", 42.0); });
            var status = Ui.Get<Label>(f, "lStatus"); var bar = Ui.Get<Control>(f, "footBar");
            Assert.True(Ui.Until(() => status.Text == "from a worker" && bar.Visible));
            Assert.Equal(Th.Good, status.ForeColor);
            Assert.Equal("copying", Ui.Get<string>(f, "progWhat"));
        }
    }

    [Fact]
    public void StartsAgainAfterClosingSavedItsSettings() {
        // The first window is closed, then disposed, before the second is built, and the new one
        // is expected to open with pgSetup shown.
        var f = Ui.Open(); f.Close(); f.Dispose();
        using (var g = new MainForm()) { g.Show(); Ui.Pump(100); Assert.True(Ui.Get<Panel>(g, "pgSetup").Visible); }
    }
}
