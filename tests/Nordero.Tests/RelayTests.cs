using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelroTia.Cloud;
using Xunit;

namespace Nordero.Tests;

/// <summary>Requests through the real connection helper, NorderoNet.exe beside BelroTia.Core.dll.</summary>
[Collection("Portal")]
public sealed class RelayTests
{
    [Fact]
    public async Task RequestsRoundTripThroughTheHelper()
    {
        await PortalFixture.SignedInAsync();
        var model = (await NorderoClient.Shared.GetMyFilesAsync()).First(f => f.Filename == "solitaire.3dm");
        var viewUrl = (await NorderoClient.Shared.GetFileAsync(model.Id)).ViewUrl;

        var download = await Relay.SendViaHelperAsync(new RawRequest { Url = viewUrl }, CancellationToken.None);
        Assert.Equal(200, download.Status);
        // The helper's body must match the client's direct download byte for byte.
        Assert.Equal(await NorderoClient.Shared.DownloadBytesAsync(viewUrl), download.Body);

        var refused = await Relay.SendViaHelperAsync(new RawRequest
        {
            Method = "POST", Url = NorderoClient.BaseUrl + "/api/connect/token",
            ContentType = "application/json", Body = Encoding.UTF8.GetBytes("{\"code\":\"unknown\"}"),
        }, CancellationToken.None);
        Assert.Equal((400, "The sign-in code isn't valid."), (refused.Status, JsonNode.Parse(refused.Text)["error"].Str));

        // Nothing listens on a port just given back: no answer at all is status 0.
        var unanswered = await Relay.SendViaHelperAsync(new RawRequest { Url = $"http://127.0.0.1:{PortalFixture.ClosedPort()}/" }, CancellationToken.None);
        Assert.Equal(0, unanswered.Status);
    }

    [Fact]
    public void OnlyAnAccessDeniedSocketErrorIsAFirewallBlock()
    {
        Assert.True(Relay.IsBlockedByFirewall(new HttpRequestException("x", new SocketException((int)SocketError.AccessDenied))));
        // A refused connection as the inner exception is not a block; only AccessDenied is.
        Assert.False(Relay.IsBlockedByFirewall(new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused))));
    }
}
