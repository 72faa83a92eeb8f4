/*
 * Posts a fixed GraphQL asset query to the asset library's graphql endpoint and returns the parsed
 * response. The constructor works out the endpoint from the configured domain, adds a bearer token
 * when one is set, and adds two fixed headers to the HttpClient. The int and string overloads put
 * the ids, the query text and the permanent flag into a payload and pass it to the payload
 * overload. That overload serializes and posts the payload, and turns HTTP failures and GraphQL
 * errors into exceptions.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brariren.Optimizely.Plugin.Interfaces;
using static System.Linq.Enumerable;


namespace Brariren.Optimizely.Plugin.Services;

public sealed class BrarirenGraphService : IBrarirenGraphService
{
    private readonly HttpClient _http;

    private readonly static JsonSerializerOptions _jsonOpts = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IBrarirenSettings _settings;
    /// <summary>
    /// Fetches assets by id, aliases __typename as type, and pulls the fields for each asset kind
    /// through one fragment per kind. $permanent defaults to true and is passed to every
    /// downloadUrl field.
    /// </summary>
    public string Query = @"
    query AssetByIds($ids: [ID!]!, $permanent: Boolean = true) {
      assets(ids: $ids) {
        id
        externalId
        title
        description
        type: __typename
        creator { name }
        createdAt
        expiresAt
        modifiedAt
        alternativeText
        ...withMetadata
        ...onImage
        ...onDocument
        ...onFile
        ...onAudio
        ...onVideo
      }
    }

    fragment withMetadata on Asset {
      tags { value source }
      customMetadata {
        property { id name type { name } }
        ... on CustomMetadataValue { value }
        ... on CustomMetadataValues { values }
      }
      copyright { status notice }
      licenses { title text: license }
    }

    fragment onImage on Image {
      author
      filename
      extension
      size
      downloadUrl(permanent: $permanent)
      previewUrl
      dynamicPreviewUrl
      thumbnailUrl
      width
      height
      focalPoint
    }

    fragment onFile on File {
      author
      filename
      extension
      size
      downloadUrl(permanent: $permanent)
      icon: previewUrl
      dynamicPreviewUrl
      thumbnailUrl
    }

    fragment onDocument on Document {
      author
      filename
      extension
      size
      pageCount
      downloadUrl(permanent: $permanent)
      previewUrl
      dynamicPreviewUrl
      thumbnailUrl
    }

    fragment onAudio on Audio {
      author
      filename
      extension
      size
      downloadUrl(permanent: $permanent)
      previewUrl
      dynamicPreviewUrl
      thumbnailUrl
    }

    fragment onVideo on Video {
      author
      filename
      extension
      size
      downloadUrl(permanent: $permanent)
      previewUrl
      dynamicPreviewUrl
      thumbnailUrl
      width
      height
      duration
      bitrate
    }
    ";

    public BrarirenGraphService(HttpClient http, IBrarirenSettings options)
    {
        _http = http;
        _settings = options;

        if (string.IsNullOrWhiteSpace(_settings.Domain))
        {
            throw new ArgumentException("Appsettings Domain is required.");
        }

        var url = (_settings.Domain.StartsWith("http") ? "" : "https://")
            + (_settings.Domain.EndsWith("/") ? _settings.Domain : _settings.Domain + "/")
            + "graphql";

        // Only fills an empty BaseAddress, so a client that already has one keeps it; the empty
        // relative path in the POST resolves to this address.
        _http.BaseAddress ??= new Uri(url, UriKind.Absolute);

        if (!string.IsNullOrEmpty(_settings.ApiToken))
        {
            _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _settings.ApiToken);
        }

        _http.DefaultRequestHeaders.Add("X-Brariren-Beta", "enabled");
        _http.DefaultRequestHeaders.Add("X-Brariren-Development-Flags", "PUBLIC_API_DYNAMIC_CDN");
    }

    public BrarirenGraphService() { }

    public async Task<JsonDocument> GetAssetsAsync(
        IEnumerable<int> ids,
        bool permanent = true,
        CancellationToken ct = default)
    {
        var payload = new
        {
            operationName = "AssetByIds",
             // <-- Important: send the query text
            query = Query,
            variables = new { ids = ids.ToArray(), permanent }
        };

        return await GetAssetsAsync(payload, permanent, ct);
    }

    public async Task<JsonDocument> GetAssetsAsync(
        IEnumerable<string> ids,
        bool permanent = true,
        CancellationToken ct = default)
    {
        var payload = new
        {
            operationName = "AssetByIds",
             // <-- Important: send the query text
            query = Query,
            variables = new { ids = ids.ToArray(), permanent }
        };

        return await GetAssetsAsync(payload, permanent, ct);
    }

    /// <summary>
    /// The payload is dynamic, so Serialize is bound at runtime and the payload's actual type
    /// decides which properties are written. The caller owns the returned JsonDocument and must
    /// dispose it.
    /// </summary>
    public async Task<JsonDocument> GetAssetsAsync(
        dynamic payload,
        bool permanent = true,
        CancellationToken ct = default)
    {
        using var content = new StringContent(JsonSerializer.Serialize(payload, _jsonOpts), Encoding.UTF8, "application/json");

        using var resp = await _http.PostAsync("", content, ct);
        // The body is read before the status check so that the failure message can include it.
        var body = await resp.Content.ReadAsStringAsync(ct);

        // Surface HTTP failures early and include body for troubleshooting
        if (!resp.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"GraphQL HTTP error {(int)resp.StatusCode}: {resp.ReasonPhrase}. Body: {Truncate(body, 800)}");
        }

        // This parse is only used to look for errors and is disposed when the method exits; a body
        // that isn't valid JSON throws JsonException here.
        using var doc = JsonDocument.Parse(body);

        // Surface GraphQL errors even when HTTP 200
        if (doc.RootElement.TryGetProperty("errors", out var errors))
        {
            // An errors array becomes its string messages joined with " | ", and an entry without
            // a string message contributes its raw JSON. Any other errors value is used as raw
            // text. Example: messages A and B give "A | B".
            var message = errors.ValueKind == JsonValueKind.Array
                ? string.Join(" | ", errors.EnumerateArray()
                    .Select(e => e.GetPropertyOrDefault("message") ?? e.ToString()))
                : errors.ToString();

            // A GraphQL error ends the call here even when the HTTP status is 200; the
            // policy-failure text is swapped for a permission message.
            throw new InvalidOperationException("GraphQL returned: " + message.Replace("policy 'assets style guide' not fulfilled", "Permissions to the asset is missing"));
        }

        // Parsed again so the returned document doesn't depend on the one disposed above.
        return JsonDocument.Parse(body);
    }

    /// <summary>
    /// Example: with max 800, a 1,000-character body yields its first 800 characters plus "...";
    /// shorter strings come back unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "...";
}

public static class JsonElementExtensions
{
    /// <summary>
    /// Null when the property is missing or isn't a JSON string, so callers can fall back with ??.
    /// </summary>
    public static string? GetPropertyOrDefault(this JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
