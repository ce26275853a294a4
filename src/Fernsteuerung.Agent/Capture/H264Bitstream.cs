using System;

namespace Fernsteuerung.Agent.Capture;

// Sucht in Annex-B-Daten (Startcodes 00 00 01) nach Schlüsselbild und Sequenzkopf.
internal static class H264Bitstream
{
    public static (bool KeyFrame, bool Config) Scan(ReadOnlySpan<byte> data)
    {
        bool key = false, cfg = false;
        // Stops three bytes early so the header byte after a start code always exists.
        for (int i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;
            // The low five bits are the NAL unit type: 5 is an IDR slice, 7 a sequence parameter
            // set.
            int type = data[i + 3] & 0x1F;
            if (type == 5) key = true;
            else if (type == 7) cfg = true;
            if (key && cfg) break;
            // Together with i++ this moves past all three start-code bytes.
            i += 2; // die Startzeichenfolge überspringen, Innen-Bytes treffen sonst falsch
        }
        return (key, cfg);
    }
}
