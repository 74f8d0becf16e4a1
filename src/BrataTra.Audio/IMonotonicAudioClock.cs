/*
 * Declares a clock contract with one long reading named Now48k.
 */
namespace BrataTra.Audio;

public interface IMonotonicAudioClock {
    long Now48k { get; }
}
