using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JalneLor;
using Xunit;

public class LicensingTests {
    [Fact]
    public void SignedLicenceVerifies_ChangedPayloadOrOtherKeyIsRefused() {
        Claims c = Support.Claims();
        string license = Licensing.Sign(c, Support.PrivateKey);
        Assert.Equal(c.BrokerId, Licensing.Verify(license, Support.PublicKey).BrokerId);

        var envelope = Files.Json.Deserialize<LicenseEnvelope>(license);
        envelope.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Payload)).Replace("\"LiveAccounts\":5", "\"LiveAccounts\":500")));
        Assert.Throws<InvalidDataException>(() => Licensing.Verify(Files.Json.Serialize(envelope), Support.PublicKey));

        using (var other = new System.Security.Cryptography.RSACryptoServiceProvider(2048)) {
            other.PersistKeyInCsp = false;
            Assert.Throws<InvalidDataException>(() => Licensing.Verify(license, other.ToXmlString(false)));
        }
    }

    [Fact]
    public void ValidateRefusesEachBrokenRule() {
        var broken = new List<Action<Claims>> {
            c => c.Version = 2, c => c.LicenseId = "licence", c => c.BrokerId = null, c => c.IssuedUtc = "yesterday",
            c => c.BrokerName = "CON", c => c.AdminEmail = "admin@localhost", c => c.Revision = -1, c => c.ServiceUrl = "https://broker.example/api",
            c => c.LiveAccounts = -1, c => c.Groups = 0, c => c.DemoAccounts = 10000001, c => c.RuntimeSha256 = new string('C', 64), c => c.LauncherSha256 = null,
        };
        Licensing.Validate(Support.Claims(serviceUrl: "https://broker.example/"));
        foreach (var breakIt in broken) {
            Claims c = Support.Claims();
            breakIt(c);
            Assert.ThrowsAny<Exception>(() => Licensing.Validate(c));
        }
    }

    [Fact]
    public void ServiceUrlIsABareHttpsOriginOrLoopbackHttp() {
        foreach (string good in new[] { "https://broker.example/", "https://broker.example:8443", "http://127.0.0.1:8787/", "http://localhost/" })
            Licensing.ValidateServiceUrl(good);
        foreach (string bad in new[] { "http://broker.example/", "https://user:pass@broker.example/", "https://broker.example/v1", "https://broker.example/?a=1", "https://broker.example/#top", "ftp://127.0.0.1/", "broker.example" })
            Assert.Throws<ArgumentException>(() => Licensing.ValidateServiceUrl(bad));
    }

    [Fact]
    public void CapacityIsRefusedAtTheLimit() {
        Claims c = Support.Claims();
        Licensing.RequireCapacity(c, 4, 4, 0, "live");
        Licensing.RequireCapacity(c, 4, 4, 0, "group");
        Assert.Throws<InvalidOperationException>(() => Licensing.RequireCapacity(c, 5, 0, 0, "live"));
        Assert.Throws<InvalidOperationException>(() => Licensing.RequireCapacity(c, 0, 5, 0, "demo"));
        Assert.Throws<InvalidOperationException>(() => Licensing.RequireCapacity(c, 0, 0, 1, "group"));
        Assert.Throws<ArgumentException>(() => Licensing.RequireCapacity(c, 0, 0, 0, "server"));
        Assert.Throws<ArgumentException>(() => Licensing.RequireCapacity(c, -1, 0, 0, "live"));
    }

    [Fact]
    public void TheIssuerKeyIsNotEmbeddedHere() {
        Assert.Throws<FileNotFoundException>(() => Files.Resource("issuer-public.xml"));
    }
}

public class FilesTests {
    [Fact]
    public void ArchiveEntriesStayInsideTheRoot() {
        string root = Support.Temp();
        Assert.Equal(Path.Combine(root, "a", "b.txt"), Files.SafePath(root, "a/b.txt"));
        foreach (string bad in new[] { "../outside.txt", "a/../../outside.txt", "/etc/passwd", "C:evil", "" })
            Assert.Throws<InvalidDataException>(() => Files.SafePath(root, bad));
        Assert.Throws<InvalidDataException>(() => Files.SafePath(root, "../" + Path.GetFileName(root) + "2/x"));

        byte[] escaping = Support.Zip(new Dictionary<string, byte[]> { { "ok.txt", new byte[1] }, { "../escaped.txt", new byte[1] } });
        Assert.Throws<InvalidDataException>(() => Files.Extract(new MemoryStream(escaping), root, null, null));
        Assert.False(File.Exists(Path.Combine(root, "..", "escaped.txt")));

        string target = Support.Temp();
        byte[] good = Support.Zip(new Dictionary<string, byte[]> { { "dir/a.bin", new byte[300000] }, { "b.bin", new byte[10] } });
        var seen = new List<int>();
        Files.Extract(new MemoryStream(good), target, seen.Add, null);
        Assert.Equal(100, seen[seen.Count - 1]);
        Assert.Equal(300000, new FileInfo(Path.Combine(target, "dir", "a.bin")).Length);
        int asked = 0;
        Assert.Throws<OperationCanceledException>(() => Files.Extract(new MemoryStream(good), Support.Temp(), null, () => ++asked > 2));
    }

    [Fact]
    public void PasswordsAreSaltedAndChecked() {
        Assert.Throws<ArgumentException>(() => Files.Password("short"));
        PasswordRecord record = Files.Password("correct horse battery");
        Assert.True(Files.CheckPassword("correct horse battery", record));
        Assert.False(Files.CheckPassword("correct horse battery!", record));
        Assert.NotEqual(record.Salt, Files.Password("correct horse battery").Salt);
    }

    [Fact]
    public void NamesAndEmailAddresses() {
        Files.ValidateName("Acme Markets");
        foreach (string bad in new[] { "CON", "con.txt", "Com1", "LPT9.log", "nul", "a/b", " padded", "dots..", "trailing.", ".hidden", "", new string('x', 65) })
            Assert.Throws<ArgumentException>(() => Files.ValidateName(bad));
        Assert.Equal("admin@broker.example", Files.Email(" Admin@Broker.Example "));
        foreach (string bad in new[] { "admin@localhost", "Admin <admin@broker.example>", "not an address" })
            Assert.ThrowsAny<Exception>(() => Files.Email(bad));
    }
}
