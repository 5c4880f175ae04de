using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Capture;

public sealed class SignInTests
{
    [Fact]
    public async Task Browser_sign_in_against_the_backend_stand_in_signs_in_is_refused_a_licence_then_signs_out()
    {
        await using var stub = AuthBackendStub.AuthBackendStub.Build(["--urls", "http://127.0.0.1:0"]);
        await stub.StartAsync();
        var settingsDirectory = Directory.CreateTempSubdirectory("dallario-sign-in-").FullName;
        using var browser = new HttpClient();
        var backend = new DesktopAuthBackendClientService(null, stub.Urls.First());
        try
        {
            // Identity functions for both byte transforms, so the session is stored as is.
            var storage = new DesktopAuthSessionStorageService(settingsDirectory, bytes => bytes, bytes => bytes);
            // The "browser" opens the stand-in's page, which sends it on to the app's loopback callback.
            var launcher = new DesktopBrowserLauncherService(startInfo =>
            {
                _ = Task.Run(() => browser.GetAsync(startInfo.FileName));
                return null;
            });
            var workflow = new ResidentDesktopAuthWorkflowService(
                storage,
                null,
                null,
                backend,
                launcher,
                new HostRuntimeIdentity("default", "default", "test", 1, settingsDirectory),
                "Dallario.Capture",
                TimeSpan.FromSeconds(20));

            var signedIn = await workflow.StartSignInAsync();
            Assert.Equal(DesktopAuthStatus.Authenticated, signedIn.Status);
            Assert.Equal("Local stand-in account", storage.Load()?.AccountLabel);
            var proof = await workflow.RequestActivationProofAsync();
            Assert.NotNull(proof);

            // The stand-in refuses every device licence: a policy-denied backend error.
            var refused = await Assert.ThrowsAsync<DesktopAuthBackendException>(() => backend.ActivateDeviceLicenseAsync(
                new DeviceLicenseActivationRequest(proof.ActivationProof, "dev_1", "inst_1", "key", "thumb", "-----BEGIN PUBLIC KEY-----", "1.0.0")));
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Equal("denied_activation", refused.PolicyDecision);
            Assert.Equal("v1/device-licenses/activate", refused.RelativePath);
            Assert.Contains(refused.ErrorDescription!, refused.Message);

            var signedOut = await workflow.LogoutAsync();
            Assert.Equal(DesktopAuthStatus.Unauthenticated, signedOut.Status);
            Assert.Equal("Signed out.", signedOut.Message);
            // Logout also removes the stored session, so a later Load finds nothing.
            Assert.Null(storage.Load());
            Assert.Equal(DesktopAuthStatus.Unauthenticated, workflow.ResolveCurrentState().Status);
        }
        finally
        {
            await stub.StopAsync();
            // Runs even when an assertion fails, so the server stops and the temporary settings
            // directory is removed.
            Directory.Delete(settingsDirectory, recursive: true);
        }
    }

    [Fact]
    public async Task A_connection_reset_before_its_request_is_skipped_and_the_callback_still_arrives()
    {
        await using var lease = new DesktopAuthLoopbackListenerService().Start();
        // The wait starts before the stray connection arrives, so the listener is already
        // accepting when the reset comes.
        var wait = lease.WaitForCallbackAsync(TimeSpan.FromSeconds(20));
        using (var stray = new TcpClient())
        {
            await stray.ConnectAsync(lease.CallbackUri.Host, lease.CallbackUri.Port);
            // A zero-timeout linger makes disposal reset the connection instead of closing it
            // gracefully, so the listener sees a connection torn down before any request.
            stray.LingerState = new LingerOption(true, 0);
        }

        using var browser = new HttpClient();
        // The reply is awaited only after the callback. The listener must deliver the code and
        // still answer the browser with 200.
        var reply = browser.GetAsync(new Uri(lease.CallbackUri, "?callback_code=code-1"));
        Assert.Equal("code-1", (await wait).CallbackCode);
        Assert.Equal(HttpStatusCode.OK, (await reply).StatusCode);
    }
}
