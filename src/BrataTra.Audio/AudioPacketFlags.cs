/*
 * Defines bit flags carried with audio packets, currently only a talkspurt-start marker.
 */
namespace BrataTra.Audio;

[Flags]
public enum AudioPacketFlags : byte {
    None = 0,
    TalkspurtStart = 1 << 0,
}
