/*
 * Integration tests that drive the example host and the editor host through the webhook and
 * scheduled-job paths, checking that assets imported from the library are refreshed into their
 * mapped media. Each test builds its own Hosts, imports assets by posting the PickAsync result to
 * fetchcf, and then alters library data with ChangeInLibraryAsync before it triggers a webhook or
 * a job. Webhook calls carry a Base64 HMAC-SHA256 signature of the body, and jobs are run by name
 * with their text result asserted.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Brariren.Example;
using Microsoft.Extensions.Configuration;

namespace Brariren.Optimizely.Plugin.Tests;

public class SyncTests
{
    /// <summary>
    /// Must equal the hosts' configured webhook secret, because the first test expects a body
    /// signed with it to be accepted.
    /// </summary>
    private const string Secret = "example-webhook-secret";
    /// <summary>
    /// Names only asset 101, so an accepted webhook can update at most one asset.
    /// </summary>
    private const string Updated = """{"event":{"action":"asset.updated","payload":[{"assetId":"101"}]}}""";
    /// <summary>
    /// The title plus the extension gives the media name "Harbour at noon.png" that the tests
    /// assert.
    /// </summary>
    private const string Renamed = """{"type":"Image","title":"Harbour at noon","filename":"harbour.png","extension":"png","createdAt":"2026-01-05T09:00:00Z","width":1600,"height":900}""";

    private static Task<HttpResponseMessage> PostWebhookAsync(Hosts hosts, string signature)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "api/brariren/webhooks") { Content = new StringContent(Updated, Encoding.UTF8, "application/json") };
        // A null signature omits the header, so the unsigned case can be tested.
        if (signature != null)
            request.Headers.Add("X-Brariren-Webhook-Signature", signature);
        return hosts.Example.CreateClient().SendAsync(request);
    }

    /// <summary>
    /// The signature is valid only for the exact bytes sent, which is why callers sign the same
    /// Updated constant that PostWebhookAsync posts.
    /// </summary>
    private static string Sign(string body, string secret) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));

    /// <summary>
    /// Returns the response text without checking the status code, so the assertions rely on the
    /// job's message alone.
    /// </summary>
    private static async Task<string> RunJobAsync(Hosts hosts, string name) =>
        await (await hosts.Editor.PostAsync($"/jobs?name={Uri.EscapeDataString(name)}", null)).Content.ReadAsStringAsync();

    [Fact]
    public async Task A_signed_asset_updated_webhook_refreshes_the_mapped_media_from_the_library()
    {
        using var hosts = new Hosts();
        // fetchcf replies with the new content id as plain text, which is used later to load the
        // media.
        var id = await (await hosts.PostAsync("api/brariren/fetchcf?parent=4", await hosts.PickAsync("101"))).Content.ReadAsStringAsync();
        await hosts.ChangeInLibraryAsync("101", Renamed);

        var response = await PostWebhookAsync(hosts, Sign(Updated, Secret));

        Assert.Equal("Updated 1 assets", await response.Content.ReadAsStringAsync());
        Assert.Equal("Harbour at noon.png", hosts.Content<ImageFile>(id).Name);
    }

    [Fact]
    public async Task Webhook_signatures_other_than_the_body_hmac_or_the_secret_itself_are_refused_with_400()
    {
        using var hosts = new Hosts();

        Assert.Equal(HttpStatusCode.BadRequest, (await PostWebhookAsync(hosts, Sign(Updated, "another-secret"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await PostWebhookAsync(hosts, "not base64!")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await PostWebhookAsync(hosts, null)).StatusCode);
        // The raw secret is accepted as a signature, but nothing was imported in this host, so
        // zero assets are updated.
        Assert.Equal("Updated 0 assets", await (await PostWebhookAsync(hosts, Secret)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Synchronize_updates_assets_changed_in_the_library_and_Force_updates_all()
    {
        using var hosts = new Hosts();
        var image = await (await hosts.PostAsync("api/brariren/fetchcf?parent=4", await hosts.PickAsync("101"))).Content.ReadAsStringAsync();
        await hosts.PostAsync("api/brariren/fetchcf", await hosts.PickAsync("201"));

        // This run happens before any library change, so both assets are found and none are
        // updated.
        var unchanged = await RunJobAsync(hosts, "Brariren - Synchronize assets");
        await hosts.ChangeInLibraryAsync("101", Renamed);
        var changed = await RunJobAsync(hosts, "Brariren - Synchronize assets");
        var forced = await RunJobAsync(hosts, "Brariren - Synchronize assets - Force");

        Assert.StartsWith("Job Complete. Found a total of 2 assets from Brariren, updated 0, 0 failed", unchanged);
        Assert.Contains("updated 1, 0 failed", changed);
        // The job result ends with the id of each updated item in parentheses.
        Assert.EndsWith($" ({image})", changed);
        Assert.Equal("Harbour at noon.png", hosts.Content<ImageFile>(image).Name);
        Assert.Contains("updated 2, 0 failed", forced);
    }

    [Fact]
    public async Task Synchronize_counts_an_asset_the_library_refuses_as_failed()
    {
        using var hosts = new Hosts();
        await hosts.PostAsync("api/brariren/fetchcf?parent=4", await hosts.PickAsync("101"));
        // After the token is replaced, the library answers with 401, and the asset is counted as
        // failed under its existing name "Harbour.png".
        hosts.Get<IConfiguration>()["Brariren:ApiToken"] = "revoked-token";

        var result = await RunJobAsync(hosts, "Brariren - Synchronize assets");

        Assert.Contains("updated 0, 1 failed", result);
        Assert.Contains("Error 1 - Harbour.png", result);
        Assert.Contains("GraphQL HTTP error 401", result);
    }
}
