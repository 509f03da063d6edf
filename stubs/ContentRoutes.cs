// Stands in for the content functions (windowsGetContentVersion, windowsGetContentLessons,
// windowsGetContentOrdering, windowsGetContentQuestions, windowsGetContentProfiles and their V2 names,
// which answer the same shapes). It serves the stub's own small sample set in data/content/:
// version.json, lessons.json, questions/<subject>.json, profiles.json. Orderings and statistics are
// worked out from those files; each call served is logged in contentRequests.json. Env
// STUB_CONTENT_VERSION overrides the versionId; STUB_CONTENT_FAIL=1 makes every content function
// answer 503 (to show the program's error view).
using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Stubs;

public sealed class ContentRoutes
{
    private static readonly string[] Names =
    {
        "windowsGetContentVersion", "windowsGetContentLessons", "windowsGetContentOrdering",
        "windowsGetContentQuestions", "windowsGetContentProfiles"
    };

    private readonly string _folder;
    private readonly StubStore _store;

    public ContentRoutes(string folder, StubStore store)
    {
        _folder = folder;
        _store = store;
    }

    public bool Handles(string name) => Names.Contains(name.EndsWith("V2") ? name[..^2] : name);

    public IResult Answer(string name, JsonObject body)
    {
        if (Environment.GetEnvironmentVariable("STUB_CONTENT_FAIL") == "1")
        {
            return FunctionRoutes.Fail(503, "Content is unavailable", "unavailable");
        }

        var versionId = VersionId();
        var function = name.EndsWith("V2") ? name[..^2] : name;
        _store.Update("contentRequests", log =>
        {
            StubStore.List(log, "served").Add(new JsonObject
            {
                ["function"] = name,
                ["request"] = body.DeepClone(),
                ["at"] = DateTimeOffset.UtcNow.ToString("O")
            });
            return 0;
        });
        if (function != "windowsGetContentVersion" && SignInRoutes.Str(body, "versionId") != versionId)
        {
            return FunctionRoutes.Fail(404, "Unknown content version", "not_found");
        }

        switch (function)
        {
            case "windowsGetContentVersion":
                var version = Load("version.json");
                version["versionId"] = versionId;
                version["statistics"] = new JsonObject
                {
                    ["questionsCount"] = QuestionFiles().Sum(f => Documents(Load(f)).Count),
                    ["lessonsCount"] = Documents(Load("lessons.json")).Count,
                    ["imagesCount"] = 0,
                    ["testProfilesCount"] = Documents(Load("profiles.json")).Count
                };
                return FunctionRoutes.Ok(version);
            case "windowsGetContentLessons":
                var lessons = Load("lessons.json");
                lessons["documentCount"] = Documents(lessons).Count;
                return FunctionRoutes.Ok(lessons);
            case "windowsGetContentOrdering":
                // The order of a subject's lessons is their order in lessons.json.
                var subject = SignInRoutes.Str(body, "documentName") ?? "";
                var ids = Documents(Load("lessons.json")).OfType<JsonObject>()
                    .Where(d => SignInRoutes.Str(d["data"]?["content"] as JsonObject, "subject") == subject)
                    .Select(d => (JsonNode)JsonValue.Create(SignInRoutes.Str(d, "id"))!)
                    .ToArray();
                return FunctionRoutes.Ok(new JsonObject
                {
                    ["subject"] = subject,
                    ["lessonIds"] = new JsonArray(ids),
                    ["count"] = ids.Length
                });
            case "windowsGetContentQuestions":
                var file = Path.Combine("questions", (SignInRoutes.Str(body, "subject") ?? "") + ".json");
                if (!QuestionFiles().Contains(file)) return FunctionRoutes.Fail(404, "Unknown subject", "not_found");
                return FunctionRoutes.Ok(Load(file));
            default:
                return FunctionRoutes.Ok(Load("profiles.json"));
        }
    }

    private string VersionId()
        => Environment.GetEnvironmentVariable("STUB_CONTENT_VERSION") is { Length: > 0 } overridden
            ? overridden
            : SignInRoutes.Str(Load("version.json"), "versionId") ?? "";

    private IEnumerable<string> QuestionFiles()
        => Directory.EnumerateFiles(Path.Combine(_folder, "questions"), "*.json")
            .Select(f => Path.Combine("questions", Path.GetFileName(f)));

    private JsonObject Load(string relativePath)
        => JsonNode.Parse(File.ReadAllText(Path.Combine(_folder, relativePath))) as JsonObject ?? new JsonObject();

    private static JsonArray Documents(JsonObject collection) => collection["documents"] as JsonArray ?? new JsonArray();
}
