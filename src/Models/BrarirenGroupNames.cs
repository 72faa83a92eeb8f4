/*
 * Declares the "Brariren" tab group that content properties can name in their Display GroupName.
 */
using System.ComponentModel.DataAnnotations;

namespace Brariren.Optimizely.Plugin.Models
{
    [EPiServer.DataAnnotations.GroupDefinitions]
    public class BrarirenGroupNames
    {
        [Display(GroupName = "Brariren")]
        public const string Brariren = "Brariren";
    }
}
