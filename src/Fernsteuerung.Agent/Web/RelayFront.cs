using System.Buffers;
using System.IO.Pipelines;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Die Vermittlung zwischen Dienst und Sitzungs-Agent: Der Dienst nimmt die TCP-Verbindungen an und reicht sie über
/// eine benannte Pipe an den Agenten in der Benutzersitzung weiter.
/// </summary>
internal static partial class RelayFront
{
    /// <summary>Anfang jedes Pipe-Namens, den der Dienst vergibt; dahinter 32 Hex-Zeichen.</summary>
    public const string PipePrefix = "Welrovan-Vermittlung-";

    /// <summary>Höchstlänge der Adresszeile samt Zeilenende.</summary>
    private const int MaxLineBytes = 64;

    /// <summary>So lange darf der Sitzungs-Agent brauchen, bis seine Pipe bereitsteht.</summary>
    private const int PipeConnectTimeoutMs = 10_000;

    [GeneratedRegex("^Welrovan-Vermittlung-[0-9a-f]{32}$")]
    private static partial Regex PipeNamePattern();

    /// <summary>Ist das ein Pipe-Name, wie ihn der Dienst vergibt?</summary>
    public static bool IsValidPipeName(string? name) => name is not null && PipeNamePattern().IsMatch(name);

    /// <summary>Ein neuer, nicht zu erratender Pipe-Name für einen Sitzungs-Agenten.</summary>
    public static string NewPipeName() => PipePrefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Nimmt bis <paramref name="ct"/> TCP-Verbindungen an und reicht jede an die Pipe weiter, die
    /// <paramref name="pipeName"/> gerade nennt. Ist der Port (noch) nicht belegbar, wird es alle 10 s erneut versucht.
    /// </summary>
    public static async Task RunAsync(IPAddress bind, int port, Func<string> pipeName, CancellationToken ct)
    {
        try
        {
            using var listener = await ListenAsync(bind, port, ct);
            Log.Ok($"Vermittlung lauscht auf {new IPEndPoint(bind, port)}.");
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(ct);
                }
                catch (SocketException ex)
                {
                    Log.Warn("Vermittlung: Verbindung nicht angenommen: " + ex.Message);
                    continue;
                }
                _ = RelayAsync(client, pipeName(), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private static async Task<TcpListener> ListenAsync(IPAddress bind, int port, CancellationToken ct)
    {
        var warned = false;
        while (true)
        {
            var listener = new TcpListener(bind, port);
            try
            {
                if (bind.Equals(IPAddress.IPv6Any))
                    listener.Server.DualMode = true;
                listener.Start();
                return listener;
            }
            catch (SocketException ex)
            {
                listener.Dispose();
                if (!warned)
                    Log.Warn($"Port {port} nicht belegbar ({ex.Message}) – neuer Versuch alle 10 s.");
                warned = true;
            }
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
        }
    }

    /// <summary>Eine Verbindung: Pipe öffnen, Adresszeile schreiben, dann Bytes in beide Richtungen, bis eine Seite schließt.</summary>
    private static async Task RelayAsync(TcpClient client, string pipeName, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                var peer = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                    System.IO.Pipes.PipeOptions.Asynchronous);
                await pipe.ConnectAsync(PipeConnectTimeoutMs, ct);
                var tcp = client.GetStream();
                await WriteAddressLineAsync(pipe, peer, ct);

                using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var up = CopyAsync(tcp, pipe, done.Token);
                var down = CopyAsync(pipe, tcp, done.Token);
                await Task.WhenAny(up, down);
                done.Cancel();
                await Task.WhenAll(up, down);
            }
            catch (TimeoutException)
            {
                Log.Warn("Vermittlung: Der Sitzungs-Agent ist nicht erreichbar.");
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
                                           or ObjectDisposedException)
            {
            }
        }
    }

    private static async Task CopyAsync(Stream from, Stream to, CancellationToken ct)
    {
        try
        {
            await from.CopyToAsync(to, 64 * 1024, ct);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>Schreibt die Adresszeile „&lt;ip&gt;\n“ (ASCII; IPv4 in IPv6 verpackt wird zu IPv4).</summary>
    public static Task WriteAddressLineAsync(Stream stream, IPAddress peer, CancellationToken ct)
    {
        if (peer.IsIPv4MappedToIPv6)
            peer = peer.MapToIPv4();
        return stream.WriteAsync(Encoding.ASCII.GetBytes(peer + "\n"), ct).AsTask();
    }

    /// <summary>
    /// Liest die Adresszeile und rückt den Leser genau hinter sie (was folgt, bleibt für TLS liegen);
    /// null bei zu langer, unvollständiger oder unlesbarer Zeile.
    /// </summary>
    public static async Task<IPAddress?> ReadAddressLineAsync(PipeReader reader, CancellationToken ct)
    {
        while (true)
        {
            var result = await reader.ReadAsync(ct);
            var buffer = result.Buffer;
            var head = buffer.Slice(0, Math.Min(buffer.Length, MaxLineBytes));
            if (head.PositionOf((byte)'\n') is { } end)
            {
                var line = Encoding.ASCII.GetString(buffer.Slice(0, end));
                reader.AdvanceTo(buffer.GetPosition(1, end));
                return IPAddress.TryParse(line, out var address) ? address : null;
            }
            reader.AdvanceTo(buffer.Start, buffer.End);
            if (buffer.Length >= MaxLineBytes || result.IsCompleted)
                return null;
        }
    }
}
