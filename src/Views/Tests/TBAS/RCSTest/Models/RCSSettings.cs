/*
 * Holds the RCS settings as one shared instance whose duration, training mode and controller type
 * are read from and written to UserSettingsService each time, with nothing cached here. Every read
 * checks the stored value: duration is clamped to 90–600 seconds, and strings that don't parse
 * fall back to ATT and Keyboard. Helpers step the duration by 30 seconds, cycle the training mode,
 * format the timer text and map a mode to its passing score.
 */
using AFOQTTBASPrep.Services;
using System;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models
{
    public sealed class RCSSettings
    {
        private const int MinDurationSeconds = 90;
        private const int MaxDurationSeconds = 600;
        private const int DurationStepSeconds = 30;

        /// <summary>
        /// The private constructor together with this property makes Instance the only object of
        /// the type.
        /// </summary>
        public static RCSSettings Instance { get; } = new();

        private RCSSettings()
        {
        }

        public int MinPassingScoreCombo => 30;
        public int MinPassingScoreHTT => 60;
        public int MinPassingScoreATT => 50;
        public int TargetBiasRatioLimit => DurationStepSeconds;

        public int DurationSeconds
        {
            // Clamping on read covers stored values that are out of range: a stored 45 reads as 90
            // and a stored 900 reads as 600.
            get => Math.Clamp(UserSettingsService.Instance.RCSDurationSeconds, MinDurationSeconds, MaxDurationSeconds);
            set => UserSettingsService.Instance.RCSDurationSeconds = Math.Clamp(value, MinDurationSeconds, MaxDurationSeconds);
        }

        public RCTrainingMode TrainingMode
        {
            // A missing or unrecognized stored string yields ATT instead of throwing.
            get => Enum.TryParse<RCTrainingMode>(UserSettingsService.Instance.RCSTrainingMode, out var parsed)
                ? parsed
                : RCTrainingMode.ATT;
            set => UserSettingsService.Instance.RCSTrainingMode = value.ToString();
        }

        public RCSControllerType ControllerType
        {
            get => Enum.TryParse<RCSControllerType>(UserSettingsService.Instance.RCSControllerType, out var parsed)
                ? parsed
                : RCSControllerType.Keyboard;
            set => UserSettingsService.Instance.RCSControllerType = value.ToString();
        }

        /// <summary>
        /// The order is ATT, HTT, Combo, Full, then back to ATT. Any other value also restarts at
        /// ATT.
        /// </summary>
        public void CycleTrainingMode()
        {
            TrainingMode = TrainingMode switch
            {
                RCTrainingMode.ATT => RCTrainingMode.HTT,
                RCTrainingMode.HTT => RCTrainingMode.Combo,
                RCTrainingMode.Combo => RCTrainingMode.Full,
                _ => RCTrainingMode.ATT
            };
        }

        public void IncreaseDuration()
        {
            // At the 600 ceiling the step is absorbed: 600 + 30 clamps back to 600. Likewise, 90 −
            // 30 stays 90 in DecreaseDuration.
            DurationSeconds = Math.Clamp(DurationSeconds + DurationStepSeconds, MinDurationSeconds, MaxDurationSeconds);
        }

        public void DecreaseDuration()
        {
            DurationSeconds = Math.Clamp(DurationSeconds - DurationStepSeconds, MinDurationSeconds, MaxDurationSeconds);
        }

        public string GetTimerDisplayText()
        {
            // Shows minutes and seconds with two digits each. For example, 150 seconds gives
            // "02:30" and 600 gives "10:00".
            var totalSeconds = DurationSeconds;
            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;
            return $"{minutes:00}:{seconds:00}";
        }

        public int GetPassingThreshold(RCTrainingMode mode)
        {
            // Full shares the Combo threshold of 30. HTT needs 60, and ATT or any other mode needs
            // 50.
            return mode switch
            {
                RCTrainingMode.Combo => MinPassingScoreCombo,
                RCTrainingMode.HTT => MinPassingScoreHTT,
                RCTrainingMode.Full => MinPassingScoreCombo,
                _ => MinPassingScoreATT
            };
        }
    }
}
