/*
 * Asks the Windows functions gateway for the "testing" content channel's version and reports
 * whether it is newer than the caller's version. Fields read from the payload are checked for
 * kind, so a missing or mistyped versionId, displayName or statistics count becomes null or zero
 * instead of an error. Any failure returns null, except cancellation, which reaches the caller.
 */
using System.Text.Json;

namespace AFOQTTBASPrep.Services
{
    public sealed class TestingDatabaseService
    {
        private const string TestingChannel = "testing";

        public static TestingDatabaseService Instance => Singleton.Value;

        private TestingDatabaseService()
        {
        }

        public async Task<CloudUpdateCheckResult?> CheckForTestingDatabaseAsync(string currentVersion, CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await WindowsFunctionsGatewayService.Instance.GetContentVersionAsync(TestingChannel, cancellationToken).ConfigureAwait(false);
                // A failed gateway call or an empty payload means there is no result.
                if (!response.IsSuccess || response.Payload == null)
                    return null;

                var payload = response.Payload.Value;
                var testingVersion = ReadString(payload, "versionId");
                if (string.IsNullOrWhiteSpace(testingVersion))
                    return null;

                // Without "statistics" this stays a default JsonElement (ValueKind Undefined), and
                // ReadStatisticsInt turns every count into 0.
                var statistics = payload.TryGetProperty("statistics", out var statisticsElement)
                    ? statisticsElement
                    : default;

                var isUpdateAvailable = IsTestingVersionDifferent(testingVersion, currentVersion);

                return new CloudUpdateCheckResult
                {
                    CurrentVersion = currentVersion,
                    LatestVersion = testingVersion,
                    DisplayName = ReadString(payload, "displayName") ?? "Testing Database",
                    Channel = TestingChannel,
                    IsUpdateAvailable = isUpdateAvailable,
                    QuestionCount = ReadStatisticsInt(statistics, "questionsCount", "totalQuestions"),
                    LessonCount = ReadStatisticsInt(statistics, "lessonsCount", "totalLessons"),
                    ImageCount = ReadStatisticsInt(statistics, "imagesCount", "totalAssets", "assetsCount"),
                    ProfileCount = ReadStatisticsInt(statistics, "testProfilesCount", "totalProfiles", "profilesCount")
                };
            }
            catch (OperationCanceledException)
            {
                // Rethrown so callers can tell a cancellation apart from a failed check.
                throw;
            }
            catch (Exception)
            {
                // Any other error gives null; for example, a payload that is not a JSON object
                // makes TryGetProperty throw.
                return null;
            }
        }

        /// <summary>
        /// Reports true only when the testing version is newer; equal versions report false.
        /// </summary>
        public bool IsTestingVersionDifferent(string testingVersion, string currentVersion)
        {
            // A blank testing version is never reported as an update.
            if (string.IsNullOrWhiteSpace(testingVersion))
                return false;

            if (DatabaseVersionConfig.AreEqual(testingVersion, currentVersion))
                return false;

            return DatabaseVersionConfig.IsNewer(testingVersion, currentVersion);
        }

        /// <summary>
        /// Returns null for a non-object payload, a missing property or a non-string value such as
        /// a number.
        /// </summary>
        private static string? ReadString(JsonElement payload, string propertyName)
        {
            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty(propertyName, out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }

            return null;
        }

        /// <summary>
        /// The first name that holds a usable int wins, either a JSON number or a numeric string.
        /// For {"questionsCount": "abc", "totalQuestions": 120}, the first name is skipped and 120
        /// is returned. A non-integer such as 3.5 is also skipped.
        /// </summary>
        private static int ReadStatisticsInt(JsonElement statistics, params string[] propertyNames)
        {
            if (statistics.ValueKind != JsonValueKind.Object)
                return 0;

            foreach (var propertyName in propertyNames)
            {
                if (!statistics.TryGetProperty(propertyName, out var value))
                    continue;

                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var intValue))
                    return intValue;

                if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsedValue))
                    return parsedValue;
            }

            return 0;
        }

        private static readonly Lazy<TestingDatabaseService> Singleton = new(() => new TestingDatabaseService());
    }
}
