using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using JalneLor;
using Xunit;

public class LiveUpdateDialogTests {
    static DialogResult Answer(Func<LiveUpdateForm, Button> button) {
        using (var form = new LiveUpdateForm(null, true)) {
            DialogResult result = DialogResult.None;
            Support.Driving(() => { if (!form.Visible) return false; button(form).PerformClick(); return true; }, () => result = form.ShowDialog());
            return result;
        }
    }

    [Fact]
    public void RestartAnswersOk_LaterAndTheCloseButtonCancel() {
        Assert.Equal(DialogResult.OK, Answer(f => f.RestartButton));
        Assert.Equal(DialogResult.Cancel, Answer(f => f.LaterButton));
        Assert.Equal(DialogResult.Cancel, Answer(f => f.Controls.OfType<Button>().Single(b => b.Text == "\u00d7")));
    }

    [Fact]
    public void PreviewIsDarkUnlessLight() {
        foreach (var args in new[] { new[] { "--preview-liveupdate" }, new[] { "--preview-liveupdate", "--light" } }) {
            Color shown = Color.Empty;
            Support.Driving(() => {
                var form = Support.Open<LiveUpdateForm>();
                if (form == null) return false;
                shown = form.BackColor;
                form.LaterButton.PerformClick();
                return true;
            }, () => LauncherProgram.Main(args));
            Assert.Equal(args.Length == 1 ? Color.FromArgb(31, 31, 31) : Color.FromArgb(240, 240, 240), shown);
        }
    }
}

public class UpdatesTests : IDisposable {
    readonly string releases = Support.Temp(), updateRoot = Path.Combine(Support.Temp(), "liveupdate");
    readonly BrokerService service;
    readonly Claims installed;
    readonly string installation;

    public UpdatesTests() {
        service = new BrokerService(releases, Support.FreePort());
        installed = Support.Claims(revision: 2, serviceUrl: service.Url);
        installation = Support.Install(installed);
    }

    public void Dispose() { service.Dispose(); }

    [Fact]
    public void NewerReleaseIsDownloadedVerifiedAndMadeActive() {
        Assert.Null(Updates.Cached(updateRoot, installed, Support.PublicKey));
        Support.Publish(releases, installed, 5);
        string latest = Updates.Refresh(installation, updateRoot, installed, Support.PublicKey);
        Assert.Equal(Path.Combine(updateRoot, "releases", "5"), latest);
        Assert.Equal("launcher 5", File.ReadAllText(Path.Combine(latest, "TerminalLauncher.exe")));
        Assert.Equal(latest, Updates.Cached(updateRoot, installed, Support.PublicKey));
        Assert.Null(Updates.Cached(updateRoot, Support.Claims(installed.BrokerId, 6), Support.PublicKey));
    }

    [Fact]
    public void ForeignTamperedOrMismatchedReleasesAreRefused_OlderOrEqualGiveNull() {
        var refused = new List<Action> {
            () => Support.Publish(releases, installed, 5, brokerId: Guid.NewGuid().ToString()),
            () => Support.Publish(releases, installed, 6, otherHash: true),
            () => Support.Publish(releases, installed, 7, licenceRevision: 8),
        };
        foreach (var publish in refused) {
            publish();
            Assert.Throws<InvalidDataException>(() => Updates.Refresh(installation, updateRoot, installed, Support.PublicKey));
            Assert.False(File.Exists(Path.Combine(updateRoot, "active-release.json")));
        }
        foreach (long revision in new long[] { 1, 2 }) {
            Directory.Delete(releases, true);
            Directory.CreateDirectory(releases);
            Support.Publish(releases, installed, revision);
            Assert.Null(Updates.Refresh(installation, updateRoot, installed, Support.PublicKey));
        }
    }

    [Fact]
    public void StatusReportReachesTheService() {
        Support.Set("Installed", installation);
        Support.Call("ReportTerminal", installed, "device-7", "checking", null);
        string log = Path.Combine(releases, "terminal-status.log");
        Support.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("device-7"), 30);
        var report = Files.Json.Deserialize<Dictionary<string, object>>(File.ReadAllLines(log)[0]);
        Assert.Equal("device-7", report["device"]);
        Assert.Equal(2, report["revision"]);
        Assert.Equal("checking", report["status"]);
    }
}
