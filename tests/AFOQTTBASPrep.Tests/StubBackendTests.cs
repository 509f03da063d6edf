/*
 * A module initializer points the Firebase auth and functions settings at a loopback URL on a free
 * port before any test runs. The test then starts TestStub over a fresh temporary store directory.
 * It drives AuthService through sign-up, sign-out, a wrong and a right sign-in, and then builds
 * the functions gateway on a delegate that asks that same AuthService for tokens. Device,
 * feedback, entitlement and content calls go through the gateway. Finally the stub's feedback file
 * is read from disk to check that the entry was stored under the signed-in uid.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Stubs;

namespace AFOQTTBASPrep.Tests;

public class StubBackendTests
{
    /// <summary>
    /// Fixed once for the process from a free loopback port; the module initializer exports this
    /// same value for both the auth and the functions base URL.
    /// </summary>
    private static readonly string StubUrl = "http://127.0.0.1:" + FreePort();

    /// <summary>
    /// FirebaseInitializer resolves its settings once per process, so they point at the loopback stub
    /// before any test runs; no test in this process can reach the production hosts.
    /// </summary>
    [ModuleInitializer]
    internal static void PointTheProgramAtTheStub()
    {
        Environment.SetEnvironmentVariable("FIREBASE_AUTH_BASE_URL", StubUrl);
        Environment.SetEnvironmentVariable("FIREBASE_FUNCTIONS_BASE_URL", StubUrl);
        Environment.SetEnvironmentVariable("FIREBASE_WEB_API_KEY", "stub-key");
    }

    [Fact]
    public async Task AccountIsCreatedSignedInAndServedThroughTheStub()
    {
        var store = Path.Combine(Path.GetTempPath(), "stub-store-" + Guid.NewGuid().ToString("N"));
        // await using disposes the stub when the test ends; the store directory is new on every
        // run, so no accounts or feedback from an earlier run are present.
        await using var app = await TestStub.StartAsync(store);
        var auth = new AuthService(new AccountSessionTracker(), AuthService.CreateAuthHttpClient(),
            new Dictionary<string, string>(), new SessionWorkScheduler());
        // A unique address on every run, so sign-up never meets an existing account.
        var email = $"cadet-{Guid.NewGuid():N}@example.com";

        var created = await auth.SignUpWithEmailPasswordAsync(email, "correct-horse");
        Assert.True(created.IsSuccess, created.UserMessage);
        Assert.True(auth.IsSignedInWithEmail);
        var uid = auth.CurrentUid;
        await auth.SignOutAsync();

        // A wrong password comes back as a result carrying the error code invalid_password, not as
        // an exception.
        Assert.Equal("invalid_password", (await auth.SignInWithEmailPasswordAsync(email, "wrong-horse")).ErrorCode);
        Assert.True((await auth.SignInWithEmailPasswordAsync(email, "correct-horse")).IsSuccess);
        Assert.Equal(uid, auth.CurrentUid);

        // The gateway carries this account's token: its device is listed, feedback is kept under its
        // uid, the billing stand-in answers unpaid, and the content version is served.
        var gateway = new WindowsFunctionsGatewayService(WindowsFunctionsGatewayService.CreateHttpClient(),
            force => auth.GetValidIdTokenAsync(force), auth.Sessions);
        var device = new Dictionary<string, object> { ["deviceId"] = "device-1", ["deviceName"] = "Test PC" };
        Assert.True((await gateway.PostAsync("registerDevice", device, true, CancellationToken.None)).IsSuccess);
        var listed = await gateway.ListDevicesAsync("device-1");
        // currentDeviceActive is true because device-1 was registered just above and is the id
        // passed to the listing call.
        Assert.True(listed.Payload!.Value.GetProperty("currentDeviceActive").GetBoolean());
        var sent = await gateway.SubmitFeedbackAsync(new Dictionary<string, object> { ["feedbackId"] = "f-1", ["description"] = "typo" });
        Assert.True(sent.IsSuccess, sent.ErrorMessage);
        var entitlement = await gateway.GetEntitlementAsync(expectedUid: uid);
        Assert.False(entitlement.Payload!.Value.GetProperty("hasFullAccess").GetBoolean());
        var version = await gateway.GetContentVersionAsync();
        Assert.Equal("v2026_08_01_001", version.Payload!.Value.GetProperty("versionId").GetString());

        // Reads the stub's own store file, so the check covers what the stub persisted rather than
        // the gateway's reply; exactly one feedback entry must exist, with the uid from sign-up.
        var feedback = JsonNode.Parse(File.ReadAllText(Path.Combine(store, "feedback.json")))!["received"]!.AsArray();
        Assert.Equal(uid, (string?)Assert.Single(feedback)!["uid"]);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port; the port is read from the bound
    /// endpoint and the listener is stopped so the stub can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
