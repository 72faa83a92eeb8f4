/*
 * Registers the add-on as a shell module whose view model carries the values the editor's asset
 * pane needs. CreateViewModel replaces the base view model with ImageDownloadModuleViewModel. Its
 * constructor gets the settings from the service locator and copies the domain, the client id, the
 * asset-pane switch and a resolved version onto public properties. These values are copied once,
 * when the view model is built.
 */
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using Brariren.Optimizely.Plugin;
using Brariren.Optimizely.Plugin.Interfaces;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using EPiServer.ServiceLocation;

namespace Brariren.Optimizely.Plugin
{
    /// <summary>
    /// Handle Brariren assets via the standard Optimizely Cm UI system
    /// </summary>
    public class AssetPaneShellModule : ShellModule
    {
        public AssetPaneShellModule(ILogger<ShellModule> logger) : base(logger) { }

        public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService)
        {
           return new ImageDownloadModuleViewModel(this, clientResourceService);
        }
    }

    public class ImageDownloadModuleViewModel : ModuleViewModel
    {
        public ImageDownloadModuleViewModel(ShellModule shellModule, IClientResourceService clientResourceService)
            : base(shellModule, clientResourceService)
        {
            var settings = IBrarirenSettingsExtension.GetCurrentInstance(ServiceLocator.Current.GetInstance<IBrarirenSettings>());
            this.pluginversion = VersionResolver.Resolve(true);
            this.plugindisableassetpane = settings.DisableAssetPane;
            this.plugindomain = settings.Domain;
            this.pluginclientid = settings.ClientId;
            // An empty relative path yields the module's resource base path.
            var pluginpath = Paths.ToResource(typeof(ImageDownloadModuleViewModel), string.Empty);
            // The version and a trailing slash are appended to the base path, so a base ending in
            // "/" plus version "2.1" gives "<base>2.1/".
            this.pluginpath = pluginpath + pluginversion + "/";
        }

        public string pluginclientid {get; set;}
        public string pluginversion {get; set;}
        public string plugindomain {get; set;}
        public bool plugindisableassetpane {get; set;}
        public string pluginpath {get; set;}
    }
}
