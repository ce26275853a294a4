using System.Security.Cryptography;
using System.Text;
using Fernsteuerung.Agent.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Welrovan.Tests;

public sealed class LicensingTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("welrovan-lic-");

    public void Dispose() => _dir.Delete(recursive: true);

    /// <summary>A token with a valid form, signed by a key that is not the built-in one.</summary>
    private static string ForeignToken()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = LicenseToken.Payload(product: "pro", key: LicenseKey.Normalize(LicenseKey.Create())!,
            machine: LicenseService.Machine, holder: "Test", seats: 3, site: false, issued: DateTimeOffset.Now,
            expires: null, machineHost: "");
        return LicenseToken.Build(payload,
            ecdsa.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    [Fact]
    public void KeyRoundTripsAndChecksumCatchesEveryChangedChar()
    {
        var key = LicenseKey.Create();
        var compact = LicenseKey.Normalize(key);
        Assert.NotNull(compact);
        Assert.Equal(key, LicenseKey.Format(compact));
        Assert.Equal(compact, LicenseKey.Normalize(" " + key.Replace("-", "").ToLowerInvariant().Insert(9, " ") + "\n"));
        Assert.Equal(compact, LicenseKey.Normalize(compact));

        for (var i = 0; i < compact.Length; i++)
        {
            var changed = compact.ToCharArray();
            changed[i] = changed[i] == '2' ? '3' : '2';
            Assert.Null(LicenseKey.Normalize(new string(changed)));
        }
        Assert.Null(LicenseKey.Normalize(compact[1..]));
        Assert.Null(LicenseKey.Normalize(compact[..19] + "I"));
    }

    [Theory]
    [InlineData(null, "keine Freischaltung")]
    [InlineData("DEXP-AAAAA", "keine Welrovan-Freischaltung")]
    [InlineData("WELROVAN1.*.*", "beschädigt")]
    public void TryReadRefusesBrokenTokens(string? token, string reason)
    {
        Assert.False(LicenseToken.TryRead(token, out var license, out var why));
        Assert.Null(license);
        Assert.Contains(reason, why);
    }

    [Fact]
    public void ForeignSignatureIsRefusedByReaderAndTool()
    {
        var token = ForeignToken();
        Assert.False(LicenseToken.TryRead("  " + token.Insert(40, "\r\n") + "\n", out var license, out var reason));
        Assert.Null(license);
        Assert.Contains("Unterschrift", reason);
        Assert.Equal(1, LicenseTool.Run(["--lizenz", "pruefen", token]));
    }

    [Fact]
    public void RefusedApplyKeepsStandard()
    {
        var service = new LicenseService(_dir.FullName, server: "http://127.0.0.1:9");
        Assert.Contains("Unterschrift", service.Apply(ForeignToken()));
        Assert.Equal(LicenseState.Standard, service.State);
        Assert.False(File.Exists(Path.Combine(_dir.FullName, LicenseService.FileName)));

        var info = LicenseInfo.From(service);
        Assert.Equal((false, "Standard", "", "–"), (info.Pro, info.Edition, info.Key, info.SeatsText));
        Assert.Equal(LicenseState.Standard.Status, info.Status);
        Assert.Equal(LicenseService.Machine, info.Machine);
    }

    [Fact]
    public void ForeignFileOnDiskShowsReasonButStaysStandard()
    {
        File.WriteAllText(Path.Combine(_dir.FullName, LicenseService.FileName), ForeignToken());
        var service = new LicenseService(_dir.FullName);
        Assert.False(service.IsPro);

        var info = LicenseInfo.From(service);
        Assert.Equal((false, "Standard", ""), (info.Pro, info.Edition, info.Key));
        Assert.Contains("Unterschrift", info.Status);
    }

    [Theory]
    [InlineData(false, "keine Freischaltungen")]
    [InlineData(true, "Unterschrift")]
    public async Task ActivationAgainstServerStaysStandard(bool serverSendsToken, string expected)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapPost("/api/aktivieren.php", () => serverSendsToken
            ? Results.Json(new { license = ForeignToken() })
            : Results.Json(new { error = "Dieser Konto-Server stellt keine Freischaltungen aus." }, statusCode: 403));
        await server.StartAsync();

        var service = new LicenseService(_dir.FullName, server: server.Urls.First());
        Assert.Contains(expected, await service.ActivateAsync(LicenseKey.Create()));
        Assert.Equal(LicenseState.Standard, service.State);
        await server.StopAsync();
    }
}
