using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using JalneLor;
using Xunit;

// The launcher keeps its state in statics and shows windows: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What the tests share. The maker's issuer key is not here, so the tests sign with a throwaway key
/// and start behind Main's licence check: they set LauncherProgram's statics and call its private
/// methods, as Main does after the check.
/// </summary>
static class Support {
    public static readonly string PrivateKey, PublicKey;
    static Support() {
        using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; PrivateKey = rsa.ToXmlString(true); PublicKey = rsa.ToXmlString(false); }
    }

    public static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"))).FullName; }

    public static Claims Claims(string brokerId = null, long revision = 1, string serviceUrl = null) {
        return new Claims {
            LicenseId = Guid.NewGuid().ToString(), BrokerId = brokerId ?? Guid.NewGuid().ToString(), BrokerName = "Test Broker " + Guid.NewGuid().ToString("N").Substring(0, 8),
            AdminEmail = "admin@broker.example", IssuedUtc = "2026-12-01T00:00:00Z", LiveAccounts = 5, DemoAccounts = 5, Groups = 1,
            InstallerLogoSha256 = new string('a', 64), AppIconSha256 = new string('b', 64), RuntimeSha256 = new string('c', 64), LauncherSha256 = new string('d', 64),
            Revision = revision, ServiceUrl = serviceUrl
        };
    }

    /// <summary>An installation folder with the signed licence and the icon.</summary>
    public static string Install(Claims c, string folder = null) {
        folder = folder ?? Temp();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "broker.license.json"), Licensing.Sign(c, PrivateKey));
        using (var icon = File.Create(Path.Combine(folder, "terminal.ico"))) SystemIcons.Application.Save(icon);
        return folder;
    }

    public static void Set(string field, object value) { typeof(LauncherProgram).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value); }
    public static T Get<T>(string field) { return (T)typeof(LauncherProgram).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }

    public static object Call(string method, params object[] args) {
        try { return typeof(LauncherProgram).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>
    /// Runs show on this thread while a timer on it calls step every 100 ms until step returns true,
    /// as a user acting on the window would.
    /// </summary>
    public static void Driving(Func<bool> step, Action show) {
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
            timer.Tick += delegate { if (step()) timer.Stop(); };
            timer.Start();
            show();
        }
    }

    public static T Open<T>(Func<T, bool> which = null) where T : Form {
        return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which == null || which(f)));
    }

    public static int FreePort() {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static void Until(Func<bool> condition, int seconds = 60) {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { Assert.True(DateTime.UtcNow < deadline, "timed out"); Thread.Sleep(100); }
    }

    public static byte[] Zip(Dictionary<string, byte[]> entries) {
        using (var m = new MemoryStream()) {
            using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
                foreach (var entry in entries) using (var s = z.CreateEntry(entry.Key).Open()) s.Write(entry.Value, 0, entry.Value.Length);
            return m.ToArray();
        }
    }

    /// <summary>
    /// Publishes a release on the stand-in service: a package holding the release's own licence and
    /// launcher, and the manifest signed by the issuer.
    /// </summary>
    public static void Publish(string releases, Claims installed, long revision, string brokerId = null, long? licenceRevision = null, bool otherHash = false) {
        Claims release = Claims(installed.BrokerId, licenceRevision ?? revision, installed.ServiceUrl);
        byte[] package = Zip(new Dictionary<string, byte[]> {
            { "broker.license.json", Encoding.UTF8.GetBytes(Licensing.Sign(release, PrivateKey)) },
            { "TerminalLauncher.exe", Encoding.UTF8.GetBytes("launcher " + revision) } });
        var manifest = new ReleaseManifest { BrokerId = brokerId ?? installed.BrokerId, LicenseId = release.LicenseId, Revision = revision, PackageSha256 = Files.Hash(otherHash ? new byte[1] : package) };
        string folder = Directory.CreateDirectory(Path.Combine(releases, revision.ToString())).FullName;
        File.WriteAllText(Path.Combine(folder, "manifest.json"), Licensing.SignValue(manifest, PrivateKey));
        File.WriteAllBytes(Path.Combine(folder, "package.zip"), package);
    }
}
