using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fernsteuerung.Agent.Security;

/// <summary>
/// Eigene Zertifizierungsstelle und das damit signierte Serverzertifikat für HTTPS.
/// <c>server.pfx</c> enthält beide samt Schlüsseln, <c>Welrovan-CA.crt</c> nur das CA-Zertifikat
/// zum Installieren auf den steuernden Geräten.
/// </summary>
internal static class CertificateManager
{
    /// <summary>Serverzertifikat mit privatem Schlüssel (für Kestrel), Pfad und Fingerabdruck der CA.</summary>
    public sealed record TlsInfo(X509Certificate2 Certificate, string CaPath, string CaFingerprint);

    private const string PfxName = "server.pfx";
    private const string CaName = "Welrovan-CA.crt";
    private static readonly TimeSpan RenewBefore = TimeSpan.FromDays(30);
    // Apple-Geräte lehnen Serverzertifikate mit mehr als 825 Tagen Laufzeit ab.
    private static readonly TimeSpan ServerLifetime = TimeSpan.FromDays(397);

    public static TlsInfo LoadOrCreate(string dataDir, bool regenerate)
    {
        Directory.CreateDirectory(dataDir);
        var pfxPath = Path.Combine(dataDir, PfxName);
        var caPath = Path.Combine(dataDir, CaName);
        var host = Dns.GetHostName();
        var addresses = LocalIPv4Addresses();
        var renewAt = DateTime.Now + RenewBefore;

        X509Certificate2? ca = null, server = null;
        if (!regenerate && File.Exists(pfxPath))
        {
            try
            {
                (ca, server) = Read(File.ReadAllBytes(pfxPath));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
            {
                Log.Warn($"Zertifikat nicht lesbar ({e.Message}) – es wird neu erstellt.");
            }
        }

        if (ca is null || server is null || ca.NotAfter < renewAt)
        {
            ca?.Dispose();
            server?.Dispose();
            using var freshCa = CreateCa(host);
            using var freshServer = CreateServer(freshCa, host, addresses);
            (ca, server) = Store(pfxPath, freshCa, freshServer);
            Log.Ok("Neue Zertifizierungsstelle und neues Serverzertifikat erstellt.");
        }
        else if (server.NotAfter < renewAt || !Covers(server, ca, host, addresses))
        {
            using var freshServer = CreateServer(ca, host, addresses);
            server.Dispose();
            var oldCa = ca;
            (ca, server) = Store(pfxPath, oldCa, freshServer);
            oldCa.Dispose();
            Log.Info("Serverzertifikat erneuert (Adressen oder Laufzeit).");
        }

        using (ca)
        {
            var pem = ca.ExportCertificatePem();
            if (!File.Exists(caPath) || File.ReadAllText(caPath) != pem)
                File.WriteAllText(caPath, pem);
            return new TlsInfo(server, caPath, Fingerprint(ca));
        }
    }

    /// <summary>IPv4-Adressen der aktiven Netzwerkkarten (ohne Loopback).</summary>
    public static IReadOnlyList<string> LocalIPv4Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .Select(a => a.ToString())
            .Distinct()
            .ToList();

    private static string Fingerprint(X509Certificate2 cert) =>
        string.Join(':', SHA256.HashData(cert.RawData).Select(b => b.ToString("X2")));

    internal static X509Certificate2 CreateCa(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN=Welrovan CA ({host}), O=Welrovan", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
    }

    internal static X509Certificate2 CreateServer(X509Certificate2 ca, string host, IReadOnlyList<string> addresses)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256);

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        foreach (var address in addresses)
            names.AddIpAddress(IPAddress.Parse(address));
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));   // serverAuth
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));

        var now = DateTimeOffset.UtcNow;
        var notAfter = now + ServerLifetime < ca.NotAfter ? now + ServerLifetime : new DateTimeOffset(ca.NotAfter);
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var signed = request.Create(ca, now.AddDays(-1), notAfter, serial);
        return signed.CopyWithPrivateKey(key);
    }

    // Beide Zertifikate samt Schlüsseln speichern und aus der Datei neu laden: erst dann liegt der
    // Schlüssel so vor, dass SChannel (Windows) ihn für TLS benutzen kann.
    private static (X509Certificate2 Ca, X509Certificate2 Server) Store(string pfxPath, X509Certificate2 ca, X509Certificate2 server)
    {
        var pfx = new X509Certificate2Collection { server, ca }
            .ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, null);
        var temp = pfxPath + ".tmp";
        File.WriteAllBytes(temp, pfx);
        File.Move(temp, pfxPath, overwrite: true);
        return Read(pfx);
    }

    private static (X509Certificate2 Ca, X509Certificate2 Server) Read(byte[] pfx)
    {
        // Exportable: beim Erneuern des Serverzertifikats wird der CA-Schlüssel wieder gespeichert.
        var all = X509CertificateLoader.LoadPkcs12Collection(pfx, null, X509KeyStorageFlags.Exportable);
        X509Certificate2? ca = null, server = null;
        foreach (var cert in all)
        {
            var isCa = cert.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority);
            if (cert.HasPrivateKey && isCa && ca is null) ca = cert;
            else if (cert.HasPrivateKey && !isCa && server is null) server = cert;
            else cert.Dispose();
        }
        if (ca is null || server is null)
        {
            ca?.Dispose();
            server?.Dispose();
            throw new CryptographicException("server.pfx enthält nicht Zertifizierungsstelle und Serverzertifikat.");
        }
        return (ca, server);
    }

    internal static bool Covers(X509Certificate2 server, X509Certificate2 ca, string host, IReadOnlyList<string> addresses)
    {
        if (!server.IssuerName.RawData.AsSpan().SequenceEqual(ca.SubjectName.RawData))
            return false;
        var names = server.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
        if (names is null)
            return false;
        var dns = names.EnumerateDnsNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ips = names.EnumerateIPAddresses().Select(a => a.ToString()).ToHashSet();
        // Der Name steht im Zertifikat in der IDN-Form („Büro-PC“ → „xn--bro-pc-3ya“).
        return dns.Contains(new IdnMapping().GetAscii(host)) && dns.Contains("localhost") && ips.Contains("127.0.0.1") && addresses.All(ips.Contains);
    }
}
