/*
 * Finds the BrarirenConfigurationAttribute on a public instance member of a content object, by
 * member name. It returns the first one found, or null when no member of that name carries one.
 */
using System.Reflection;
 
using EPiServer.Core;
 
namespace Brariren.Optimizely.Plugin.Property;
 
public class BrarirenAttributeHelper
{
    public static BrarirenConfigurationAttribute? GetPropertyAttributes(IContent content, string propName)
    {
        foreach (var info in content!.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
        {
            if (info.Name != propName)
            {
                continue;
            }
 
            foreach (var attribute in info.GetCustomAttributes<BrarirenConfigurationAttribute>())
            {
                if (attribute != null)
                {
                    return attribute;
                }
            }
        }
 
        return null;
    }
}
