/*
 * Stand-in for Optimizely CMS's AddCms(): registers the in-memory CMS services above in the
 * ASP.NET Core container and points the ServiceLocator at it when the host starts.
 */
using EPiServer.Applications;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Shell;
using EPiServer.Shell.Configuration;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.ServiceLocation;

public static class CmsServiceCollectionExtensions
{
    /// <summary>
    /// Registers only in-memory services, unlike the CMS's AddCms, which also sets up
    /// database-backed content storage that needs a connection string.
    /// </summary>
    public static IServiceCollection AddCms(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddTransient<IStartupFilter, ServiceLocatorStartupFilter>();
        services.AddSingleton<IContentTypeRepository, InMemoryContentTypeRepository>();
        services.AddSingleton<InMemoryContentRepository>();
        services.AddSingleton<IContentRepository>(sp => sp.GetRequiredService<InMemoryContentRepository>());
        services.AddSingleton<IContentLoader>(sp => sp.GetRequiredService<InMemoryContentRepository>());
        services.AddSingleton<IBlobFactory, InMemoryBlobFactory>();
        services.AddSingleton<IUrlSegmentCreator, UrlSegmentCreator>();
        services.AddSingleton<IContentRepositoryDescriptorRegistry, ContentRepositoryDescriptorRegistry>();
        services.AddSingleton<IApplicationResolver, ApplicationResolver>();
        services.AddSingleton<ServiceAccessor<SystemDefinition>>(() => new SystemDefinition());
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<UIOptions>>().Value);
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value);
        foreach (var type in new[] { typeof(IdentityMappingService), typeof(ContentAssetHelper), typeof(ContentMediaResolver),
                     typeof(UrlResolver), typeof(TemplateResolver), typeof(ExtendedMetadataProvider), typeof(FileExtensionsResolver),
                     typeof(LinkableTypesAssembler), typeof(ListLengthSettingsProvider) })
        {
            services.AddSingleton(type);
        }
        return services;
    }

    private sealed class ServiceLocatorStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            ServiceLocator.SetServiceProvider(app.ApplicationServices);
            next(app);
        };
    }

    private sealed class ContentRepositoryDescriptorRegistry : IContentRepositoryDescriptorRegistry { }

    private sealed class ApplicationResolver : IApplicationResolver { }
}
