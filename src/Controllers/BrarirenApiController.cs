/*
 * Exposes HTTP endpoints that bring Brariren assets into Optimizely. Two editor endpoints take an
 * asset picked in the browser, check its extension and the plugin configuration, and hand it to
 * the asset service. A webhook endpoint refreshes assets that were already imported. It checks a
 * signature against the configured secret, maps each asset id to existing media through the
 * identity mapping service, fetches the asset again from the graph service and passes it to the
 * asset service for update. Failures come back as plain-text bodies, with a 400, 415 or 500 status
 * set on the response before the content result is returned.
 */
using EPiServer;
using EPiServer.Blobs;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Shell.Configuration;
using EPiServer.Web;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Models;
using Brariren.Optimizely.Plugin.Services;
using Brariren.Optimizely.Plugin.Tinymce;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;


namespace Brariren.Optimizely.Plugin.Controllers;

/// <summary>
/// The primary constructor supplies the dependencies, and each is copied to a readonly field below
/// except configuration, which is read only while the fields are initialized.
/// </summary>
[ApiController]
public class BrarirenApiController(
    IBrarirenSettings brarirenSettings, IContentLoader contentLoader,
    IBrarirenTinyMceTemplateResolver brarirenTinyMceTemplateResolver,
    IBrarirenAssetService brarirenAssetService,
    IBrarirenGraphService brarirenGraphService,
    IConfiguration configuration,
    IdentityMappingService identityMappingService,
    ILogger<BrarirenApiController> logger) : Controller
{
    private readonly IBrarirenTinyMceTemplateResolver _brarirenTinyMceTemplateResolver = brarirenTinyMceTemplateResolver;
    private readonly IBrarirenSettings _brarirenSettings = brarirenSettings;
    private readonly IContentLoader _contentLoader = contentLoader;
    private readonly ILogger _logger = logger;
    /// <summary>
    /// Only the text "true", in any letter case, turns permanent URLs on; a missing key or any
    /// other value leaves the flag false. The webhook passes this flag to the graph service when it
    /// fetches assets again.
    /// </summary>
    private readonly bool _permanentUrl = configuration["Brariren:PermanentDownloadUrls"]?.ToLower() is "true";
    /// <summary>
    /// When this key is missing, ValidateSignature rejects every webhook with a 400.
    /// </summary>
    private readonly string _webhookSecret = configuration["Brariren:WebhookSecret"];
    private readonly IBrarirenAssetService _brarirenAssetService = brarirenAssetService;
    private readonly IBrarirenGraphService _brarirenGraphService = brarirenGraphService;
    private readonly IdentityMappingService _identityMappingService = identityMappingService;

    [HttpPost("api/brariren/webhooks")]
    public async Task<ContentResult> Webhooks()
    {
        _logger.LogInformation("Webhooks: init");
        try
        {
            // Buffering lets the body be read here and rewound, so anything that reads the request
            // after this action still sees the full stream; leaveOpen stops the reader's disposal
            // from closing that stream.
            HttpContext.Request.EnableBuffering();
            using var reader = new StreamReader(HttpContext.Request.Body, Encoding.UTF8,
                detectEncodingFromByteOrderMarks: false, leaveOpen: true);
            var rawBody = await reader.ReadToEndAsync();
            HttpContext.Request.Body.Position = 0;

            _logger.LogInformation($"Webhook received, body length: {rawBody.Length}");

            var headerSig = HttpContext.Request.Headers["X-Brariren-Webhook-Signature"].FirstOrDefault();

            // The check runs on the exact text read above, before any parsing, so a payload with a
            // bad or absent signature header is never deserialized.
            if (ValidateSignature(rawBody, headerSig, _webhookSecret) is false)
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                _logger.LogWarning($"X-Brariren-Webhook-Signature is not valid. Signature: {headerSig}");
                return Content("X-Brariren-Webhook-Signature is not valid", "text/plain");
            }

            BrarirenWebhookRequest webhookRequest = null;
            try
            {
                // Case-insensitive matching lets the lowercase model members bind whatever
                // capitalization the sender uses.
                webhookRequest = JsonSerializer.Deserialize<BrarirenWebhookRequest>(rawBody,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception jsonEx)
            {
                _logger.LogError(jsonEx, $"Failed to deserialize webhook request body. Body: {rawBody}");
                Response.StatusCode = StatusCodes.Status400BadRequest;
                return Content("Invalid JSON payload", "text/plain");
            }

            // A JSON literal null deserializes to a null request, so this null-conditional chain
            // covers that case as well as a missing event or action.
            if (webhookRequest?.@event?.action is null)
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                _logger.LogWarning($"Brariren webhook received without event node or action. Body: {rawBody}");
                return Content("Missing event or action", "text/plain");
            }

            var action = webhookRequest.@event.action;
            var processedCount = 0;

            // Only asset.updated is acted on, in any letter case; any other action still gets a
            // 200 response that reports zero updates.
            if (string.Equals(action, "asset.updated", StringComparison.OrdinalIgnoreCase))
            {
                // A missing payload gives an empty list and blank ids are dropped. Duplicate ids
                // are kept, so the same asset is fetched and updated once per occurrence.
                var ids = webhookRequest.@event.payload?
                    .Where(p => string.IsNullOrWhiteSpace(p.assetId) is false)
                    .Select(p => p.assetId)
                    .ToList() ?? [];

                _logger.LogInformation($"Brariren webhook received. Action: {action}, Assets: {ids.Count}");

                foreach (var assetId in ids)
                {
                    // Each asset has its own try block, so a failure is logged and the loop moves
                    // on; the count includes only assets whose update returned.
                    try
                    {
                        // Only content already linked to the asset through this external
                        // identifier is updated. Unmapped assets, and mappings whose content is
                        // not media, are skipped and never created.
                        var id = MappedIdentity.ConstructExternalIdentifier("Brariren", assetId);
                        var mappedIdentity = _identityMappingService.Get(id);

                        if (mappedIdentity is null || _contentLoader.TryGet<MediaData>(mappedIdentity.ContentLink,
                                out var media) is false)
                        {
                            _logger.LogInformation($"Asset {assetId} not found in Optimizely, skipping update");
                            continue;
                        }

                        // Requests one asset by id. A response without data.assets, or with an
                        // empty array, makes GetProperty or the index throw, and the per-asset
                        // catch logs it.
                        var assetUpdatePayload = await _brarirenGraphService.GetAssetsAsync([assetId], _permanentUrl);
                        var data = assetUpdatePayload.RootElement.GetProperty("data").GetProperty("assets")[0];
                        var jsonRaw = data.GetRawText();

                        // The raw asset JSON is passed along with the typed model, so the service
                        // receives both forms.
                        var brarirenAsset = JsonSerializer.Deserialize<BrarirenAsset>(jsonRaw);

                        var cr = await _brarirenAssetService.UpdateAssetAsync(brarirenAsset, jsonRaw, media);
                        processedCount++;
                        _logger.LogInformation($"Successfully updated {assetId} from Brariren to content reference {cr?.ID}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Error processing asset {assetId} in Brariren webhook");
                    }
                }
            }
            else
            {
                _logger.LogInformation($"Unhandled Brariren event action: {action}");
            }

            // Reaching this line gives a 200 status with the count, even when every asset failed.
            return Content($"Updated {processedCount} assets", "text/plain");
        }

        catch (Exception ex)
        {
            Response.StatusCode = StatusCodes.Status500InternalServerError;
            _logger.LogError(ex, "Webhook processing failed");
            return Content(ex.Message + " <!-- " + ex.StackTrace + " -->");
        }
    }

    /// <summary>
    /// Handle chosen Brariren image asset
    /// </summary>
    /// <param name="parent">Parent to CF</param>
    /// <param name="assetsChosen">Array of Brariren assets, we expect only one asset to be picked</param>
    [Authorize(Roles = "BrarirenUsers,WebEditors,WebAdmins,CmsAdmins,CmsEditors")]
    [HttpPost("api/brariren/fetchcf")]
    public async Task<ContentResult> FetchCFAsync([FromQuery] string parent, [FromBody] JsonElement[] assetsChosen)
    {
        _logger.LogInformation($"FetchCFAsync: init");
        // Only the first picked asset is used and any others are ignored. This line and the
        // extension check run outside the try block, so their exceptions are not turned into the
        // 500 text response.
        var jsonAsset = assetsChosen.First().ToString();

        var brarirenAsset = JsonSerializer.Deserialize<BrarirenAsset>(jsonAsset);
        // The extension is checked before configuration, so an unsupported file gets a 415 even
        // when configuration is incomplete.
        if (IsExtensionValid(brarirenAsset, out var returnMessage) is false)
            return returnMessage;

        try
        {
            // Throws MissingConfigurationException when settings are incomplete, and the catch
            // below returns it as a 500 with its message.
            CheckConfiguration();

            // The parent query string goes to the asset service unchanged, and the id of the
            // resulting content is returned as plain text.
            var cr = await _brarirenAssetService.AddOrUpdateAssetAsync(brarirenAsset, jsonAsset, parent);

            _logger.LogInformation($"FetchCFAsync: return id: {cr.ID}");
            return Content(cr.ID.ToString() ?? "");
        }
        catch (Exception e)
        {
            Response.StatusCode = StatusCodes.Status500InternalServerError;
            _logger.LogError(e.Message, e);
            return Content(e.Message + " <!-- " + e.StackTrace + " -->");
        }
    }

    /// <summary>
    /// Handle chosen Brariren image asset
    /// </summary>
    /// <param name="assetsChosen">Array of Brariren assets, we expect only one asset to be picked</param>
    /// <param name="insertingToContentReference">The content link of the Content in edit mode in Optimizely</param>
    /// <param name="propname">Property name that is editing</param>
    /// <param name="width">Width checked from Brariren. We need to set this so that when user is in cropping mode we are using the correct image/crop</param>
    [Authorize(Roles = "BrarirenUsers,WebEditors,WebAdmins,CmsAdmins,CmsEditors")]
    [HttpPost("api/brariren/fetch")]
    public async Task<ContentResult> FetchAsync([FromBody] JsonElement[] assetsChosen,
        [FromQuery(Name = "cf")] string insertingToContentReference = null,
        [FromQuery(Name = "prop")] string propname = null,
        [FromQuery(Name = "width")] int width = 0)
    {
        _logger.LogInformation($"FetchAsync: init");
        // Same single-asset handling as FetchCFAsync.
        var jsonAsset = assetsChosen.First().ToString();

        var brarirenAsset = JsonSerializer.Deserialize<BrarirenAsset>(jsonAsset);
        if (IsExtensionValid(brarirenAsset, out var returnMessage) is false)
            return returnMessage;

        try
        {
            CheckConfiguration();

            // The cf value is used twice: as the parent passed to the asset service, and as the
            // content being edited when the HTML is built.
            var cr = await _brarirenAssetService.AddOrUpdateAssetAsync(brarirenAsset, jsonAsset, insertingToContentReference);

            _logger.LogInformation($"Fetch: return id: {cr.ID}");
            // When the query omits width it is 0, and that value reaches the resolver unchanged.
            var html = _brarirenTinyMceTemplateResolver.GetHtml(cr, insertingToContentReference, propname, width);
            _logger.LogInformation("Fetch: BrarirenTinyMceTemplateResolver return html : " + html);
            return Content(html);
        }
        catch (Exception e)
        {
            Response.StatusCode = StatusCodes.Status500InternalServerError;
            _logger.LogWarning(e.Message, e);
            return Content(e.Message + " <!-- " + e.StackTrace + " -->");
        }
    }

    /// <summary>
    /// Builds ApplicationDetails from the current settings and content loader on each call and
    /// throws when IsValid reports false. Both callers run it inside their try block.
    /// </summary>
    private void CheckConfiguration()
    {
        var applicationDetails = new ApplicationDetails(_brarirenSettings, _contentLoader);
        if (applicationDetails.IsValid() is false)
            throw new MissingConfigurationException(
                "Seems like you didn't complete the Brariren configuration. Please check IBrarirenSettings implementation or  Appsettings.");
    }

    /// <summary>
    /// Returns false with a 415 response ready in returnMessage, or true with returnMessage null.
    /// The status is set on the response itself because the content result carries none.
    /// </summary>
    private bool IsExtensionValid(BrarirenAsset asset, out ContentResult returnMessage)
    {
        returnMessage = null;
        if (asset.extension is null)
        {
            Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
            returnMessage = Content("File extension is missing");
            return false;
        }

        // The lowercase extensions ico and svg are refused before the allow list is checked, so
        // listing them in AllowedTypes does not enable them.
        if (asset.extension is "ico" or "svg")
        {
            var message = "File extension .ico and .svg are currently not supported";
            _logger.LogInformation($"{message} file:{asset.title}.{asset.extension}");
            Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
            returnMessage = Content(message);
            return false;
        }

        // AllowedTypes is a comma list whose entries are trimmed and stripped of a leading dot,
        // then compared ignoring case. Example: ".jpg, PNG" gives jpg and PNG, so the extension
        // png matches the second entry.
        if (_brarirenSettings.AllowedTypes.Split(',', StringSplitOptions.TrimEntries)
                .Any(type => type.TrimStart('.').Equals(asset.extension, StringComparison.OrdinalIgnoreCase)) is false)
        {
            var message =
                $"File extension not valid '{asset.extension}', valid types are {_brarirenSettings.AllowedTypes}";
            _logger.LogInformation($"{message} file:{asset.title}.{asset.extension}");
            Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
            returnMessage = Content(message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true only when the header matches; any decoding or hashing exception is logged and
    /// reported as false instead of reaching the caller.
    /// </summary>
    private bool ValidateSignature(string body, string signatureHeader, string secret)
    {
        if (string.IsNullOrEmpty(signatureHeader) || string.IsNullOrEmpty(secret))
        {
            return false;
        }

        if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(signatureHeader), Encoding.UTF8.GetBytes(secret)))
        {
            return true;
        }

        try
        {
            // The header is a Base64 encoded string of the expected HMAC.
            var expectedHmac = Convert.FromBase64String(signatureHeader);

            // The key is the UTF-8 bytes of the secret, and the hash covers the body text encoded
            // again as UTF-8. The sender must sign those same bytes for the values to match.
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            // HMAC-SHA256 gives 32 bytes. FixedTimeEquals returns false when lengths differ, so a
            // header that decodes to, for example, 20 bytes fails.
            var actualHmac = hmac.ComputeHash(Encoding.UTF8.GetBytes(body));

            // Securely compare the two hashes.
            if (CryptographicOperations.FixedTimeEquals(expectedHmac, actualHmac) is false)
            {
                _logger.LogWarning("Signature validation failed. The provided signature does not match the calculated signature.");
                return false;
            }
        }
        catch (FormatException ex)
        {
            _logger.LogError(ex, "Failed to decode the Base64 signature from the header.");
            // The signature wasn't a valid Base64 string.
            return false;
        }
        catch (Exception ex)
        {
            // Catch any other potential exceptions during the process.
            _logger.LogError(ex, "An unexpected error occurred during signature validation.");
            return false;
        }

        // If all checks pass, the signature is valid.
        return true;
    }
}
