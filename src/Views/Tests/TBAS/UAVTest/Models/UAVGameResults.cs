/*
 * Plain data holder for one finished UAV session: the per-target records, the answer counts,
 * accuracy, mean reaction time, completion time and the two mode flags.
 */
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models
{
    public class UAVGameResults
    {
        public List<TargetData> TestData { get; set; }
        public int TotalQuestions { get; set; }
        public int CorrectAnswers { get; set; }
        public double AccuracyPercent { get; set; }
        public double AverageReactionTime { get; set; }
        public DateTime CompletedAt { get; set; }
        public bool WasHardMode { get; set; }
        public bool WasRapidFireMode { get; set; }
    }
}
