using System.Threading.Tasks;

namespace BrataTra.Capture;

// YUV 4:2:0 (NV12) <-> BGRA conversion.
internal static class ColorConvert
{
    // BGRA → NV12.
    // BT.601 limited range; 2x2 chroma average.
    public static unsafe void BgraToNv12(byte[] bgra, int srcWidth, int width, int height, byte[] nv12)
    {
        fixed (byte* bp = bgra)
        fixed (byte* np = nv12)
        {
            // Fixed locals cannot be used inside a lambda, so the pointers are copied out. The pin
            // holds because Parallel.For returns only after every row pair is done.
            byte* src = bp;
            byte* yPlane = np;
            // The interleaved UV plane starts after width*height luma bytes, so nv12 must hold
            // width*height*3/2 bytes.
            byte* uvPlane = np + width * height;
            // process 2 rows at a time (parallel across row pairs)
            Parallel.For(0, height / 2, row2 =>
            {
                int y0 = row2 * 2;
                // Source rows are srcWidth pixels apart, and only the first width columns are
                // read.
                byte* r0 = src + (long)y0 * srcWidth * 4;
                byte* r1 = r0 + srcWidth * 4;
                byte* yr0 = yPlane + (long)y0 * width;
                byte* yr1 = yr0 + width;
                byte* uv = uvPlane + (long)row2 * width;
                for (int x = 0; x < width; x += 2)
                {
                    int o0 = x * 4, o1 = (x + 1) * 4;
                    int b00 = r0[o0], g00 = r0[o0 + 1], rr00 = r0[o0 + 2];
                    int b01 = r0[o1], g01 = r0[o1 + 1], rr01 = r0[o1 + 2];
                    int b10 = r1[o0], g10 = r1[o0 + 1], rr10 = r1[o0 + 2];
                    int b11 = r1[o1], g11 = r1[o1 + 1], rr11 = r1[o1 + 2];

                    // Output stays within 16..235: white gives ((220*255+128)>>8)+16 = 235, and
                    // black gives 16.
                    yr0[x]     = (byte)(((66 * rr00 + 129 * g00 + 25 * b00 + 128) >> 8) + 16);
                    yr0[x + 1] = (byte)(((66 * rr01 + 129 * g01 + 25 * b01 + 128) >> 8) + 16);
                    yr1[x]     = (byte)(((66 * rr10 + 129 * g10 + 25 * b10 + 128) >> 8) + 16);
                    yr1[x + 1] = (byte)(((66 * rr11 + 129 * g11 + 25 * b11 + 128) >> 8) + 16);

                    int ra = (rr00 + rr01 + rr10 + rr11) >> 2;
                    int ga = (g00 + g01 + g10 + g11) >> 2;
                    int ba = (b00 + b01 + b10 + b11) >> 2;
                    // For gray input the coefficients cancel, so U = V = 128.
                    uv[x]     = (byte)(((-38 * ra - 74 * ga + 112 * ba + 128) >> 8) + 128);
                    uv[x + 1] = (byte)(((112 * ra - 94 * ga - 18 * ba + 128) >> 8) + 128);
                }
            });
        }
    }

    // NV12 → BGRA, crop to (w,h) from a (possibly larger) NV12 coded frame.
    public static unsafe void Nv12ToBgra(byte* nv12, int stride, int srcHeight, int w, int h, byte[] bgra)
    {
        byte* yPlane = nv12;
        // Chroma follows srcHeight coded rows, not h, because the coded frame may be taller than
        // the crop.
        byte* uvPlane = nv12 + (long)stride * srcHeight;
        fixed (byte* dp = bgra)
        {
            byte* dstBase = dp;
            Parallel.For(0, h, y =>
            {
                byte* yRow = yPlane + (long)y * stride;
                // Two luma rows share one chroma row, and x&~1 selects the pair's U byte, with V
                // after it.
                byte* uvRow = uvPlane + (long)(y / 2) * stride;
                byte* dst = dstBase + (long)y * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int Y = yRow[x] - 16;
                    int U = uvRow[x & ~1] - 128;
                    int V = uvRow[(x & ~1) + 1] - 128;
                    int r = (298 * Y + 409 * V + 128) >> 8;
                    int g = (298 * Y - 100 * U - 208 * V + 128) >> 8;
                    int b = (298 * Y + 516 * U + 128) >> 8;
                    // The inverse can leave 0..255, for example Y=255 gives r=278.
                    dst[x * 4]     = ClampByte(b);
                    dst[x * 4 + 1] = ClampByte(g);
                    dst[x * 4 + 2] = ClampByte(r);
                    dst[x * 4 + 3] = 255;
                }
            });
        }
    }

    private static byte ClampByte(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}
