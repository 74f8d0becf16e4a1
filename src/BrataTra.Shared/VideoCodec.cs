namespace BrataTra.Shared;

/// <summary>Video codec ordinals (JPEG fallback, H.264 primary).</summary>
public static class VideoCodec
{
    public const byte Jpeg = 0;
    public const byte H264 = 1;

    /// <summary>Flags bit marking a self-decodable H.264 keyframe (Annex-B payload).</summary>
    public const byte FlagKeyframe = 0x01;

    /// <summary>True when the Annex-B stream carries an IDR slice — a self-decodable H.264
    /// keyframe. A cheap scan for start codes (00 00 01 / 00 00 00 01) followed by a NAL
    /// header whose type is 5 (coded slice of an IDR picture); no H.264 decode needed.</summary>
    public static bool ContainsH264Idr(ReadOnlySpan<byte> annexB)
    {
        // Stopping at i + 3 < Length means a start code ending the buffer, with no header byte
        // after it, is never taken as a match.
        for (var i = 0; i + 3 < annexB.Length; i++)
        {
            int nalStart;
            if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1)
            {
                nalStart = i + 3;
            }
            else if (i + 4 < annexB.Length && annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 0 && annexB[i + 3] == 1)
            {
                nalStart = i + 4;
            }
            else
            {
                continue;
            }

            // The low five bits of the NAL header hold nal_unit_type.
            if (nalStart < annexB.Length && (annexB[nalStart] & 0x1f) == 5)
            {
                return true;
            }

            // Resume the scan at the NAL header byte so the start code just matched isn't matched
            // again.
            i = nalStart - 1;
        }

        return false;
    }
}
