/*
 * Tests two launcher paths reached through reflection: uninstall and the market-data provider
 * dialog. The uninstall test builds an installation with a marker file, a desktop shortcut and a
 * per-user uninstall registry key. It checks that a marker naming another broker is refused and
 * leaves everything in place, while a matching marker removes the shortcut and key and starts a
 * new helper script that leaves the folder alone for now. The feed tests drive the dialog from a
 * timer: bad input must show an error and write nothing, and good input is saved trimmed and
 * DPAPI-encrypted, then shown again when the dialog reopens.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using JalneLor;
using Microsoft.Win32;
using Xunit;

public class UninstallTests {
    /// <summary>
    /// Matches text against every /proc entry's command line; entries that cannot be read, such as
    /// exited processes or non-process folders, count as no match.
    /// </summary>
    static bool Running(string text) {
        return Directory.GetDirectories("/proc").Any(p => { try { return File.ReadAllText(Path.Combine(p, "cmdline")).Contains(text); } catch (Exception) { return false; } });
    }

    [Fact]
    public void AnotherBrokersMarkerIsRefused_AGoodOneRemovesShortcutAndKeyAndStartsTheHelper() {
        Claims c = Support.Claims();
        string root = Support.Install(c), marker = Path.Combine(root, "suite-marker.json");
        Support.Set("Installed", root);
        string desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).FullName;
        string shortcut = Path.Combine(desktop, c.BrokerName + " MT5 Terminal.lnk"), key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrokerTerminal-" + c.BrokerId;
        File.WriteAllText(shortcut, "");
        using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("InstallLocation", root);
        // Lists the helper scripts that already exist, so that the Except below can single out the
        // one this uninstall writes.
        string[] helpers = Directory.GetFiles(Path.GetTempPath(), "BrokerUninstall-*.ps1");

        // A random GUID never equals the broker id, so Uninstall must throw before touching the
        // shortcut or the key.
        File.WriteAllText(marker, Guid.NewGuid().ToString());
        Assert.Throws<InvalidDataException>(() => Support.Call("Uninstall", c, true));
        Assert.True(File.Exists(shortcut));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(key));

        File.WriteAllText(marker, c.BrokerId);
        Support.Call("Uninstall", c, true);
        Assert.False(File.Exists(shortcut));
        Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        string helper = Directory.GetFiles(Path.GetTempPath(), "BrokerUninstall-*.ps1").Except(helpers).Single();
        Assert.Contains("$target='" + root + "'", File.ReadAllText(helper));
        // The helper waits for this process to exit before it removes the folder.
        Support.Until(() => Running(helper), 30);
        // The folder is still there because the helper is waiting for this test process to exit.
        Assert.True(Directory.Exists(root));
    }
}

public class ConfigureFeedTests {
    /// <summary>
    /// Opens the dialog as --configure-feed does, reads what it shows, then enters values and saves,
    /// or closes it. Returns what was shown; error tells whether an error was shown.
    /// </summary>
    static string[] Dialog(string[] enter, out bool error) {
        string[] shown = null;
        bool saved = false, failed = false;
        Support.Driving(() => {
            // A visible form titled "JalneLor" is taken as the error message; closing it lets the
            // pending Save click return.
            Form message = Support.Open<Form>(f => f.Text == "JalneLor"), form = Support.Open<Form>(f => f.Text == "Market data provider");
            if (message != null) { failed = true; message.Close(); return false; }
            if (form == null) return false;
            var boxes = form.Controls.OfType<TextBox>().ToArray();
            // Captures the boxes once, before anything is typed: the defaults or the saved values.
            if (shown == null) shown = boxes.Select(b => b.Text).ToArray();
            if (enter == null || saved) { form.Close(); return true; }
            // enter needs one value per text box, in the order of the form's controls.
            for (int i = 0; i < boxes.Length; i++) boxes[i].Text = enter[i];
            var save = form.Controls.OfType<Button>().Single(b => b.Text == "Save");
            // The click is posted rather than run inside the tick, so timer ticks keep coming
            // while a modal error box is open. saved becomes true only after the click returns.
            form.BeginInvoke(new Action(() => { save.PerformClick(); saved = true; }));
            return false;
        }, () => Support.Call("ConfigureFeed"));
        error = failed;
        return shown;
    }

    [Fact]
    public void SaveEncryptsTheSettingsForThisUser_BadInputShowsTheErrorAndSavesNothing() {
        string dataRoot = Support.Temp(), path = Path.Combine(dataRoot, "feed-settings.dpapi");
        Support.Set("DataRoot", dataRoot);
        bool error;
        // The first set has port 0 and the second an empty password.
        foreach (var bad in new[] { new[] { "1001", "secret", "feed.example", "0", "grpc.example:443" }, new[] { "1001", "", "feed.example", "443", "grpc.example:443" } }) {
            Dialog(bad, out error);
            Assert.True(error);
            Assert.False(File.Exists(path));
        }
        string[] defaults = Dialog(new[] { "1001", "secret", "  feed.example ", "8443", " grpc.example:443 " }, out error);
        Assert.False(error);
        Assert.Equal(new[] { "", "", "203.0.113.10", "443", "mt5grpc3.mtapi.io:443" }, defaults);
        // Decrypts with the current-user scope and no entropy.
        var saved = Files.Json.Deserialize<FeedSettings>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)));
        Assert.Equal(new[] { "1001", "secret", "feed.example", "8443", "grpc.example:443" }, new[] { saved.Login, saved.Password, saved.Host, saved.Port, saved.Target });
        // Opening with null closes without saving and returns what was loaded.
        Assert.Equal(new[] { "1001", "secret", "feed.example", "8443", "grpc.example:443" }, Dialog(null, out error));
    }
}
