using Fernsteuerung.Agent.App;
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

    /// <summary>A token for this PC, signed by LicenseTool with a new key pair that is not the publisher's.</summary>
    private string ForeignToken()
    {
        var keys = Path.Combine(_dir.FullName, "herausgeber");
        var output = ConsoleOutput.Capture(() =>
        {
            LicenseTool.Run(["--lizenz", "paar", keys]);
            LicenseTool.Run(["--lizenz", "unterschreiben", Path.Combine(keys, "welrovan-lizenz-privat.pem"),
                LicenseKey.Create(), LicenseService.Machine, "--inhaber", "Test"]);
        });
        Assert.Contains("die eigene Prüfung schlägt fehl", output);
        return output.Split('\n').Single(line => line.StartsWith("WELROVAN1.")).Trim();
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
        var service = new LicenseService(_dir.FullName);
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
        var token = ForeignToken();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapPost("/api/aktivieren.php", () => serverSendsToken
            ? Results.Json(new { license = token })
            : Results.Json(new { error = "Dieser Konto-Server stellt keine Freischaltungen aus." }, statusCode: 403));
        await server.StartAsync();

        var service = new LicenseService(_dir.FullName, server: server.Urls.First());
        Assert.Contains(expected, await service.ActivateAsync(LicenseKey.Create()));
        Assert.Equal(LicenseState.Standard, service.State);
        await server.StopAsync();
    }
}
