/*
 * Adds a switch for preventing Commerce editor integration to the settings.
 */
namespace Brariren.Optimizely.Plugin.Interfaces;

public interface IBrarirenCommerceSettings : IBrarirenSettings
{
    public bool PreventCommerceEditorIntegration { get; }
}
