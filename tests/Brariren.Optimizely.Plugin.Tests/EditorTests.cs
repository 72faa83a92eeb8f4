/*
 * Drives the example host over HTTP through Hosts and checks what the add-on hands to editors: the
 * plugin page with the finder script and its options, the TinyMCE settings and editor class in the
 * JSON edit metadata of content 4, and a site-specific IBrarirenConfig taking over from the
 * configured defaults. Each test builds its own Hosts and changes plugin settings through
 * in-memory configuration keys or an extra service registration.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Brariren.Optimizely.Plugin.Interfaces;
using EPiServer.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Brariren.Optimizely.Plugin.Tests;

public class EditorTests
{
    private static async Task<JsonElement> GetJsonAsync(Hosts hosts, string url) =>
        JsonDocument.Parse(await hosts.Editor.GetStringAsync(url)).RootElement;

    [Fact]
    public async Task The_plugin_page_renders_the_finder_with_its_options_for_editors_only()
    {
        // A key such as types:0 is the first element of an array in .NET configuration; the
        // expected markup turns multiple into JSON false and ratio into the number 0.5, and lists
        // the keys as language, multiple, ratio, types.
        using var hosts = new Hosts(new()
        {
            ["Brariren:options:language"] = "en", ["Brariren:options:multiple"] = "false", ["Brariren:options:types:0"] = "image",
            ["Brariren:options:ratio"] = "0.5"
        });
        // The request runs under German culture, whose decimal separator is a comma, so the
        // expected 0.5 shows the ratio is written culture-invariantly; the default is cleared
        // right after so later tests see none.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");

        var page = await hosts.Editor.GetStringAsync("/plugin/brariren/index");
        CultureInfo.DefaultThreadCurrentCulture = null;
        // A fresh client carries no Basic credentials, so this request is anonymous.
        var anonymous = await hosts.Example.CreateClient().GetAsync("/plugin/brariren/index");

        Assert.Contains("src=\"https://unpkg.com/@brariren/brariren-finder@2.2.0/dist/index.js\"", page);
        Assert.Contains("data-options=\"{options: {&quot;language&quot;:&quot;en&quot;,&quot;multiple&quot;:false,&quot;ratio&quot;:0.5,&quot;types&quot;:[&quot;image&quot;]}}\"", page);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task TinyMce_and_the_image_editor_descriptor_carry_the_plugin_settings()
    {
        using var hosts = new Hosts();

        var tinyMce = (await GetJsonAsync(hosts, "/edit/4/MainBody")).GetProperty("editorConfiguration").GetProperty("settings");
        var image = await GetJsonAsync(hosts, "/edit/4/Image");

        Assert.EndsWith("/ClientResources/plugin/plugin-tinymce.js", tinyMce.GetProperty("external_plugins").GetProperty("brariren").GetString());
        Assert.Equal("4", tinyMce.GetProperty("cf").GetString());
        Assert.Equal("MainBody", tinyMce.GetProperty("propertyname").GetString());
        Assert.Equal("example-client", tinyMce.GetProperty("pluginclientid").GetString());
        Assert.Equal("600", tinyMce.GetProperty("imagewidth").GetString());
        // With the default settings the Image property gets the add-on's thumbnail selector and an
        // extension list that also admits .pdf.
        Assert.Equal("brarirenintegration/editors/BrarirenThumbnailSelector", image.GetProperty("clientEditingClass").GetString());
        Assert.Equal(".jpg,.jpeg,.jpe,.gif,.bmp,.png,.pdf", image.GetProperty("editorConfiguration").GetProperty("pluginallowedfiletypes").GetString());
    }

    [Fact]
    public async Task Without_EnableOnAllImages_a_property_lacking_the_attribute_keeps_the_stock_editor()
    {
        using var hosts = new Hosts(new() { ["Brariren:EnableOnAllImages"] = "false" });

        var image = await GetJsonAsync(hosts, "/edit/4/Image");

        Assert.Equal("epi-cms/contentediting/editors/ContentReferenceEditor", image.GetProperty("clientEditingClass").GetString());
    }

    [Fact]
    public async Task A_config_for_the_current_site_replaces_the_default_settings_in_editors_and_the_shell()
    {
        var siteSettings = new AppsettingsBrarirenSettings(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["Brariren:ClientId"] = "child-site-client", ["Brariren:Domain"] = "127.0.0.1:5072" }).Build());
        // The config is tied to the Id of SiteDefinition.Current; the assertions expect this
        // separate configuration's client id and domain, not the host's, in both the editor
        // settings and the shell JSON.
        using var hosts = new Hosts(services: services => services.AddSingleton<IBrarirenConfig>(
            new DefaultBrarirenConfig { SiteId = SiteDefinition.Current.Id.ToString(), Settings = siteSettings }));

        var tinyMce = (await GetJsonAsync(hosts, "/edit/4/MainBody")).GetProperty("editorConfiguration").GetProperty("settings");
        var shell = await GetJsonAsync(hosts, "/shell/brariren");

        Assert.Equal("child-site-client", tinyMce.GetProperty("pluginclientid").GetString());
        Assert.Equal("127.0.0.1:5072", tinyMce.GetProperty("plugindomain").GetString());
        Assert.Equal("child-site-client", shell.GetProperty("pluginclientid").GetString());
    }
}
