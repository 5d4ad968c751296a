/*
 * Declares the shared enumerations and the extension methods that read them: which channel an
 * earside covers, how signals are played, transducer flags, how an output maps to a transducer
 * type, regulator modes and states, and the vocal effort of a speech level. OutputType keeps an
 * output kind in its low values with a Masking flag at 0x100, and the OutputType helpers strip
 * that flag first through Output(). An output accepts a transducer only when the types match and
 * the transducer's flags contain every flag the output requires.
 */
using System;

namespace Common.Interfaces.Enums
{
    public enum Earside
    {
        /// <summary>
        /// Left and Right are fixed at 0 and 1 because they double as the channel indexes used by
        /// Includes and Index.
        /// </summary>
        Left = 0,
        Right = 1,
        /// <summary>
        /// Both, Binaural and All count as two-sided in IsBinaural; Single counts as one-sided and
        /// uses the first channel.
        /// </summary>
        Both,
        Binaural,
        Single,
        All
    }

    public static class EarsideExtensions
    {
        /// <summary>Whether the side index (0 left, 1 right) belongs to this earside; Single is the first channel.</summary>
        public static bool Includes(this Earside earside, int side)
        {
            // Any value other than Left, Right or Single, including Both, Binaural and All, covers
            // both channels; side indexes other than 0 and 1 are never included.
            switch (earside)
            {
                case Earside.Left:
                case Earside.Single:
                    return side == 0;
                case Earside.Right:
                    return side == 1;
                default:
                    return side == 0 || side == 1;
            }
        }

        /// <summary>
        /// Everything except Right maps to index 0, so Both or Binaural yield the left channel.
        /// </summary>
        public static int Index(this Earside earside) => earside == Earside.Right ? 1 : 0;

        public static bool IsBinaural(this Earside earside) => earside == Earside.Both || earside == Earside.Binaural || earside == Earside.All;
    }

    public enum SignalType
    {
        Tone = 0,
        /// <summary>
        /// Aliases share a numeric value, so they compare equal and a switch may list only one of
        /// them as a case.
        /// </summary>
        SinusLike = Tone,
        Narrowband = 1,
        NarrowbandNoise = Narrowband,
        Nbn = Narrowband,
        Mlb = 2,
        Swn = 3,
        Speech = 4,
        FaroFrapIgpd = 5,
        SynchronizedFaroFrapOld = 6,
        Silence = 7,
        /// <summary>
        /// The custom values lie outside 0 to 7; IsBroadband counts them as broadband because they
        /// are neither tone, narrowband nor silence.
        /// </summary>
        Custom1 = 100,
        TransducerCustom1 = 200
    }

    public static class SignalTypeExtensions
    {
        /// <summary>Tone and narrowband noise have a frequency; the other signals are played as a whole.</summary>
        public static bool IsFrequencyDependent(this SignalType signal) => signal == SignalType.Tone || signal == SignalType.Narrowband;

        public static bool IsSilent(this SignalType signal) => signal == SignalType.Silence;

        /// <summary>
        /// True for every signal that is neither frequency dependent nor silence, for example Mlb,
        /// Speech and the custom values.
        /// </summary>
        public static bool IsBroadband(this SignalType signal) => !signal.IsFrequencyDependent() && !signal.IsSilent();

        public static bool CanPlay(this SignalType signal) => !signal.IsSilent();
    }

    [Flags]
    public enum CustomSignalType
    {
        None = 0,
        Transducer = 1
    }

    public enum AudStandard
    {
        DIN,
        IEC,
        ISO389_1
    }

    public enum TransducerType
    {
        Undefined,
        Air,
        Bone,
        FieldTransducer
    }

    public enum TransducerSubType
    {
        Default,
        Insert
    }

    /// <summary>
    /// Bits combine, for example Mono | Amplified gives 5.
    /// </summary>
    [Flags]
    public enum TransducerFlags
    {
        None = 0,
        Mono = 1,
        Adaptation = 2,
        Amplified = 4
    }

    public static class TransducerExtensions
    {
        /// <summary>
        /// Returns None for every transducer type.
        /// </summary>
        public static TransducerFlags DefaultFlags(this TransducerType type) => TransducerFlags.None;

        public static bool IsMono(this TransducerFlags flags) => (flags & TransducerFlags.Mono) != 0;

        /// <summary>An adaptation uses the calibration of the transducer it adapts.</summary>
        public static bool CanCalibrate(this TransducerFlags flags) => (flags & TransducerFlags.Adaptation) == 0;

        /// <summary>
        /// True when flags holds every bit of required: Amplified (4) passes a required Amplified,
        /// while Mono (1) fails it; a required None always passes.
        /// </summary>
        public static bool CompatibleFlags(this TransducerFlags flags, TransducerFlags required) => (flags & required) == required;
    }

    /// <summary>The audiometer's outputs; Masking marks the masking channel of an output.</summary>
    [Flags]
    public enum OutputType
    {
        None = 0,
        Air = 1,
        Air2 = 2,
        /// <summary>
        /// The kinds are plain numbers rather than single bits, and Bone (3) equals Air | Air2, so
        /// only Masking can be tested as a flag.
        /// </summary>
        Bone = 3,
        FreeField = 4,
        FreeField2 = 5,
        LineOut = 6,
        /// <summary>
        /// Masking sits above all kind values, so it can be ORed on and stripped again by Output().
        /// </summary>
        Masking = 0x100
    }

    public static class OutputTypeExtensions
    {
        /// <summary>
        /// Clears the Masking bit: Air | Masking (0x101) gives Air (1).
        /// </summary>
        public static OutputType Output(this OutputType output) => output & ~OutputType.Masking;

        public static TransducerType TransducerType(this OutputType output)
        {
            // Switching on the stripped kind gives the masking channel of an output the same
            // transducer type as the output itself.
            switch (output.Output())
            {
                case OutputType.Air:
                case OutputType.Air2:
                    return Enums.TransducerType.Air;
                case OutputType.Bone:
                    return Enums.TransducerType.Bone;
                case OutputType.FreeField:
                case OutputType.FreeField2:
                    return Enums.TransducerType.FieldTransducer;
                default:
                    // None and LineOut, and any other value, have no transducer.
                    return Enums.TransducerType.Undefined;
            }
        }

        public static bool IsTransducer(this OutputType output) => output.TransducerType() != Enums.TransducerType.Undefined;

        /// <summary>The second free field output drives an amplified speaker.</summary>
        public static TransducerFlags TransducerFlags(this OutputType output)
            => output.Output() == OutputType.FreeField2 ? Enums.TransducerFlags.Amplified : output.TransducerType().DefaultFlags();

        /// <summary>0 for the first, 1 for the second output of a transducer type.</summary>
        public static int OutputIndex(this OutputType output) => output.Output() == OutputType.Air2 || output.Output() == OutputType.FreeField2 ? 1 : 0;

        /// <summary>
        /// The output must take transducers at all and the type must match exactly; Undefined is
        /// rejected through IsTransducer.
        /// </summary>
        public static bool CanAssignTransducer(this OutputType output, TransducerType type)
            => output.IsTransducer() && output.TransducerType() == type;

        /// <summary>
        /// Adds the flag check: only FreeField2 requires Amplified, and every other output requires
        /// None, so for them a matching type is enough.
        /// </summary>
        public static bool CanAssignTransducer(this OutputType output, TransducerType type, TransducerFlags flags)
            => output.CanAssignTransducer(type) && flags.CompatibleFlags(output.TransducerFlags());
    }

    public enum AudioMode
    {
        SignalDependentGain,
        SignalDependentLevel
    }

    public static class AudioModeExtensions
    {
        /// <summary>Levels of the signal dependent level mode are in dB SPL, those of the gain mode in dB HL.</summary>
        public static bool IsSPL(this AudioMode mode) => mode == AudioMode.SignalDependentLevel;
    }

    public enum SpeechEqType
    {
        Disabled,
        FreeField,
        DiffuseField
    }

    public enum ModuleId
    {
        SuiteRem,
        SuiteHit
    }

    /// <summary>
    /// None is passive but not active, Passive and Regulated are both, and ActiveRegulation,
    /// ActivePlayAndGain and BackPlay are active only.
    /// </summary>
    public enum LevelRegulatorMode
    {
        None,
        Passive,
        Regulated,
        ActiveRegulation,
        ActivePlayAndGain,
        BackPlay
    }

    public static class LevelRegulatorModeExtensions
    {
        /// <summary>Every mode but None runs the measuring branch, the passive ones too.</summary>
        public static bool IsActive(this LevelRegulatorMode mode) => mode != LevelRegulatorMode.None;

        /// <summary>Modes that measure without regulating the signal.</summary>
        public static bool IsPassive(this LevelRegulatorMode mode)
            => mode == LevelRegulatorMode.None || mode == LevelRegulatorMode.Passive || mode == LevelRegulatorMode.Regulated;
    }

    public enum RegulationState
    {
        None,
        Stopped,
        AdujstingStart,
        AdujstingRegulating,
        Measuring,
        /// <summary>
        /// LevelReached, TooMuchNoise and ProbeOverload are the states that Error() reports.
        /// </summary>
        LevelReached,
        TooMuchNoise,
        ProbeOverload,
        Ready,
        Finished
    }

    public static class RegulationStateExtensions
    {
        /// <summary>The states that stop the regulation with the signal at its minimum.</summary>
        public static bool Error(this RegulationState state)
            => state == RegulationState.LevelReached || state == RegulationState.TooMuchNoise || state == RegulationState.ProbeOverload;
    }

    public enum RegulationProcessState
    {
        None,
        WaitingForNewRms,
        WaitingForStablePeriod,
        WaitingForMeasurement,
        DeterminateTarget,
        MeasuredTooLow,
        MeasuredTooHigh,
        NoiseFloorOk,
        Measuring,
        Running,
        Finished
    }

    public enum WeightingType
    {
        None,
        A,
        C
    }

    public enum RemHitCalibrationType
    {
        BTE,
        ITE
    }

    public enum VocalEffortType
    {
        Normal,
        Custom,
        Raised,
        Raised60,
        Raised70,
        Shout
    }

    public static class VocalEffortTypeExtensions
    {
        /// <summary>
        /// Widens the integer and uses the double thresholds, so 70 gives Raised60.
        /// </summary>
        public static VocalEffortType ToVocalEffortType(this int level) => ((double)level).ToVocalEffortType();

        /// <summary>
        /// The vocal effort of a speech level in dB SPL, split halfway between the ANSI S3.5 effort levels
        /// (normal 62.4, raised 68.3, loud 74.9, shout 82.3 dB).
        /// </summary>
        public static VocalEffortType ToVocalEffortType(this double level)
        {
            // The thresholds are midpoints of adjacent effort levels: (62.4 + 68.3) / 2 = 65.35,
            // (68.3 + 74.9) / 2 = 71.6 and (74.9 + 82.3) / 2 = 78.6.
            if (level < 65.35)
                return VocalEffortType.Normal;
            // Raised and Custom are never returned; levels from 65.35 up to below 71.6 give
            // Raised60.
            if (level < 71.6)
                return VocalEffortType.Raised60;
            // 78.6 and above gives Shout; NaN fails every comparison and also ends at Shout.
            return level < 78.6 ? VocalEffortType.Raised70 : VocalEffortType.Shout;
        }
    }
}
