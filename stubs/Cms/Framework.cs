/*
 * Stand-in for Optimizely CMS: content types, media types by file extension, blobs, sites, URL
 * segments, logging, scheduled jobs and the service locator. Only what the add-on and its example
 * host call; everything is held in memory.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer
{
    internal static class LoadedTypes
    {
        public static IEnumerable<Type> All() => AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException) { return Array.Empty<Type>(); }
        });
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; init; }
        public Type ModelType { get; init; }
    }

    public interface IContentTypeRepository
    {
        ContentType Load(Type modelType);
        ContentType Load(int id);
    }

    /// <summary>Every concrete content class is a content type, numbered as first asked for.</summary>
    public class InMemoryContentTypeRepository : IContentTypeRepository
    {
        private readonly ConcurrentDictionary<Type, ContentType> _types = new();

        public ContentType Load(Type modelType) =>
            modelType.IsAbstract || !typeof(IContent).IsAssignableFrom(modelType)
                ? null
                : _types.GetOrAdd(modelType, t => new ContentType { ID = _types.Count + 1, ModelType = t });

        public ContentType Load(int id) => _types.Values.FirstOrDefault(t => t.ID == id);
    }
}

namespace EPiServer.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class GroupDefinitionsAttribute : Attribute { }

    /// <summary>Declares the file extensions a media type takes, e.g. "jpg,png".</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MediaDescriptorAttribute : Attribute
    {
        public string ExtensionString { get; set; }
    }
}

namespace EPiServer.Framework.Blobs
{
    public class Blob(Uri id)
    {
        private byte[] _data = [];
        public Uri ID { get; } = id;

        public virtual void Write(Stream data)
        {
            using var copy = new MemoryStream();
            data.CopyTo(copy);
            _data = copy.ToArray();
        }

        public virtual Stream OpenRead() => new MemoryStream(_data, false);
    }

    public interface IBlobFactory
    {
        Blob CreateBlob(Uri container, string extension);
    }

    public class InMemoryBlobFactory : IBlobFactory
    {
        public Blob CreateBlob(Uri container, string extension) => new(new Uri($"{container}/{Guid.NewGuid():N}{extension}"));
    }
}

namespace EPiServer.Blobs
{
    // The add-on imports this namespace without using anything from it.
    internal static class Namespace { }
}

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        /// <summary>
        /// One process-wide site with a fresh random Id and an assets root that is always content
        /// 3, and whatever a caller assigns stays current for every later call; the CMS resolves
        /// the current site from its stored site definitions for each request.
        /// </summary>
        public static SiteDefinition Current { get; set; } = new() { Id = Guid.NewGuid(), SiteAssetsRoot = new ContentReference(3) };
        public Guid Id { get; init; }
        public ContentReference SiteAssetsRoot { get; init; }
    }

    public class SystemDefinition { }

    public class TemplateResolver { }

    public interface IUrlSegmentCreator
    {
        string Create(IContent content);
    }

    public class UrlSegmentCreator : IUrlSegmentCreator
    {
        public string Create(IContent content) => Regex.Replace(content.Name.ToLowerInvariant(), "[^a-z0-9.]+", "-").Trim('-');
    }

    /// <summary>Finds the media types whose MediaDescriptor names the extension.</summary>
    public class ContentMediaResolver
    {
        public virtual IEnumerable<Type> ListAllMatching(string extension) =>
            LoadedTypes.All().Where(t => typeof(MediaData).IsAssignableFrom(t)
                && (t.GetCustomAttribute<MediaDescriptorAttribute>()?.ExtensionString ?? "")
                    .Split(',', StringSplitOptions.TrimEntries)
                    .Contains(extension.TrimStart('.'), StringComparer.OrdinalIgnoreCase));
    }
}

namespace EPiServer.Web.Routing
{
    public class UrlResolver(IContentLoader contentLoader)
    {
        /// <summary>
        /// Gives a URL only for content that loads as MediaData, built from its ID and route
        /// segment, and null for anything else; the CMS UrlResolver also gives URLs for pages.
        /// </summary>
        public virtual string GetUrl(ContentReference contentLink) =>
            contentLoader.TryGet(contentLink, out MediaData media) ? $"/media/{contentLink.ID}/{media.RouteSegment}" : null;
    }
}

namespace EPiServer.Logging
{
    public enum Level { Information, Warning, Error }

    public interface ILogger
    {
        void Log(Level level, string message, Exception exception = null);
    }

    public static class LoggerExtensions
    {
        public static void Information(this ILogger logger, string message) => logger.Log(Level.Information, message);
        public static void Error(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Error, message, exception);
    }

    public static class LogManager
    {
        /// <summary>
        /// Every call returns a new unnamed logger that writes each level to standard error with
        /// only the exception's message; the CMS names the logger after the calling class.
        /// </summary>
        public static ILogger GetLogger() => new ConsoleLogger();

        private sealed class ConsoleLogger : ILogger
        {
            public void Log(Level level, string message, Exception exception = null) =>
                Console.Error.WriteLine($"{level}: {message} {exception?.Message}");
        }
    }
}

namespace EPiServer.Scheduler
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledJobAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    public abstract class ScheduledJobBase
    {
        public bool IsStoppable { get; protected set; }
        public event EventHandler<string> StatusChanged;
        protected void OnStatusChanged(string statusMessage) => StatusChanged?.Invoke(this, statusMessage);
        public virtual void Stop() { }
        public abstract string Execute();
    }
}

namespace EPiServer.ServiceLocation
{
    public delegate TService ServiceAccessor<out TService>();

    public interface IServiceLocator : IServiceProvider
    {
        TService GetInstance<TService>();
    }

    /// <summary>
    /// Resolves from the current request's scope, or from the host's container outside a request.
    /// </summary>
    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; private set; }

        public static void SetServiceProvider(IServiceProvider provider) => Current = new Locator(provider);

        private sealed class Locator(IServiceProvider root) : IServiceLocator
        {
            public object GetService(Type serviceType) =>
                (root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? root).GetService(serviceType);

            public TService GetInstance<TService>() => this.GetRequiredService<TService>();
        }
    }
}
