// Stands in for the sign-in service (Identity Toolkit REST: accounts:signUp, accounts:signInWithPassword,
// accounts:update, accounts:lookup, accounts:sendOobCode, and the secure-token refresh route). Accounts
// are kept in accounts.json; tokens are unsigned three-part JWT-shaped strings whose payload "sub" is
// the uid. Mails are never sent: they are recorded in mails.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Stubs;

public static class SignInRoutes
{
    private const int TokenLifetimeSeconds = 3600;

    public static void Map(WebApplication app, StubStore store)
    {
        app.MapPost("/v1/accounts:signUp", (JsonObject body) => store.Update("accounts", accounts =>
        {
            var email = Str(body, "email");
            var password = Str(body, "password");
            if (email is null)
            {
                // No email: an anonymous account.
                return Session(NewAccount(accounts, null, null, anonymous: true));
            }

            if (Check(email, password) is { } invalid) return invalid;
            if (FindByEmail(accounts, email) is not null) return Error("EMAIL_EXISTS");
            return Session(NewAccount(accounts, email, password, anonymous: false));
        }));

        app.MapPost("/v1/accounts:signInWithPassword", (JsonObject body) => store.Update("accounts", accounts =>
        {
            var email = Str(body, "email");
            var password = Str(body, "password") ?? "";
            if (email is null || !email.Contains('@')) return Error("INVALID_EMAIL");
            var account = FindByEmail(accounts, email);
            if (account is null) return Error("EMAIL_NOT_FOUND");
            if (account["disabled"]?.GetValue<bool>() == true) return Error("USER_DISABLED");
            if (Str(account, "passwordHash") != Hash(password)) return Error("INVALID_PASSWORD");
            return Session(account);
        }));

        // Links an anonymous account to an email and password (the uid stays).
        app.MapPost("/v1/accounts:update", (JsonObject body) => store.Update("accounts", accounts =>
        {
            var account = FindByToken(accounts, Str(body, "idToken"));
            if (account is null) return Error("INVALID_ID_TOKEN");
            var email = Str(body, "email");
            var password = Str(body, "password");
            if (email is not null)
            {
                if (Check(email, password) is { } invalid) return invalid;
                var owner = FindByEmail(accounts, email);
                if (owner is not null && owner != account) return Error("EMAIL_EXISTS");
                account["email"] = email;
                account["emailVerified"] = false;
                account["anonymous"] = false;
            }
            if (password is not null) account["passwordHash"] = Hash(password);
            return Session(account);
        }));

        app.MapPost("/v1/accounts:lookup", (JsonObject body) => store.Read("accounts", accounts =>
        {
            var account = FindByToken(accounts, Str(body, "idToken"));
            if (account is null) return Error("INVALID_ID_TOKEN");
            // The users entry holds only localId, email and emailVerified, whereas the Identity
            // Toolkit lookup reply also carries fields such as providerUserInfo, createdAt and
            // lastLoginAt.
            return Results.Json(new JsonObject
            {
                ["users"] = new JsonArray(new JsonObject
                {
                    ["localId"] = Str(account, "uid"),
                    ["email"] = Str(account, "email"),
                    ["emailVerified"] = account["emailVerified"]?.GetValue<bool>() ?? false
                })
            });
        }));

        app.MapPost("/v1/accounts:sendOobCode", (JsonObject body) =>
        {
            var email = Str(body, "email") ?? "";
            RecordMail(store, Str(body, "requestType") ?? "oob", email, null);
            return Results.Json(new JsonObject { ["email"] = email });
        });

        app.MapPost("/v1/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var refreshToken = form["refresh_token"].ToString();
            return store.Update("accounts", accounts =>
            {
                var account = accounts.Select(a => a.Value as JsonObject)
                    .FirstOrDefault(a => a?["refreshTokens"] is JsonArray issued && issued.Any(t => (string?)t == refreshToken));
                // A wrong grant_type also gets INVALID_REFRESH_TOKEN here, where the secure-token
                // service answers INVALID_GRANT_TYPE. A disabled account is still refreshed here,
                // where the service answers USER_DISABLED.
                if (form["grant_type"] != "refresh_token" || account is null) return Error("INVALID_REFRESH_TOKEN");
                return Results.Json(new JsonObject
                {
                    ["id_token"] = IdToken(account),
                    ["refresh_token"] = refreshToken,
                    ["expires_in"] = TokenLifetimeSeconds.ToString(),
                    ["token_type"] = "Bearer",
                    ["user_id"] = Str(account, "uid")
                });
            });
        });

        // Test-only: marks an email verified, as following the (unsent) verification mail would.
        app.MapPost("/test/verifyEmail", (JsonObject body) => store.Update("accounts", accounts =>
        {
            var account = FindByEmail(accounts, Str(body, "email") ?? "");
            if (account is null) return Results.NotFound();
            account["emailVerified"] = true;
            return Results.Ok();
        }));
    }

    /// <summary>The uid named by a token this stand-in issued and that has not expired, or null.</summary>
    public static string? UidFromToken(StubStore store, string? token)
        => store.Read("accounts", accounts => Str(FindByToken(accounts, token), "uid"));

    public static JsonObject? AccountOf(StubStore store, string uid)
        => store.Read("accounts", accounts => accounts[uid]?.DeepClone() as JsonObject);

    public static void RecordMail(StubStore store, string kind, string email, string? uid)
        => store.Update("mails", mails =>
        {
            StubStore.List(mails, "sent").Add(new JsonObject
            {
                ["kind"] = kind,
                ["email"] = email,
                ["uid"] = uid,
                ["at"] = DateTimeOffset.UtcNow.ToString("O")
            });
            return 0;
        });

    public static bool DeleteAccount(StubStore store, string uid)
        => store.Update("accounts", accounts => accounts.Remove(uid));

    private static IResult? Check(string email, string? password)
    {
        if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@')) return Error("INVALID_EMAIL");
        if (password is null || password.Length < 6) return Error("WEAK_PASSWORD : Password should be at least 6 characters");
        return null;
    }

    private static JsonObject NewAccount(JsonObject accounts, string? email, string? password, bool anonymous)
    {
        var uid = Convert.ToHexString(RandomNumberGenerator.GetBytes(14)).ToLowerInvariant();
        var account = new JsonObject
        {
            ["uid"] = uid,
            ["email"] = email,
            ["passwordHash"] = password is null ? null : Hash(password),
            ["anonymous"] = anonymous,
            ["emailVerified"] = false,
            ["createdAt"] = DateTimeOffset.UtcNow.ToString("O")
        };
        accounts[uid] = account;
        return account;
    }

    /// <summary>A sign-in reply; each sign-in issues another refresh token for the account.</summary>
    private static IResult Session(JsonObject account)
    {
        var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        StubStore.List(account, "refreshTokens").Add(refreshToken);
        // Every reply carries the sign-up kind, including password sign-in and update. The service
        // answers signInWithPassword with identitytoolkit#VerifyPasswordResponse (plus registered)
        // and update with identitytoolkit#SetAccountInfoResponse.
        return Results.Json(new JsonObject
        {
            ["kind"] = "identitytoolkit#SignupNewUserResponse",
            ["localId"] = Str(account, "uid"),
            ["email"] = Str(account, "email") ?? "",
            ["idToken"] = IdToken(account),
            ["refreshToken"] = refreshToken,
            ["expiresIn"] = TokenLifetimeSeconds.ToString()
        });
    }

    private static string IdToken(JsonObject account)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The service's ID tokens are RS256-signed, with iss and aud naming the project. These
        // carry alg none, fixed iss and aud values, and a literal third part.
        var header = new JsonObject { ["alg"] = "none", ["typ"] = "JWT" };
        var payload = new JsonObject
        {
            ["iss"] = "local-sign-in-stub",
            ["aud"] = "local-sign-in-stub",
            ["sub"] = Str(account, "uid"),
            ["user_id"] = Str(account, "uid"),
            ["email"] = Str(account, "email"),
            ["email_verified"] = account["emailVerified"]?.GetValue<bool>() ?? false,
            ["iat"] = now,
            ["exp"] = now + TokenLifetimeSeconds
        };
        return Base64Url(header.ToJsonString()) + "." + Base64Url(payload.ToJsonString()) + ".unsigned";
    }

    private static JsonObject? FindByToken(JsonObject accounts, string? token)
    {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 3) return null;
        JsonObject? payload;
        try
        {
            var text = parts[1].Replace('-', '+').Replace('_', '/');
            text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            payload = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(text))) as JsonObject;
        }
        catch (Exception)
        {
            return null;
        }

        // Only the payload's sub and exp decide the match here, and the third part is never looked
        // at, whereas the service verifies the token's signature.
        var uid = payload?["sub"]?.GetValue<string>();
        var expires = payload?["exp"]?.GetValue<long>() ?? 0;
        if (uid is null || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return accounts[uid] as JsonObject;
    }

    private static JsonObject? FindByEmail(JsonObject accounts, string email)
        => accounts.Select(a => a.Value as JsonObject)
            .FirstOrDefault(a => a is not null && string.Equals(Str(a, "email"), email.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The service's error object also lists an errors array with message, domain and reason, while
    /// only code and message are given here.
    /// </summary>
    private static IResult Error(string message)
        => Results.Json(new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = 400, ["message"] = message }
        }, statusCode: 400);

    private static string Hash(string password)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static string Base64Url(string text)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static string? Str(JsonObject? node, string key)
        => node?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
