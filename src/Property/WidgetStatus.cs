/*
 * Three states, so Default can be told apart from explicit Enabled or Disabled.
 */
namespace Brariren.Optimizely.Plugin.Property
{
    public enum WidgetStatus
    {
        Default,
        Enabled,
        Disabled
    }
}
