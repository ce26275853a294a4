using Fernsteuerung.Agent.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Fernsteuerung.Agent.Web;

internal static partial class WebEndpoints
{
    /// <summary>Größtes Bild, das der Browser in die Zwischenablage des Ziel-PCs legen darf.</summary>
    private const long MaxClipImageBytes = 64L * 1024 * 1024;

    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// POST /api/clipimage: ein Bild (PNG im Rumpf) aus der Zwischenablage des Browsers ablegen. Die Antwort
    /// ist sein Token, mit dem die WebSocket-Nachricht <c>clip_set_image</c> es in die Zwischenablage legt.
    /// </summary>
    private static async Task PasteClipImageAsync(HttpContext ctx, AuthService auth, RuntimeSettings settings,
        ClipboardImages images)
    {
        if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
        {
            await Results.Unauthorized().ExecuteAsync(ctx);
            return;
        }
        if (settings.ViewOnly)
        {
            await Results.Json(new { error = "Im Modus „Nur ansehen“ lässt sich die Zwischenablage nicht ändern." },
                statusCode: 403).ExecuteAsync(ctx);
            return;
        }
        if (ctx.Request.ContentLength > MaxClipImageBytes)
        {
            await TooLarge(ctx);
            return;
        }
        var feature = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (feature is { IsReadOnly: false })
            feature.MaxRequestBodySize = MaxClipImageBytes;

        byte[] png;
        try
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await ctx.Request.Body.ReadAsync(chunk, ctx.RequestAborted)) > 0)
            {
                if (buffer.Length + read > MaxClipImageBytes)
                {
                    await TooLarge(ctx);
                    return;
                }
                buffer.Write(chunk, 0, read);
            }
            png = buffer.ToArray();
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            await TooLarge(ctx);
            return;
        }
        catch (OperationCanceledException)
        {
            ctx.Response.StatusCode = StatusCodes.Status499ClientClosedRequest;
            return;
        }

        if (!png.AsSpan().StartsWith(PngSignature))
        {
            await Results.Json(new { error = "Das ist kein PNG-Bild." }, statusCode: 400).ExecuteAsync(ctx);
            return;
        }
        await Results.Json(new { ok = true, token = images.Put(png) }).ExecuteAsync(ctx);
    }

    private static Task TooLarge(HttpContext ctx) =>
        Results.Json(new { error = "Das Bild ist zu groß für die Zwischenablage." }, statusCode: 413).ExecuteAsync(ctx);
}
