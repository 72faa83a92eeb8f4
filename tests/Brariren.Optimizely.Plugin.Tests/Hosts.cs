/*
 * Test helper: the asset library stand-in and the example host in memory, the host's HTTP clients
 * pointed at the library, and an editor's signed-in client.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Text;
using AssetLibrary.StandIn;
using Brariren.Optimizely.Plugin.Interfaces;
using EPiServer;
using EPiServer.Core;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brariren.Optimizely.Plugin.Tests;

public sealed class Hosts : IDisposable
{
    public Hosts(Dictionary<string, string> settings = null, Action<IServiceCollection> services = null)
    {
        Example = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(settings ?? []));
            builder.ConfigureServices(collection =>
            {
                // Every HttpClient the host's client factory creates sends its requests into the
                // in-memory Library server instead of the network, so the asset and file URLs the
                // add-on calls reach Library; Library.Server is first read when a handler is
                // built.
                collection.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => Library.Server.CreateHandler()));
                services?.Invoke(collection);
            });
        });
        Editor = Example.CreateClient();
        // Fixed Basic credentials make every request of this client an editor's; a client from
        // Example.CreateClient() without them is anonymous.
        Editor.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("editor:editor-password"u8.ToArray()));
    }

    public WebApplicationFactory<AssetLibraryServer> Library { get; } = new();
    public WebApplicationFactory<Program> Example { get; }
    public HttpClient Editor { get; }

    public T Get<T>() => Example.Services.GetRequiredService<T>();

    /// <summary>The picked-asset array the finder posts, as the library returns the asset.</summary>
    public async Task<string> PickAsync(string id)
    {
        // The single-element array is built around data.assets[0] of the library's answer for that
        // id; the raw text is taken before the JSON document is disposed.
        using var response = await Get<IBrarirenGraphService>().GetAssetsAsync([id]);
        return "[" + response.RootElement.GetProperty("data").GetProperty("assets")[0].GetRawText() + "]";
    }

    public Task<HttpResponseMessage> PostAsync(string url, string json) =>
        Editor.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));

    public T Content<T>(string id) where T : IContentData
    {
        // The id is the body an import returns; int.Parse throws if that body is not a number, and
        // when the content does not load as T the default of T is returned.
        Get<IContentLoader>().TryGet(new ContentReference(int.Parse(id)), out T content);
        return content;
    }

    /// <summary>Changes an asset in the library, which makes its modifiedAt now.</summary>
    public Task ChangeInLibraryAsync(string id, string record) =>
        Library.CreateClient().PutAsync($"/assets/{id}", new StringContent(record, Encoding.UTF8, "application/json"));

    /// <summary>
    /// Reads the width from the PNG header: an 8-byte signature, then the IHDR chunk's 4-byte
    /// length and 4-byte type, so the big-endian width sits at bytes 16 to 19; a stream shorter
    /// than 24 bytes throws.
    /// </summary>
    public static int PngWidth(MediaData media)
    {
        using var stream = media.BinaryData.OpenRead();
        var header = new byte[24];
        stream.ReadExactly(header);
        return BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
    }

    public void Dispose()
    {
        // Clients are disposed before the factories that serve them.
        Editor.Dispose();
        Example.Dispose();
        Library.Dispose();
    }
}
