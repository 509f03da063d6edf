using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

/// <summary>
/// Represents performance data for a single target in the AFOQT UAV test
/// </summary>
public class TargetData
{
    /// <summary>
    /// Unique identifier for this target data entry
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; }
    
    /// <summary>
    /// Test session identifier to group related target data
    /// </summary>
    [JsonPropertyName("testSessionId")]
    public Guid TestSessionId { get; set; }
    
    /// <summary>
    /// Question number in the test sequence
    /// </summary>
    [JsonPropertyName("questionNumber")]
    public int QuestionNumber { get; set; }
    
    /// <summary>
    /// Direction the aircraft was traveling
    /// </summary>
    [JsonPropertyName("aircraftDirection")]
    public AircraftDirection AircraftDirection { get; set; }
    
    /// <summary>
    /// Which part of the aircraft the user was asked to find
    /// </summary>
    [JsonPropertyName("requestedTarget")]
    public RequestedTarget RequestedTarget { get; set; }
    
    /// <summary>
    /// Physical offset of the aircraft from center position
    /// </summary>
    [JsonPropertyName("offset")]
    public Offset Offset { get; set; }
    
    /// <summary>
    /// Index of the option selected by the user
    /// </summary>
    [JsonPropertyName("selectedIndex")]
    public int SelectedIndex { get; set; }
    
    /// <summary>
    /// Index of the correct option for this question
    /// </summary>
    [JsonPropertyName("correctIndex")]
    public int CorrectIndex { get; set; }
    
    /// <summary>
    /// Whether the user's answer was correct
    /// </summary>
    [JsonPropertyName("isCorrect")]
    public bool IsCorrect { get; set; }
    
    /// <summary>
    /// Time in seconds from question presentation to answer submission
    /// </summary>
    [JsonPropertyName("reactionTime")]
    public double ReactionTime { get; set; }
    
    /// <summary>
    /// UTC timestamp when the question was presented
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }
    
    /// <summary>
    /// User identifier (optional)
    /// </summary>
    [JsonPropertyName("userId")]
    public string? UserId { get; set; }
    
    /// <summary>
    /// Device information for analytics
    /// </summary>
    [JsonPropertyName("deviceInfo")]
    public string DeviceInfo { get; set; } = string.Empty;
    
    /// <summary>
    /// App version when this data was recorded
    /// </summary>
    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether this was recorded in practice mode
    /// </summary>
    [JsonPropertyName("isPracticeMode")]
    public bool IsPracticeMode { get; set; } = false;
    
    /// <summary>
    /// Whether this was recorded in Hard Difficulty mode (8 additional directions)
    /// </summary>
    [JsonPropertyName("difficultyIsHard")]
    public bool DifficultyIsHard { get; set; } = false;
    
    /// <summary>
    /// Constructor that sets default values
    /// </summary>
    public TargetData()
    {
        // Every new instance gets a fresh Id. Instances filled in by a deserializer are
        // constructed here first, and then any fields present in the data overwrite these values.
        Id = Guid.NewGuid();
        Timestamp = DateTime.UtcNow;
        // This records only the OS version number, for example "Windows 10.0.22631.0".
        DeviceInfo = GetDeviceInfo();
        AppVersion = GetAppVersion();
    }
    
    /// <summary>
    /// Gets basic device information for analytics
    /// </summary>
    private string GetDeviceInfo()
    {
        return $"Windows {Environment.OSVersion.Version}";
    }
    
    /// <summary>
    /// Gets the current app version
    /// </summary>
    private string GetAppVersion()
    {
        return AppVersionService.Instance.GetCurrentAppVersion();
    }
    
    /// <summary>
    /// Gets a formatted string representation for debugging
    /// </summary>
    public string GetSummary()
    {
        var result = IsCorrect ? "✓" : "✗";
        return $"Q{QuestionNumber}: {result} - {ReactionTime:F2}s - {AircraftDirection} → {RequestedTarget}";
    }
}

/// <summary>
/// Aggregates all target data from a test session for analysis
/// </summary>
public class UAVTestResult
{
    public Guid TestSessionId { get; set; }
    public int TotalQuestions { get; set; }
    public int CorrectAnswers { get; set; }
    /// <summary>
    /// This is computed on each read and never stored. For example, 7 correct out of 9 gives
    /// 77.77…%. With zero questions it returns 0 instead of dividing by zero.
    /// </summary>
    public double AccuracyPercent => TotalQuestions > 0 ? (CorrectAnswers * 100.0 / TotalQuestions) : 0;
    public double AverageReactionTime { get; set; }
    public double FastestReactionTime { get; set; }
    public double SlowestReactionTime { get; set; }
    public DateTime CompletedAt { get; set; }
    public double TotalDuration { get; set; }
    public bool WasHardMode { get; set; }
    public bool WasRapidFireMode { get; set; }
    
    /// <summary>
    /// Calculates average reaction time for correct targets only.
    /// Only includes reaction times from correctly identified targets.
    /// </summary>
    /// <param name="targetData">All target data to analyze</param>
    /// <returns>Average reaction time for correct targets, or 0 if no correct targets</returns>
    public static double CalculateAverageReactionTimeForCorrectTargets(IEnumerable<TargetData> targetData)
    {
        // A null or all-incorrect list returns 0, so a 0 average can mean either "no data" or "no
        // correct answers".
        if (targetData == null) return 0;
        
        var correctTargets = targetData.Where(target => target.IsCorrect).ToList();
        if (correctTargets.Count == 0) return 0;
        
        // Incorrect answers are excluded, so a fast wrong guess does not lower the average.
        return correctTargets.Average(target => target.ReactionTime);
    }

    /// <summary>
    /// Creates a UAV test result from target data array.
    /// Ensures the average reaction time is rounded to 2 decimal places.
    /// </summary>
    public static UAVTestResult CreateFromTargetData(List<TargetData> targetData)
    {
        // An empty or null list gives a result with default values, including an empty session
        // Guid and a zero accuracy.
        if (targetData == null || targetData.Count == 0)
        {
            return new UAVTestResult();
        }

        // Calculate average reaction time for correct targets only and round to 2 decimal places
        double rawAvgTime = CalculateAverageReactionTimeForCorrectTargets(targetData);
        // Rounding is away from zero at the midpoint, so 1.125 becomes 1.13 rather than the
        // banker's 1.12.
        double avgTime = Math.Round(rawAvgTime, 2, MidpointRounding.AwayFromZero);
        
        // The session id and hard-mode flag are taken from the first entry in list order. The
        // fastest and slowest times cover all answers, whether correct or incorrect.
        var result = new UAVTestResult
        {
            TestSessionId = targetData.First().TestSessionId,
            TotalQuestions = targetData.Count,
            CorrectAnswers = targetData.Count(t => t.IsCorrect),
            AverageReactionTime = avgTime,
            FastestReactionTime = targetData.Min(t => t.ReactionTime),
            SlowestReactionTime = targetData.Max(t => t.ReactionTime),
            CompletedAt = DateTime.Now,
            WasHardMode = targetData.First().DifficultyIsHard
        };
        
        // Calculate actual duration from first to last target timestamp
        var firstTarget = targetData.OrderBy(t => t.Timestamp).First();
        // Duration is measured between question presentation timestamps. A session with a single
        // question therefore reports 0 seconds.
        var lastTarget = targetData.OrderBy(t => t.Timestamp).Last();
        result.TotalDuration = (lastTarget.Timestamp - firstTarget.Timestamp).TotalSeconds;
        
        return result;
    }
}
