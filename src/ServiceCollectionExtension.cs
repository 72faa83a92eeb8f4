/*
 * Registers the plugin with the CMS: it adds the shell module entry and the settings, asset,
 * folder, graph and TinyMCE template services, and by default hooks the plugin into the default
 * TinyMCE configuration. AddBrarirenPlugin is the entry point.
 * AddBrarirenToTinyMCE(IServiceCollection) only defers the TinyMceSettings overload to a
 * PostConfigure callback. That overload then resolves services through ServiceLocator, so it needs
 * a built container and a registered IBrarirenSettingsManager.
 */
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using Brariren.Optimizely.Plugin.Core;
using Brariren.Optimizely.Plugin.Events;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Services;
using Brariren.Optimizely.Plugin.Tinymce;
using Microsoft.Extensions.DependencyInjection;

namespace Brariren.Optimizely.Plugin;

public static class ServiceCollectionExtension
{
    ///  Add Brariren customization for CMS.
    ///  Set addToDefaultTinyMCE = false to remove default Brariren configuration and setup your own 
    public static IServiceCollection AddBrarirenPlugin(this IServiceCollection services, bool addToDefaultTinyMCE = true)
    {
        var log = LogManager.GetLogger();
        // this is related to Shell
		services.Configure<ProtectedModuleOptions>(pm =>
		{
			// The case-insensitive name check keeps repeated configuration runs from adding the
			// module entry twice.
			if (!pm.Items.Any(i => i.Name.Equals("Brariren.Optimizely.Plugin", StringComparison.OrdinalIgnoreCase)))
			{
				pm.Items.Add(new ModuleDetails { Name = "Brariren.Optimizely.Plugin", ResourcePath = @"{rootpath}{modulename}" });
			}
		});
        log.Log(Level.Information, "Brariren.Optimizely.Plugin was configured with ProtectedModuleOptions");

        // *** settings manager
        // - Convinient class to return correct IBrarirenSettings, set AppsettingsBrarirenSettings default (singelton)
        services.AddSingleton<IBrarirenSettingsManager, BrarirenSettingsManager>();
        // Both settings types are singletons, while the asset service and folder resolver below
        // are scoped, so those two get a fresh instance per scope.
        services.AddSingleton<IBrarirenSettings, AppsettingsBrarirenSettings>();

        // *** these are some services
        services.AddScoped<IBrarirenAssetService, BrarirenAssetService>();
        services.AddSingleton<IBrarirenTinyMceTemplateResolver, BrarirenTinyMceTemplateResolver>();
        services.AddScoped<IFolderResolver, DateTimeFolderResolver>();
        services.AddHttpClient<IBrarirenGraphService, BrarirenGraphService>();
        services.AddSingleton<BrarirenEvents>();

        if (addToDefaultTinyMCE)
        {
            AddBrarirenToTinyMCE(services);
        }
        else
        {
            log.Log(Level.Information, "Brariren NOT added TinyMceConfiguration by default.");
        }
        return services;
    }

     /// <summary>
     /// PostConfigure runs after all Configure delegates for TinyMceConfiguration, so the plugin is
     /// added on top of whatever default settings the site has already set up.
     /// </summary>
     public static IServiceCollection AddBrarirenToTinyMCE(this IServiceCollection services)
    {
        // Set new TinyMce master settings instead OptionsMonitor
        services.PostConfigure<EPiServer.Cms.TinyMce.Core.TinyMceConfiguration>(config =>
        {
            config.Default().AddBrarirenToTinyMCE();
        });
        return services;
    }

    public static TinyMceSettings AddBrarirenToTinyMCE(this TinyMceSettings tinySettings)
    {
        var instance = ServiceLocator.Current.GetInstance<IBrarirenSettingsManager>();
        // Fails at configuration time when the settings manager finds no settings for the current
        // site.
        if (instance.GetConfigBySite() == null)
        {
            throw new Exception("No IBrarirenSetting is registred.");
        }
        var log = LogManager.GetLogger();
        var serviceProvider = ServiceLocator.Current;
        var rootPath = serviceProvider.GetInstance<ProtectedModuleOptions>().RootPath;
        var configuration = serviceProvider.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
        var currentProject = typeof(BrarirenSettingsManager).Assembly.GetName().Name;
        // With RootPath '~/EPiServer/' this yields '/EPiServer/<assembly name>/<four-part
        // version>/ClientResources/plugin/plugin-tinymce.js'; the version segment comes from
        // VersionResolver.
        var plugin = $"{rootPath.Replace("~/", "/") + currentProject + "/"}{VersionResolver.Resolve(false)}/ClientResources/plugin/plugin-tinymce.js";
        tinySettings
        .AddExternalPlugin("brariren", plugin, (settings, content, propertyName) =>
        {
            // This callback runs for each editor instance and passes the property name and content
            // link ('' when there is no content) to the client plugin. The site-specific client id
            // and domain written here take the place of the configuration values added below.
            settings["propertyname"] = propertyName;
            settings["cf"] = content?.ContentLink?.ToString() ?? "";
            var siteSettings = ServiceLocator.Current.GetInstance<IBrarirenSettingsManager>().GetConfigBySite();
            // needed to support child Site (in case of multi-site setup that are not using the same settings as Parent site)
            settings["pluginclientid"] = siteSettings.ClientId;
            settings["plugindomain"] = siteSettings.Domain;
        })
        .AddSetting("pluginclientid", configuration["Brariren:ClientId"] ?? "")
        .AddSetting("plugindomain", configuration["Brariren:Domain"] ?? "")
        .AddSetting("version", VersionResolver.Resolve(true))
        .AddSetting("imagewidth", configuration["Brariren:DefaultTinyMceImageWidth"] ?? "1000");

        log.Log(Level.Information, "Added Brariren to TinyMceConfiguration, path: " + plugin + ".");

        return tinySettings;
    }
}
