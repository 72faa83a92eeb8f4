/*
 * Pairs a settings instance with a site identifier string.
 */
namespace Brariren.Optimizely.Plugin.Interfaces;

public interface IBrarirenConfig
{
    IBrarirenSettings Settings { get; }
    string SiteId { get; }
}
