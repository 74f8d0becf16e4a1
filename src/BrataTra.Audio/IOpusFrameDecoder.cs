/*
 * Declares an Opus frame decoder contract that decodes a packet, optionally as FEC, into float PCM
 * and can reset its state.
 */
using Concentus;
using Concentus.Enums;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;

namespace BrataTra.Audio;

public interface IOpusFrameDecoder : IDisposable {
    int Decode(ReadOnlySpan<byte> packet, Span<float> pcm, int frameSamples, bool decodeFec);
    void ResetState();
}
