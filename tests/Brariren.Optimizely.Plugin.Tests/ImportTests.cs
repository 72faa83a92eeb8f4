/*
 * Posts picked assets to the add-on's import endpoints and checks what is stored and returned:
 * fetchcf saves the asset as media and answers with the new content id, and fetch answers with
 * HTML for the editor. The tests cover the target folder with and without a parent, refused
 * extensions, image widths, shared versus per-site media, and imports stopped by a failed download
 * or a cancelling handler. Each test uses its own Hosts, and one swaps SiteDefinition.Current and
 * puts it back.
 */
using System.Net;
using Brariren.Example;
using Brariren.Optimizely.Plugin.Events;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web;

namespace Brariren.Optimizely.Plugin.Tests;

public class ImportTests
{
    /// <summary>
    /// Content 4 is the page used as parent and as cf.
    /// </summary>
    private const string Page = "4";

    [Fact]
    public async Task FetchCf_imports_the_picked_asset_into_the_asset_folder_of_the_parent()
    {
        using var hosts = new Hosts();

        var response = await hosts.PostAsync($"api/brariren/fetchcf?parent={Page}", await hosts.PickAsync("101"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var media = hosts.Content<ImageFile>(await response.Content.ReadAsStringAsync());
        Assert.Equal("Harbour.png", media.Name);
        Assert.Equal("Boats in the harbour", media.BrarirenAltText);
        Assert.Equal(hosts.Get<ContentAssetHelper>().GetAssetFolder(new ContentReference(4)).ContentLink, media.ParentLink);
        // The original of asset 101 is 1600 pixels wide, as the test with a preferred width of 0
        // shows, so 1200 is the preferred download width in effect with the default settings.
        Assert.Equal(1200, Hosts.PngWidth(media));
    }

    [Fact]
    public async Task FetchCf_without_parent_files_assets_in_one_folder_of_today_under_the_root_folder()
    {
        using var hosts = new Hosts();

        var first = hosts.Content<ImageFile>(await (await hosts.PostAsync("api/brariren/fetchcf", await hosts.PickAsync("101"))).Content.ReadAsStringAsync());
        var second = hosts.Content<ImageFile>(await (await hosts.PostAsync("api/brariren/fetchcf", await hosts.PickAsync("102"))).Content.ReadAsStringAsync());

        Assert.Equal(first.ParentLink, second.ParentLink);
        Assert.True(hosts.Get<IContentLoader>().TryGet(first.ParentLink, out ContentFolder folder));
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), folder.Name);
        Assert.Equal(ContentReference.GlobalBlockFolder, folder.ParentLink);
    }

    [Fact]
    public async Task Extensions_that_are_not_allowed_are_refused_with_415_and_nothing_is_saved()
    {
        using var hosts = new Hosts();
        // Counting every descendant of the root catches any media or folder that a refused import
        // might still save.
        var before = hosts.Get<IContentLoader>().GetDescendents(ContentReference.RootPage).Count();

        var ico = await hosts.PostAsync($"api/brariren/fetchcf?parent={Page}", await hosts.PickAsync("301"));
        // Only the extension in the posted JSON is changed, so the refusal follows the extension
        // the finder reports.
        var tiff = await hosts.PostAsync($"api/brariren/fetchcf?parent={Page}", (await hosts.PickAsync("102")).Replace("\"png\"", "\"tiff\""));

        Assert.Equal(HttpStatusCode.UnsupportedMediaType, ico.StatusCode);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, tiff.StatusCode);
        Assert.Contains("valid types are .jpg", await tiff.Content.ReadAsStringAsync());
        Assert.Equal(before, hosts.Get<IContentLoader>().GetDescendents(ContentReference.RootPage).Count());
    }

    [Fact]
    public async Task Fetch_returns_the_editor_html_an_image_for_images_and_a_linked_preview_for_files()
    {
        using var hosts = new Hosts();

        // MainBody gets width 600 in the result although 300 is requested, the same 600 that its
        // TinyMCE settings carry as imagewidth.
        var image = await hosts.PostAsync($"api/brariren/fetch?cf={Page}&prop=MainBody&width=300", await hosts.PickAsync("101"));
        var pdf = await hosts.PostAsync($"api/brariren/fetch?cf={Page}&prop=MainBody", await hosts.PickAsync("201"));

        Assert.Equal("<img src='http://127.0.0.1:5071/files/101/preview/harbour.png?width=600' class='brariren-img' alt='Boats in the harbour'/>",
            await image.Content.ReadAsStringAsync());
        var html = await pdf.Content.ReadAsStringAsync();
        // The file is linked not at the library but at the media URL the host builds for the
        // imported content, /media/{id}/{route segment}.
        Assert.StartsWith("<a href='/media/", html);
        Assert.Contains("/price-list.pdf'><img src='http://127.0.0.1:5071/files/201/preview/price-list.pdf?width=600'", html);
        // The href is the text between the first pair of single quotes; fetching it returns the
        // stored file, whose first bytes are the PDF signature.
        var file = await hosts.Editor.GetAsync(html.Split('\'')[1]);
        Assert.Equal("%PDF", (await file.Content.ReadAsStringAsync())[..4]);
    }

    [Fact]
    public async Task Editor_html_width_falls_back_from_the_attribute_to_the_request_to_the_default()
    {
        using var hosts = new Hosts();
        var asset = await hosts.PickAsync("101");

        var requested = await (await hosts.PostAsync($"api/brariren/fetch?cf={Page}&prop=Image&width=300", asset)).Content.ReadAsStringAsync();
        var fallback = await (await hosts.PostAsync($"api/brariren/fetch?cf={Page}&prop=Image", asset)).Content.ReadAsStringAsync();

        Assert.Contains("harbour.png?width=300'", requested);
        // For Image the request's 300 is used, and without a width the result falls back to 800.
        Assert.Contains("harbour.png?width=800'", fallback);
    }

    [Fact]
    public async Task Images_download_at_the_preferred_width_through_a_placeholder_or_the_original_when_it_is_0()
    {
        using var hosts = new Hosts();
        using var original = new Hosts(new() { ["Brariren:PreferredDownloadWidth"] = "0" });
        // The preview URL now ends in a {width} placeholder, which the import fills with the
        // preferred width, giving the 1200 asserted below.
        var placeholder = (await hosts.PickAsync("101")).Replace("preview/harbour.png\"", "preview/harbour.png?width={width}\"");

        var resized = hosts.Content<ImageFile>(await (await hosts.PostAsync("api/brariren/fetchcf", placeholder)).Content.ReadAsStringAsync());
        var full = original.Content<ImageFile>(await (await original.PostAsync("api/brariren/fetchcf", await original.PickAsync("101"))).Content.ReadAsStringAsync());
        // Renaming the previewUrl key leaves the asset without a preview URL; the PNG stored then
        // is 512 wide.
        var noPreview = (await hosts.PickAsync("102")).Replace("\"previewUrl\"", "\"noPreviewUrl\"");
        var unresized = hosts.Content<ImageFile>(await (await hosts.PostAsync("api/brariren/fetchcf", noPreview)).Content.ReadAsStringAsync());

        Assert.Equal(1200, Hosts.PngWidth(resized));
        Assert.Equal(1600, Hosts.PngWidth(full));
        Assert.Equal(512, Hosts.PngWidth(unresized));
    }

    [Fact]
    public async Task Shared_assets_are_one_media_item_for_all_sites_otherwise_one_per_site()
    {
        using var shared = new Hosts();
        using var perSite = new Hosts(new() { ["Brariren:SharedAssets"] = "false" });
        // SiteDefinition.Current is process-wide, so the original is kept and restored in finally
        // for the other tests.
        var site = SiteDefinition.Current;
        async Task<string> ImportOnNewSite(Hosts hosts)
        {
            // Each import runs on a site with a new Id but the same assets root, so only the site
            // identity differs between the two calls.
            SiteDefinition.Current = new SiteDefinition { Id = Guid.NewGuid(), SiteAssetsRoot = site.SiteAssetsRoot };
            return await (await hosts.PostAsync($"api/brariren/fetchcf?parent={Page}", await hosts.PickAsync("101"))).Content.ReadAsStringAsync();
        }

        try
        {
            // With the default settings both sites get the same content id; with SharedAssets off
            // each site gets its own.
            Assert.Equal(await ImportOnNewSite(shared), await ImportOnNewSite(shared));
            Assert.NotEqual(await ImportOnNewSite(perSite), await ImportOnNewSite(perSite));
        }
        finally
        {
            SiteDefinition.Current = site;
        }
    }

    [Fact]
    public async Task A_downloading_handler_that_cancels_or_a_failed_download_stops_the_import_before_anything_is_mapped()
    {
        using var hosts = new Hosts();
        // The file URL now names id 999, whose download fails as asserted below.
        var missingFile = (await hosts.PickAsync("102")).Replace("/files/102/", "/files/999/");
        var failed = await hosts.PostAsync($"api/brariren/fetchcf?parent={Page}", missingFile);
        // The handler is subscribed after the failed import, so only the next import is cancelled;
        // the test relies on the endpoint raising the event of this same BrarirenEvents instance.
        hosts.Get<BrarirenEvents>().ImageDownloading += (_, e) => { e.CancelAction = true; e.CancelReason = "Not licensed for web"; };

        var response = await hosts.PostAsync($"api/brariren/fetchcf?parent={Page}", await hosts.PickAsync("101"));

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.StartsWith("Not licensed for web", await response.Content.ReadAsStringAsync());
        // No identity mapping for asset 101 exists, so the cancellation came before anything was
        // mapped.
        Assert.Null(hosts.Get<IdentityMappingService>().Get(MappedIdentity.ConstructExternalIdentifier("Brariren", "101")));
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.StartsWith("Could not download http://127.0.0.1:5071/files/999/", await failed.Content.ReadAsStringAsync());
        Assert.Null(hosts.Get<IdentityMappingService>().Get(MappedIdentity.ConstructExternalIdentifier("Brariren", "102")));
    }
}
