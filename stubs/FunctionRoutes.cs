// Stands in for the program's cloud functions (POST {FunctionsBaseUrl}/{name}): entitlement (a billing
// stand-in that answers unpaid unless a test sets it), devices with the 3-device limit, the user
// document, password-reset and verification mails (recorded, not sent), account deletion, feedback,
// session analytics, progress snapshot/push, and the MTS profile. Each works from the store files.
using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Stubs;

public static class FunctionRoutes
{
    public const int MaxDevices = 3;

    private static readonly string[] ProgressCategories = { "syllabus", "academicTests", "mts", "rc", "uav" };

    public static void Map(WebApplication app, StubStore store, ContentRoutes content)
    {
        app.MapPost("/{name}", async (string name, HttpRequest request) =>
        {
            var body = await ReadBody(request);
            if (content.Handles(name)) return content.Answer(name, body);
            if (name == "sendPasswordResetEmail")
            {
                var email = SignInRoutes.Str(body, "email") ?? "";
                SignInRoutes.RecordMail(store, "passwordReset", email, null);
                return Ok(new JsonObject());
            }

            var uid = SignInRoutes.UidFromToken(store, BearerToken(request));
            if (uid is null)
            {
                return Fail(401, "Unauthenticated", "unauthenticated");
            }

            return name switch
            {
                "windowsGetEntitlement" => Ok(new JsonObject
                {
                    ["hasFullAccess"] = store.Read("entitlements", e => e[uid]?.GetValue<bool>() ?? false)
                }),
                "registerDevice" => RegisterDevice(store, uid, body),
                "deactivateDevice" => DeactivateDevice(store, uid, body),
                "windowsListDevices" => ListDevices(store, uid, SignInRoutes.Str(body, "currentDeviceId")),
                "windowsUpsertUserDocument" => UpsertUserDocument(store, uid, body),
                "sendAccountVerificationEmail" => SendVerification(store, uid),
                "deleteUserAccount" => DeleteAccount(store, uid, body),
                "windowsSubmitFeedback" => Append(store, "feedback", uid, body),
                "windowsSubmitSessionAnalytics" => Append(store, "analytics", uid, body),
                "windowsGetProgressSnapshot" => ProgressSnapshot(store, uid, body),
                "windowsPushProgressBatch" => PushProgress(store, uid, body),
                "windowsGetMtsProfile" => MtsProfile(store),
                "fullTestSessionSync" => FullRunRoutes.Sync(store, uid, body),
                _ => Fail(404, $"Function {name} is not served by the stub", "not_found")
            };
        });

        // Test-only: sets the entitlement the billing stand-in answers for one uid.
        app.MapPost("/test/setEntitlement", (JsonObject body) => store.Update("entitlements", e =>
        {
            var uid = SignInRoutes.Str(body, "uid");
            if (uid is null) return Results.BadRequest();
            e[uid] = body["hasFullAccess"]?.GetValue<bool>() ?? false;
            return Results.Ok();
        }));
    }

    private static IResult RegisterDevice(StubStore store, string uid, JsonObject body)
    {
        var deviceId = SignInRoutes.Str(body, "deviceId");
        if (string.IsNullOrWhiteSpace(deviceId)) return Fail(400, "deviceId is required", "invalid_argument");
        return store.Update("devices", all =>
        {
            var devices = StubStore.Child(all, uid);
            var now = DateTimeOffset.UtcNow.ToString("O");
            var device = devices[deviceId] as JsonObject;
            var alreadyActive = device?["isActive"]?.GetValue<bool>() == true;
            var activeCount = ActiveCount(devices);
            if (!alreadyActive && activeCount >= MaxDevices)
            {
                return Ok(new JsonObject
                {
                    ["status"] = "limit_reached",
                    ["currentDeviceActive"] = false,
                    ["activeDeviceCount"] = activeCount,
                    ["maxDevices"] = MaxDevices
                });
            }

            device ??= new JsonObject { ["deviceId"] = deviceId, ["registeredAt"] = now };
            foreach (var key in new[] { "deviceName", "platform", "deviceModel", "osVersion", "appVersion" })
            {
                device[key] = SignInRoutes.Str(body, key);
            }
            device["isActive"] = true;
            device["lastActive"] = now;
            devices[deviceId] = device;
            return Ok(new JsonObject
            {
                ["status"] = alreadyActive ? "already_active" : "registered",
                ["currentDeviceActive"] = true,
                ["activeDeviceCount"] = ActiveCount(devices),
                ["maxDevices"] = MaxDevices
            });
        });
    }

    private static IResult DeactivateDevice(StubStore store, string uid, JsonObject body)
    {
        var deviceId = SignInRoutes.Str(body, "deviceId") ?? "";
        return store.Update("devices", all =>
        {
            var devices = StubStore.Child(all, uid);
            if (devices[deviceId] is not JsonObject device) return Fail(404, "Device not found", "not_found");
            device["isActive"] = false;
            device["deactivationReason"] = SignInRoutes.Str(body, "deactivationReason");
            device["deactivatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            return Ok(new JsonObject { ["activeDeviceCount"] = ActiveCount(devices), ["maxDevices"] = MaxDevices });
        });
    }

    private static IResult ListDevices(StubStore store, string uid, string? currentDeviceId)
        => store.Read("devices", all =>
        {
            var active = (all[uid] as JsonObject ?? new JsonObject())
                .Select(d => d.Value as JsonObject)
                .Where(d => d?["isActive"]?.GetValue<bool>() == true)
                .ToList();
            return Ok(new JsonObject
            {
                ["currentDeviceActive"] = active.Any(d => SignInRoutes.Str(d, "deviceId") == currentDeviceId),
                ["devices"] = new JsonArray(active.Select(d => (JsonNode)d!.DeepClone()).ToArray()),
                ["maxDevices"] = MaxDevices
            });
        });

    private static int ActiveCount(JsonObject devices)
        => devices.Count(d => d.Value?["isActive"]?.GetValue<bool>() == true);

    private static IResult UpsertUserDocument(StubStore store, string uid, JsonObject body)
        => store.Update("users", users =>
        {
            var user = StubStore.Child(users, uid);
            user["createdAt"] ??= DateTimeOffset.UtcNow.ToString("O");
            if (body["rootData"] is JsonObject rootData)
            {
                foreach (var (key, value) in rootData)
                {
                    user[key] = value?.DeepClone();
                }
            }
            user["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            return Ok(new JsonObject { ["operation"] = SignInRoutes.Str(body, "operation") });
        });

    private static IResult SendVerification(StubStore store, string uid)
    {
        var email = SignInRoutes.Str(SignInRoutes.AccountOf(store, uid), "email");
        if (email is null) return Fail(400, "The account has no email", "failed-precondition");
        SignInRoutes.RecordMail(store, "verifyEmail", email, uid);
        return Ok(new JsonObject());
    }

    private static IResult DeleteAccount(StubStore store, string uid, JsonObject body)
    {
        if (SignInRoutes.Str(body, "uid") is { } named && named != uid)
        {
            return Fail(403, "The token does not belong to this account", "permission-denied");
        }

        foreach (var file in new[] { "devices", "users", "progress", "entitlements", "fullRuns" })
        {
            store.Update(file, root => root.Remove(uid));
        }
        SignInRoutes.DeleteAccount(store, uid);
        return Ok(new JsonObject());
    }

    private static IResult Append(StubStore store, string file, string uid, JsonObject body)
        => store.Update(file, root =>
        {
            StubStore.List(root, "received").Add(new JsonObject
            {
                ["uid"] = uid,
                ["receivedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                ["body"] = body.DeepClone()
            });
            return Ok(new JsonObject());
        });

    private static IResult ProgressSnapshot(StubStore store, string uid, JsonObject body)
    {
        var reply = store.Read("progress", all =>
        {
            var progress = all[uid] as JsonObject ?? new JsonObject();
            var result = new JsonObject
            {
                ["metadata"] = progress["metadata"]?.DeepClone() ?? new JsonObject()
            };
            if (body["metadataOnly"]?.GetValue<bool>() == true) return result;
            foreach (var category in ProgressCategories)
            {
                var documents = progress[category] as JsonObject ?? new JsonObject();
                result[category] = new JsonArray(documents.Select(d => d.Value!.DeepClone()).ToArray());
            }
            return result;
        });
        if (body["includeFullSessions"]?.GetValue<bool>() == true)
        {
            reply["fullTestSessions"] = FullRunRoutes.AllSessions(store, uid);
        }
        return Ok(reply);
    }

    private static IResult PushProgress(StubStore store, string uid, JsonObject body)
        => store.Update("progress", all =>
        {
            var progress = StubStore.Child(all, uid);
            var rejected = new JsonArray();
            var accepted = new JsonObject();
            foreach (var (category, documents) in body["categories"] as JsonObject ?? new JsonObject())
            {
                if (!ProgressCategories.Contains(category) || documents is not JsonArray list)
                {
                    rejected.Add(category);
                    continue;
                }

                // Merged by the document's own id, so a resent document replaces the stored one.
                var stored = StubStore.Child(progress, category);
                foreach (var document in list.OfType<JsonObject>())
                {
                    stored[DocumentKey(document)] = document.DeepClone();
                }
                accepted[category] = list.Count;
            }

            if (body["updateMetadata"]?.GetValue<bool>() != false)
            {
                StubStore.Child(progress, "metadata")["lastSyncAt"] = DateTimeOffset.UtcNow.ToString("O");
            }
            return Ok(new JsonObject { ["accepted"] = accepted, ["rejectedCategories"] = rejected });
        });

    private static string DocumentKey(JsonObject document)
    {
        foreach (var key in new[] { "documentId", "testUUID", "sessionUUID", "sessionId", "id" })
        {
            if (SignInRoutes.Str(document, key) is { Length: > 0 } value) return value;
        }
        if (SignInRoutes.Str(document, "lessonId") is { } lessonId)
        {
            return (SignInRoutes.Str(document, "trackId") ?? "") + "/" + lessonId;
        }
        return document.ToJsonString();
    }

    /// <summary>Answers the MTS profile an operator placed in mtsProfile.json ({pointer, revision}), or none.</summary>
    private static IResult MtsProfile(StubStore store)
        => store.Read("mtsProfile", profile =>
        {
            if (profile["pointer"] is JsonObject pointer && profile["revision"] is JsonObject revision)
            {
                // A profile without expiresAt (data/mtsProfile.sample.json) is served as expiring in 30 days.
                var served = revision.DeepClone();
                if (served["profile"] is JsonObject body && body["expiresAt"] is null)
                    body["expiresAt"] = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
                return Ok(new JsonObject { ["status"] = "ok", ["pointer"] = pointer.DeepClone(), ["revision"] = served });
            }
            return Ok(new JsonObject { ["status"] = "ok", ["unusable"] = "no_active_profile" });
        });

    internal static async Task<JsonObject> ReadBody(HttpRequest request)
    {
        try
        {
            var node = await JsonNode.ParseAsync(request.Body);
            // A callable-style body carries the payload under "data".
            if (node is JsonObject { Count: 1 } wrapped && wrapped["data"] is JsonObject data) return data;
            return node as JsonObject ?? new JsonObject();
        }
        catch (Exception)
        {
            return new JsonObject();
        }
    }

    private static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : null;
    }

    internal static IResult Ok(JsonNode reply) => Results.Json(reply);

    internal static IResult Fail(int status, string message, string code)
        => Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["code"] = code } }, statusCode: status);
}
