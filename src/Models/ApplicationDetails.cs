/*
 * Checks that the integration's client id, root media folder and media type are in place. Missing
 * basics make IsValid return false. A missing media type, or a root folder that isn't a
 * ContentFolder, throws MissingConfigurationException instead.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Shell.Configuration;
using Brariren.Optimizely.Plugin.Interfaces;

namespace Brariren.Optimizely.Plugin.Models;

public class ApplicationDetails
{
    private readonly IContentLoader _loader;

    public ApplicationDetails(IBrarirenSettings settings, IContentLoader loader)
    {
        _loader = loader;
        ClientId = settings.ClientId;
        // Only the numeric ID of the configured root folder is kept.
        FolderId = settings.RootFolderId.ID;
    }

    public string? ClientId { get; set; }
 
    public int? FolderId { get; set; }

    public bool IsValid()
    {
        if (string.IsNullOrWhiteSpace(ClientId) || !FolderId.HasValue)
        {
            return false;
        }
 
        var type =
            typeof(IBrarirenMedia);

        // Scan all loaded assemblies (works for both plugin and host types)
        var implementingType = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(s =>
            {
                // An assembly whose types fail to load counts as having none, so the scan
                // continues.
                try { return s.GetTypes(); }
                catch { return Array.Empty<Type>(); } // avoids ReflectionTypeLoadException crashes
            })
            .FirstOrDefault(x =>
                type.IsAssignableFrom(x) &&
                !x.IsInterface &&
                !x.Name.EndsWith("Proxy"));


        // implementingType is the first concrete IBrarirenMedia type whose name doesn't end in
        // Proxy; null means no assembly has one.
        if (implementingType == null)
        {
            throw new MissingConfigurationException("Brariren config: A content media type which implements the interface " + typeof(IBrarirenMedia).FullName + " could not be found.");
        }
 
        if (!_loader.TryGet(new ContentReference(FolderId.Value), out ContentFolder _))
        {
            throw new MissingConfigurationException($"Brariren config: RootFolderId {FolderId} is not of type {typeof(ContentFolder).FullName}");
        }
 
        return true;
    }
}
