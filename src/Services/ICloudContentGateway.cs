/*
 * Declares the content fetches of the functions gateway, each returning a GatewayResponse, the
 * nested type brought in by the static import of WindowsFunctionsGatewayService. Version lookups
 * take a channel, and one also takes a content level cap. The lesson, ordering, question and
 * profile fetches take the version id that a version lookup returned.
 */
using System.Threading;
using System.Threading.Tasks;
using static AFOQTTBASPrep.Services.WindowsFunctionsGatewayService;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// The content functions of the functions gateway: the published version and the lessons,
/// ordering, questions and profiles of one version.
/// </summary>
public interface ICloudContentGateway
{
    /// <summary>
    /// The channel defaults to "published" only here; the level and V2 lookups must always be given
    /// a channel.
    /// </summary>
    Task<GatewayResponse> GetContentVersionAsync(string channel = "published", CancellationToken cancellationToken = default);

    Task<GatewayResponse> GetContentLevelVersionAsync(string channel, int contentLevelMax, CancellationToken cancellationToken = default);

    Task<GatewayResponse> GetContentVersionV2Async(string channel, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every per-version fetch takes levelVersion, defaulting to false, after the cancellation
    /// token, so callers that set it must pass it by name or also pass a token.
    /// </summary>
    Task<GatewayResponse> GetContentQuestionsAsync(string versionId, string subject, CancellationToken cancellationToken = default, bool levelVersion = false);

    Task<GatewayResponse> GetContentLessonsAsync(string versionId, CancellationToken cancellationToken = default, bool levelVersion = false);

    Task<GatewayResponse> GetContentOrderingAsync(string versionId, string documentName, CancellationToken cancellationToken = default, bool levelVersion = false);

    Task<GatewayResponse> GetContentProfilesAsync(string versionId, CancellationToken cancellationToken = default, bool levelVersion = false);
}
