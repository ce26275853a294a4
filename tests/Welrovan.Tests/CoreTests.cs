using Fernsteuerung.Agent;
using Fernsteuerung.Agent.Web;

namespace Welrovan.Tests;

public class CommandLineTests
{
    [Fact]
    public void ParsesAgentOptions()
    {
        var options = CommandLineOptions.Parse(["--agent", "--port", "5000", "--adresse", "127.0.0.1", "--nur-ansicht", "--daten", "C:\\x"]);
        Assert.Null(options.Error);
        Assert.True(options.ForceAgent && options.ExplicitAgent && options.ViewOnly && options.HasAgentOptions);
        Assert.Equal(5000, options.Port);
        Assert.Equal("127.0.0.1", options.BindAddress?.ToString());
        Assert.Equal("C:\\x", options.DataDir);
    }

    [Fact]
    public void SessionAgentTakesTheServicePipe()
    {
        var pipe = RelayFront.PipePrefix + new string('a', 32);
        var options = CommandLineOptions.Parse(["--sitzung", "--vermittlung", pipe]);
        Assert.Null(options.Error);
        Assert.True(options.SessionAgent);
        Assert.Equal(pipe, options.RelayPipe);
    }

    [Theory]
    [InlineData("--port", "0", "--port erwartet")]
    [InlineData("--adresse", "nirgends", "--adresse erwartet")]
    [InlineData("--vermittlung", "fremde-pipe", "--vermittlung erwartet")]
    [InlineData("--starter", "Global\\x", "--starter erwartet")]
    [InlineData("--daten", " ", "--daten erwartet")]
    [InlineData("--gibtsnicht", null, "Unbekannte Option")]
    public void ReportsErrors(string option, string? value, string error)
    {
        var options = CommandLineOptions.Parse(value is null ? [option] : [option, value]);
        Assert.StartsWith(error, options.Error);
    }
}

public class LinkAdapterTests
{
    [Fact]
    public void StepsDownOnSlowAcksAndUpAgainOnFastOnes()
    {
        var adapter = new LinkAdapter();
        for (var i = 0; i < LinkAdapter.Window; i++) adapter.OnSent();
        Thread.Sleep((int)LinkAdapter.SlowMs + 40);
        LinkAdapter.Change? change = null;
        for (var i = 0; i < LinkAdapter.Window; i++) change = adapter.OnAck() ?? change;
        Assert.NotNull(change);
        Assert.True(change.Slower);
        Assert.Equal(1, change.Level);
        Assert.Equal((LinkAdapter.Stages[1].Scale, LinkAdapter.Stages[1].Quality, 20), adapter.Apply(100, 100, 20));

        change = null;
        for (var i = 0; i < LinkAdapter.Window; i++) { adapter.OnSent(); change = adapter.OnAck() ?? change; }
        Assert.NotNull(change);
        Assert.False(change.Slower);
        Assert.Equal(0, change.Level);
        Assert.InRange(change.MedianMs, 1, LinkAdapter.FastMs);   // 0 stünde für „Anpassung aus“
        Assert.Equal((100, 80, 30), adapter.Apply(100, 80, 30));
    }

    [Fact]
    public void SwitchingOffReturnsToTheSettings()
    {
        var adapter = new LinkAdapter();
        for (var i = 0; i < LinkAdapter.Window; i++) adapter.OnSent();
        Thread.Sleep((int)LinkAdapter.SlowMs + 40);
        for (var i = 0; i < LinkAdapter.Window; i++) adapter.OnAck();
        var off = adapter.SetEnabled(false);
        Assert.Equal(0, off?.Level);
        Assert.Equal((100, 90, 60), adapter.Apply(100, 90, 60));
        Assert.Null(adapter.SetEnabled(false));
    }
}
