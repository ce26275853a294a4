using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Security;
using Xunit;

namespace Welrovan.Tests;

public sealed class SecurityTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welrovan-sec-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void PasswordIsVerifiedAgainstTheStoredHash()
    {
        var config = new AgentConfig { PasswordIterations = 1000 };
        Assert.False(PasswordHasher.Verify(config, "irgendein-Passwort"));

        PasswordHasher.SetPassword(config, "Kaffee am Morgen");

        Assert.Equal(32, Convert.FromBase64String(config.PasswordHash).Length);
        Assert.True(PasswordHasher.Verify(config, "Kaffee am Morgen"));
        Assert.False(PasswordHasher.Verify(config, "Kaffee am Abend!"));
    }

    [Theory]
    [InlineData("Kaffee am Morgen\nKaffee am Morgen\n", true)]
    [InlineData("Kaffee am Morgen\nKaffee am Abend\n", false)]
    [InlineData("Kaffee am Morgen\n", false)]
    public void PasswordSetupReadsAndChecksTheConsoleInput(string input, bool accepted)
    {
        var config = new AgentConfig { PasswordIterations = 1000 };
        var previous = Console.In;
        Console.SetIn(new StringReader(input));
        try
        {
            Assert.Equal(accepted, PasswordSetup.Run(config));
        }
        finally
        {
            Console.SetIn(previous);
        }
        Assert.Equal(accepted, PasswordHasher.Verify(config, "Kaffee am Morgen"));
    }

    [Fact]
    public void FailedLoginsLockTheAddressWithDoublingWaits()
    {
        var auth = new AuthService(_dir);
        for (var i = 0; i < 4; i++)
            Assert.Null(auth.RegisterFailure("192.168.1.20"));
        Assert.Null(auth.LockedFor("192.168.1.20"));

        var waits = Enumerable.Range(0, 7).Select(_ => auth.RegisterFailure("192.168.1.20")!.Value.TotalSeconds);
        Assert.Equal([30, 60, 120, 240, 480, 900, 900], waits);
        Assert.NotNull(auth.LockedFor("192.168.1.20"));
        Assert.Null(auth.LockedFor("192.168.1.21"));

        auth.RegisterSuccess("192.168.1.20");
        Assert.Null(auth.LockedFor("192.168.1.20"));
        Assert.Null(auth.RegisterFailure("192.168.1.20"));
    }

    [Fact]
    public void SessionsSurviveARestartUntilRevoked()
    {
        var first = new AuthService(_dir);
        var kept = first.CreateSession();
        var revoked = first.CreateSession();
        first.Revoke(revoked);

        Assert.DoesNotContain(kept, File.ReadAllText(Path.Combine(_dir, "sessions.json")));
        var second = new AuthService(_dir);
        Assert.True(second.IsValid(kept));
        Assert.False(second.IsValid(revoked));
        Assert.False(second.IsValid(null));
        Assert.False(second.IsValid("erfunden"));

        second.RevokeAll();
        Assert.False(new AuthService(_dir).IsValid(kept));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("172.31.255.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("::ffff:192.168.1.5", true)]
    [InlineData("203.0.113.9", true)]
    [InlineData(null, false)]
    public void NetworkFilterAdmitsOnlyLocalAndConfiguredNetworks(string? address, bool allowed)
    {
        var filter = new NetworkFilter(new AgentConfig { AllowedNetworks = ["kein Netz", "203.0.113.0/24"] });
        Assert.Equal(allowed, filter.IsAllowed(address is null ? null : IPAddress.Parse(address)));
    }

    [Fact]
    public async Task CertificateServesTlsTrustedByItsOwnCa()
    {
        var tls = CertificateManager.LoadOrCreate(_dir, regenerate: false);

        var ca = X509Certificate2.CreateFromPem(File.ReadAllText(tls.CaPath));
        Assert.Equal(string.Join(':', SHA256.HashData(ca.RawData).Select(b => b.ToString("X2"))), tls.CaFingerprint);
        Assert.Matches("^([0-9A-F]{2}:){31}[0-9A-F]{2}$", tls.CaFingerprint);

        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serverSide = Task.Run(async () =>
        {
            using var accepted = await listener.AcceptTcpClientAsync();
            using var ssl = new SslStream(accepted.GetStream());
            await ssl.AuthenticateAsServerAsync(tls.Certificate);
        });
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var clientSsl = new SslStream(client.GetStream());
        var policy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck };
        policy.CustomTrustStore.Add(ca);
        await clientSsl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "localhost",
            CertificateChainPolicy = policy,
        });
        await serverSide;
    }

    [Fact]
    public void CertificatesAreKeptUntilRegenerationIsRequested()
    {
        var created = CertificateManager.LoadOrCreate(_dir, regenerate: false);
        var reloaded = CertificateManager.LoadOrCreate(_dir, regenerate: false);
        Assert.Equal(created.Certificate.Thumbprint, reloaded.Certificate.Thumbprint);
        Assert.Equal(created.CaFingerprint, reloaded.CaFingerprint);

        var renewed = CertificateManager.LoadOrCreate(_dir, regenerate: true);
        Assert.NotEqual(created.Certificate.Thumbprint, renewed.Certificate.Thumbprint);
        Assert.NotEqual(created.CaFingerprint, renewed.CaFingerprint);
        Assert.Equal(renewed.CaFingerprint, CertificateManager.LoadOrCreate(_dir, regenerate: false).CaFingerprint);

        // Ein Name mit Umlaut bleibt abgedeckt; eine neue Adresse verlangt ein neues Zertifikat.
        using var ca = CertificateManager.CreateCa("Büro-PC");
        using var server = CertificateManager.CreateServer(ca, "Büro-PC", ["10.0.0.5"]);
        Assert.True(CertificateManager.Covers(server, ca, "Büro-PC", ["10.0.0.5"]));
        Assert.False(CertificateManager.Covers(server, ca, "Büro-PC", ["10.0.0.6"]));
    }
}
