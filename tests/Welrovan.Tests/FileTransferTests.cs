using Fernsteuerung.Agent.Setup;
using Fernsteuerung.Agent.Web;

namespace Welrovan.Tests;

public class FileTransferTests
{
    [Theory]
    [InlineData("1.6.10", "1.6.9", 1)]
    [InlineData("1.7", "1.7.0", 0)]
    [InlineData("1.7.0+abc", "1.7.0", 0)]
    [InlineData("1.6.8", "1.7.0", -1)]
    public void ComparesVersionsPartByPart(string a, string b, int expected) =>
        Assert.Equal(expected, SetupPackage.Compare(a, b));

    [Theory]
    [InlineData("bericht.pdf", "bericht.pdf")]
    [InlineData("..\\C:/win?.ini", ".._C__win_.ini")]
    [InlineData("Notiz. . ", "Notiz")]
    [InlineData("..", "Unbenannt")]
    [InlineData("con.txt", "_con.txt")]
    public void SafeFileNameStaysASingleWindowsName(string? name, string expected) =>
        Assert.Equal(expected, FileTransfer.SafeFileName(name));

    [Fact]
    public void SafeFileNameShortensAndKeepsTheExtension()
    {
        var safe = FileTransfer.SafeFileName(new string('x', 300) + ".jpg");
        Assert.Equal(200, safe.Length);
        Assert.EndsWith("x.jpg", safe);
    }

    [Fact]
    public void CreateUniqueDirectoryNeverReusesAName()
    {
        var parent = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(parent, "Fotos (2)"), "");
            var first = FileTransfer.CreateUniqueDirectory(parent, "Fotos");
            var next = FileTransfer.CreateUniqueDirectory(parent, "Fotos");
            Assert.Equal(Path.Combine(parent, "Fotos"), first);
            Assert.Equal(Path.Combine(parent, "Fotos (3)"), next);
            Assert.True(Directory.Exists(next));
        }
        finally { Directory.Delete(parent, true); }
    }

    [Fact]
    public void RemoteUpdateResultIsShownWhileRecent()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Null(RemoteUpdate.Recent(dir));
            RemoteUpdate.Write(dir, new RemoteUpdate.Result(false, "1.7.1", "Dienst startet nicht."));
            Assert.Equal(new RemoteUpdate.Result(false, "1.7.1", "Dienst startet nicht."), RemoteUpdate.Recent(dir));

            File.WriteAllText(Path.Combine(dir, "update-ergebnis.json"),
                """{"ok":true,"version":"1.7.1","message":null,"time":"2020-01-01T00:00:00Z"}""");
            Assert.Null(RemoteUpdate.Recent(dir));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ExtractRefusesAFileThatIsNoProgram()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var setup = Path.Combine(dir, "Welrovan-Setup.exe");
            File.WriteAllBytes(setup, new byte[4096]);
            Assert.Throws<InvalidDataException>(() => SetupPackage.Extract(setup, Path.Combine(dir, "x")));
            Assert.False(Directory.Exists(Path.Combine(dir, "x")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
