/*
 * Maps receiver feedback to one of three Opus voice profiles and configures an encoder for it.
 * Classify picks a profile from loss, jitter and underruns in a single report; Observe adds
 * hysteresis, degrading after two consecutive worse reports and recovering one step after eight
 * consecutive better ones. Get and Apply turn the chosen profile into encoder settings.
 */
using System;

namespace BrataTra.Audio;

/// <summary>
/// Declaration order matters: Observe compares profiles numerically, so a larger value means a more
/// degraded link.
/// </summary>
public enum VoiceOpusProfile : byte
{
    Clean,
    Balanced,
    Resilient
}

/// <param name="LossPercent">Loss on the received stream, 0 through 100.</param>
/// <param name="JitterMilliseconds">Current receiver jitter estimate.</param>
/// <param name="NewBufferUnderruns">New receiver underruns since the prior report.</param>
public readonly record struct OpusNetworkFeedback(
    double LossPercent,
    double JitterMilliseconds,
    long NewBufferUnderruns);

/// <param name="Bitrate">Target bitrate in bits per second.</param>
/// <param name="ExpectedLossPercent">Loss tuning passed to Opus, 0 through 100.</param>
public readonly record struct OpusProfileSettings(
    int Bitrate,
    bool InbandFec,
    int ExpectedLossPercent,
    bool Dtx);

/// <remarks>
/// Degrades after two consecutive bad reports but recovers one step only after
/// eight consecutive good reports.
/// </remarks>
public sealed class AdaptiveOpusPolicy
{
    private const int DegradeReports = 2;
    private const int RecoverReports = 8;

    private int _degradeStreak;
    private int _recoverStreak;

    public VoiceOpusProfile CurrentProfile { get; private set; }

    /// <returns>True when the profile changed.</returns>
    public bool Observe(in OpusNetworkFeedback feedback)
    {
        var target = Classify(feedback);
        if (target > CurrentProfile)
        {
            _recoverStreak = 0;
            if (++_degradeStreak < DegradeReports) return false;
            _degradeStreak = 0;
            // Degradation jumps straight to the classified profile, so two consecutive reports
            // with 6% loss move Clean directly to Resilient.
            CurrentProfile = target;
            return true;
        }

        _degradeStreak = 0;
        // A report matching the current profile breaks the recovery streak, while any better
        // report counts, so a Balanced report while Resilient still counts toward recovery.
        if (target >= CurrentProfile)
        {
            _recoverStreak = 0;
            return false;
        }
        if (++_recoverStreak < RecoverReports) return false;
        _recoverStreak = 0;
        // Recovery moves one step only: from Resilient, eight better reports give Balanced and
        // eight more give Clean.
        CurrentProfile = CurrentProfile - 1;
        return true;
    }

    public void Reset(VoiceOpusProfile profile = VoiceOpusProfile.Clean)
    {
        CurrentProfile = profile;
        _degradeStreak = 0;
        _recoverStreak = 0;
    }

    public static VoiceOpusProfile Classify(in OpusNetworkFeedback feedback)
    {
        // Negative loss or jitter reads as zero, and any new underrun alone forces Resilient
        // regardless of loss and jitter.
        double loss = Math.Clamp(feedback.LossPercent, 0, 100);
        double jitter = Math.Max(0, feedback.JitterMilliseconds);

        if (feedback.NewBufferUnderruns > 0 || loss >= 5 || jitter >= 40)
            return VoiceOpusProfile.Resilient;
        if (loss >= 1 || jitter >= 20)
            return VoiceOpusProfile.Balanced;
        return VoiceOpusProfile.Clean;
    }
}

public static class OpusVoiceProfiles
{
    /// <summary>
    /// Undefined enum values throw rather than falling back to a default profile.
    /// </summary>
    public static OpusProfileSettings Get(VoiceOpusProfile profile) => profile switch
    {
        VoiceOpusProfile.Clean => new(
            Bitrate: 56_000,
            InbandFec: false,
            ExpectedLossPercent: 0,
            Dtx: false),
        VoiceOpusProfile.Balanced => new(
            Bitrate: 38_000,
            InbandFec: true,
            ExpectedLossPercent: 5,
            Dtx: true),
        VoiceOpusProfile.Resilient => new(
            Bitrate: 32_000,
            InbandFec: true,
            ExpectedLossPercent: 15,
            Dtx: true),
        _ => throw new ArgumentOutOfRangeException(nameof(profile))
    };

    /// <summary>Applies the complete voice encoder configuration for one profile.</summary>
    public static void Apply(Concentus.IOpusEncoder encoder, VoiceOpusProfile profile)
    {
        ArgumentNullException.ThrowIfNull(encoder);

        var settings = Get(profile);
        // Complexity, unconstrained VBR and the voice signal hint are the same for every profile;
        // only bitrate, FEC, loss tuning and DTX vary.
        encoder.Complexity = 10;
        encoder.UseVBR = true;
        encoder.UseConstrainedVBR = false;
        encoder.SignalType = Concentus.Enums.OpusSignal.OPUS_SIGNAL_VOICE;
        encoder.Bitrate = settings.Bitrate;
        encoder.UseInbandFEC = settings.InbandFec;
        encoder.PacketLossPercent = settings.ExpectedLossPercent;
        encoder.UseDTX = settings.Dtx;
    }
}
