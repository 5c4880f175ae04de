using System.Net;
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Licensing;

public sealed class AuthBackendClientTests
{
    [Fact]
    public async Task Refused_device_activation_becomes_a_policy_denied_backend_error()
    {
        // The sign-in backend stand-in, on a free loopback port for the length of the test.
        await using var stub = AuthBackendStub.AuthBackendStub.Build(["--urls", "http://127.0.0.1:0"]);
        await stub.StartAsync();
        var client = new DesktopAuthBackendClientService(null, stub.Urls.First());

        var error = await Assert.ThrowsAsync<DesktopAuthBackendException>(() => client.ActivateDeviceLicenseAsync(
            new DeviceLicenseActivationRequest("proof", "dev_1", "inst_1", "key", "thumb", "-----BEGIN PUBLIC KEY-----", "1.0.0")));

        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
        Assert.Equal("denied_activation", error.PolicyDecision);
        Assert.Equal("v1/device-licenses/activate", error.RelativePath);
        Assert.Contains(error.ErrorDescription!, error.Message);
        await stub.StopAsync();
    }
}
