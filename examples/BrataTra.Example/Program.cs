// Joins the three libraries through a call server: A speaks a tone and shares its screen, B plays A's voice into a
// WAV file and counts the frames it receives.
// dotnet run --project examples/BrataTra.Example -- SERVER_ADDRESS PORT OUTPUT.wav
using System.Buffers.Binary;
using System.Net;
using BrataTra.Audio;
using BrataTra.Capture;
using BrataTra.Shared;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;
using PlayoutFlags = BrataTra.Audio.AudioPacketFlags;
using WireFlags = BrataTra.Shared.AudioPacketFlags;

const int CallSeconds = 5;
const int FrameSamples = 960;
var server = new IPEndPoint(IPAddress.Parse(args[0]), int.Parse(args[1]));
var wavPath = args[2];

// B listens: voice into a jitter buffer, video frames counted.
var metricsB = new AudioQualityMetrics();
var jitterBuffer = new PeerJitterBuffer(new ConcentusFrameDecoder());
var framesAtB = 0;
var b = await CallClient.TryConnectAsync([server], "example", "example-token", 2, "B", TimeSpan.FromSeconds(3),
    (client, _) =>
    {
        client.AudioPacketReceived += packet =>
        {
            metricsB.RecordReceivedPacket(packet.SenderId, packet.Sequence, packet.Opus.Length);
            jitterBuffer.Push(packet.Sequence, packet.Timestamp48k, PlayoutFlags.None, packet.Opus);
        };
        client.VideoFrameReceived += _ => Interlocked.Increment(ref framesAtB);
    }) ?? throw new IOException($"B could not join the call at {server}.");
var a = await CallClient.TryConnectAsync([server], "example", "example-token", 1, "A", TimeSpan.FromSeconds(3),
    (_, _) => { }) ?? throw new IOException($"A could not join the call at {server}.");

// A speaks: microphone bytes -> frames -> trim -> voice processing -> Opus -> the call.
var policy = new AdaptiveOpusPolicy();
var encoder = OpusCodecFactory.CreateEncoder(48_000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
OpusVoiceProfiles.Apply(encoder, policy.CurrentProfile);
var metricsA = new AudioQualityMetrics();
metricsA.BeginCall(encoder.Bitrate);
metricsB.BeginCall(encoder.Bitrate);
var microphone = new Pcm16FrameQueue(FrameSamples, 8);
var gain = new MicrophoneGain();
using var voiceProcessing = WebRtcApmBackend.CreateOrFallback();
var timeline = new AudioMediaTimeline();
timeline.BeginSession(continuingSession: false);

async Task SpeakAsync()
{
    var pcm = new short[FrameSamples];
    var input = new float[FrameSamples];
    var processed = new float[FrameSamples];
    var opus = new byte[AudioPackets.MaxOpusPayloadBytes];
    var callback = new byte[FrameSamples * 2];
    long sample = 0;
    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
    for (var frame = 0; frame < CallSeconds * 50 && await timer.WaitForNextTickAsync(); frame++)
    {
        for (var i = 0; i < FrameSamples; i++, sample++)
            BinaryPrimitives.WriteInt16LittleEndian(callback.AsSpan(i * 2),
                (short)(9000 * Math.Sin(2 * Math.PI * 440 * sample / 48_000.0)));
        // A device callback splits its buffer where it likes, odd byte counts included.
        microphone.Write(callback.AsSpan(0, 1001));
        microphone.Write(callback.AsSpan(1001));
        while (microphone.TryRead(pcm))
        {
            gain.Process(pcm);
            float peak = 0, sum = 0;
            for (var i = 0; i < FrameSamples; i++)
            {
                input[i] = pcm[i] / 32768f;
                peak = Math.Max(peak, Math.Abs(input[i]));
                sum += input[i] * input[i];
            }
            metricsA.RecordCapturedFrame(MathF.Sqrt(sum / FrameSamples), peak, 0);
            voiceProcessing.ProcessCapture(input.AsSpan(0, VoiceProcessingFormat.FrameSamples), processed.AsSpan(0, VoiceProcessingFormat.FrameSamples), 40);
            voiceProcessing.ProcessCapture(input.AsSpan(VoiceProcessingFormat.FrameSamples), processed.AsSpan(VoiceProcessingFormat.FrameSamples), 40);
            var length = encoder.Encode(processed, FrameSamples, opus, opus.Length);
            if (a.SendAudio(opus.AsSpan(0, length), timeline.AdvanceFrame(FrameSamples), FrameSamples, WireFlags.None))
                metricsA.RecordEncodedPacket(length);
            else
                metricsA.RecordAudioSendQueueDrop();
        }
    }
}

// B plays: jitter buffer -> drift correction -> limiter -> echo reference tap -> the WAV file; the reference that
// the tap keeps is what B's own voice processing cancels as echo.
async Task PlayAsync()
{
    var echoReference = new FloatFrameQueue(VoiceProcessingFormat.FrameSamples, 50);
    var playout = new RenderReferenceTapSampleProvider(
        new MasterLimiterSampleProvider(new AdaptiveDriftSampleProvider(jitterBuffer), metricsB), echoReference, metricsB);
    using var voiceProcessingB = WebRtcApmBackend.CreateOrFallback();
    using var wav = new WaveFileWriter(wavPath, new WaveFormat(48_000, 16, 1));
    var buffer = new float[FrameSamples];
    var reference = new float[VoiceProcessingFormat.FrameSamples];
    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
    for (var frame = 0; frame < CallSeconds * 50 && await timer.WaitForNextTickAsync(); frame++)
    {
        var read = playout.Read(buffer, 0, buffer.Length);
        wav.WriteSamples(buffer, 0, read);
        while (echoReference.TryRead(reference)) voiceProcessingB.ProcessReverse(reference);
    }
    metricsB.UpdatePeerPlayback(a.UserId, jitterBuffer.GetSnapshot());
}

// A shares its screen for the length of the call.
var screen = OperatingSystem.IsWindows()
    ? ScreenSources.GetScreens()[0]
    : new CaptureSource(false, "Xvfb screen", IntPtr.Zero, IntPtr.Zero, new RECT { Right = 1280, Bottom = 1024 });
a.SendShareStarted(screen.Name);
using (var sharing = new ScreenCaptureLoop(screen, 10, 720, () => a.CanSendVideo,
    (width, height, frameId, codec, flags, data) => a.SendVideoFrame(width, height, frameId, data, codec, flags)))
{
    a.VideoKeyframeRequested += sharing.ForceKeyframe;
    await Task.WhenAll(SpeakAsync(), PlayAsync());
}
a.SendShareStopped();
metricsA.EndCall();
metricsB.EndCall();

Console.WriteLine("A: " + AudioQualityMetrics.FormatLogLine(metricsA.Snapshot(), "server", a.CurrentAudioRoute.ToString(), a.PingMs));
Console.WriteLine("B: " + AudioQualityMetrics.FormatLogLine(metricsB.Snapshot(), "server", b.CurrentAudioRoute.ToString(), b.PingMs));
Console.WriteLine($"B received {Volatile.Read(ref framesAtB)} screen frames; A's voice is in {wavPath}.");
await a.DisposeAsync();
await b.DisposeAsync();
jitterBuffer.Dispose();
