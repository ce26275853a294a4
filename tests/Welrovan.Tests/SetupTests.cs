using System.Xml.Linq;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Security;
using Fernsteuerung.Agent.Setup;

namespace Welrovan.Tests;

public sealed class SetupTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welrovan-setup-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void InstallSetsPortAndPasswordAndKeepsTheOtherSettings()
    {
        var config = new AgentConfig { ViewOnly = true, PasswordIterations = 1000 };

        Installer.ApplyOptions(config, new InstallOptions { InstallDir = @"C:\Welrovan", Port = 50123, NewPassword = "Kaffee am Morgen" });

        Assert.Equal(50123, config.Port);
        Assert.True(config.ViewOnly);
        Assert.True(PasswordHasher.Verify(config, "Kaffee am Morgen"));
    }

    [Fact]
    public void InstallWithoutNewPasswordKeepsTheOldOneAndLeavesTheStandardPortUnset()
    {
        var config = new AgentConfig { Port = 5000, PasswordIterations = 1000 };
        PasswordHasher.SetPassword(config, "das alte Passwort");

        Installer.ApplyOptions(config, new InstallOptions { InstallDir = @"C:\Welrovan", Port = AgentConfig.DefaultPort });

        Assert.Null(config.Port);
        Assert.True(PasswordHasher.Verify(config, "das alte Passwort"));
    }

    [Theory]
    [InlineData(true, "--symbol")]
    [InlineData(false, "--autostart")]
    public void AutostartTaskStartsTheSymbolWithTheServiceElseTheAgent(bool service, string argument)
    {
        var xml = XDocument.Parse(Installer.TaskXml(@"C:\Program Files\Welrovan\Welrovan.exe", service));
        var ns = xml.Root!.Name.Namespace;

        Assert.Equal(argument, xml.Descendants(ns + "Arguments").Single().Value);
        Assert.Equal(@"C:\Program Files\Welrovan\Welrovan.exe", xml.Descendants(ns + "Command").Single().Value);
        Assert.Equal("PT0S", xml.Descendants(ns + "ExecutionTimeLimit").Single().Value);
    }

    [Theory]
    [InlineData(false, "/i/Welrovan.exe", "1.6.9", true, "nicht eingerichtet")]
    [InlineData(true, "/i/Welrovan.exe", null, true, "nicht installiert")]
    [InlineData(true, "/u/Welrovan.exe", "1.6.9", true, "ausgepackten Setup")]
    [InlineData(true, "/i/Welrovan.exe", "1.6.9", false, "nicht schreiben")]
    public void UpdateRefusesWhatCannotWork(bool service, string target, string? version, bool writable, string problem)
    {
        var state = new UpdateState(service, "/u/Welrovan.exe", "1.7.0", target, version, writable);

        Assert.Contains(problem, state.Problem());
    }

    [Fact]
    public void DryRunLeavesWhatItWouldDoForTheBrowser()
    {
        var state = new UpdateState(true, "/u/Welrovan.exe", "1.7.0", "/i/Welrovan.exe", "1.6.9", true);

        Updater.DryRun(_dir, state);

        var result = RemoteUpdate.Recent(_dir);
        Assert.NotNull(result);
        Assert.True(result.Ok);
        Assert.Equal("1.7.0", result.Version);
        Assert.StartsWith("Probelauf: Dienst", result.Message);
        Assert.Contains("/i/Welrovan.exe (Version 1.6.9)", result.Message);
    }
}
