using System.Collections.Concurrent;
using BrataTra.Shared;

namespace BrataTra.Capture.Tests;

public class CaptureTests
{
    // xvfb-run's default screen.
    private static readonly CaptureSource Screen = new(false, "Xvfb", IntPtr.Zero, IntPtr.Zero,
        new RECT { Left = 0, Top = 0, Right = 1280, Bottom = 1024 });

    [Fact]
    public async Task Capture_loop_sends_downscaled_jpeg_frames_while_ready()
    {
        var frames = new ConcurrentQueue<(int width, int height, long id, byte codec, byte flags, byte[] data)>();
        var ready = true;
        using var loop = new ScreenCaptureLoop(Screen, 10, 360, () => Volatile.Read(ref ready),
            (width, height, id, codec, flags, data) => frames.Enqueue((width, height, id, codec, flags, data)));

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (frames.Count < 3 && DateTime.UtcNow < deadline) await Task.Delay(50);

        Assert.False(loop.UsingGpuCapture);
        Assert.False(loop.UsingH264);
        Assert.Equal(1280, loop.CurrentBounds.Width);
        var sent = frames.ToArray();
        Assert.True(sent.Length >= 3, H264Encoder.LastError);
        Assert.All(sent, frame =>
        {
            Assert.Equal((450, 360, VideoCodec.Jpeg, (byte)0), (frame.width, frame.height, frame.codec, frame.flags));
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, frame.data[..3]);
        });
        Assert.True(sent.Zip(sent.Skip(1)).All(pair => pair.Second.id > pair.First.id));

        Volatile.Write(ref ready, false);
        await Task.Delay(300);
        var held = frames.Count;
        await Task.Delay(500);
        Assert.Equal(held, frames.Count);
    }

    [Fact]
    public void H264_encoder_is_not_created_without_media_foundation()
    {
        Assert.Null(H264Encoder.TryCreate(640, 360, 30, 1_000_000));
        Assert.Contains("Media Foundation is not here", H264Encoder.LastError);
        Assert.ThrowsAny<Exception>(() => new H264Decoder());
    }

    [Fact]
    public unsafe void Bgra_to_nv12_and_back_stays_close()
    {
        const int width = 16, height = 8;
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;
                // Colour changes per 2x2 block, as NV12's shared chroma expects.
                bgra[offset] = (byte)(x / 2 * 30);
                bgra[offset + 1] = (byte)(y / 2 * 60);
                bgra[offset + 2] = (byte)(200 - x / 2 * 20);
                bgra[offset + 3] = 255;
            }
        var nv12 = new byte[width * height * 3 / 2];

        ColorConvert.BgraToNv12(bgra, width, width, height, nv12);
        var back = new byte[bgra.Length];
        fixed (byte* source = nv12) ColorConvert.Nv12ToBgra(source, width, height, width, height, back);

        for (var i = 0; i < bgra.Length; i++) Assert.InRange(back[i] - bgra[i], -6, 6);
        Assert.Equal(16 + (66 * 200 + 128 >> 8), nv12[0]);
    }
}
