using System.Buffers;
using System.IO.Pipelines;
using System.Net;
using System.Text;
using Fernsteuerung.Agent.Web;

namespace Welrovan.Tests;

public class RelayTests
{
    [Theory]
    [InlineData("::ffff:192.168.1.20", "192.168.1.20")]
    [InlineData("fd00::7", "fd00::7")]
    public async Task AddressLineCarriesThePeerAndLeavesTheRest(string peer, string expected)
    {
        var pipe = new Pipe();
        var stream = pipe.Writer.AsStream();
        await RelayFront.WriteAddressLineAsync(stream, IPAddress.Parse(peer), CancellationToken.None);
        await stream.WriteAsync("\x16TLS"u8.ToArray());

        Assert.Equal(IPAddress.Parse(expected), await RelayFront.ReadAddressLineAsync(pipe.Reader, CancellationToken.None));
        var rest = await pipe.Reader.ReadAsync();
        Assert.Equal("\x16TLS", Encoding.ASCII.GetString(rest.Buffer.ToArray()));
    }

    [Theory]
    [InlineData("kein-ip\nTLS")]
    [InlineData("1.2.3.4                                                               \n")]
    [InlineData("1.2.3.4")]
    public async Task BadAddressLineGivesNull(string data)
    {
        var pipe = new Pipe();
        await pipe.Writer.WriteAsync(Encoding.ASCII.GetBytes(data));
        await pipe.Writer.CompleteAsync();
        Assert.Null(await RelayFront.ReadAddressLineAsync(pipe.Reader, CancellationToken.None));
    }

    [Fact]
    public void PipeNamesAreChecked()
    {
        var name = RelayFront.NewPipeName();
        Assert.True(RelayFront.IsValidPipeName(name));
        Assert.NotEqual(name, RelayFront.NewPipeName());
        Assert.False(RelayFront.IsValidPipeName(null));
        Assert.False(RelayFront.IsValidPipeName(name + "\\..\\x"));
    }
}
