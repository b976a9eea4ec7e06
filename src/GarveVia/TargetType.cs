/*
 * Four target group kinds numbered 0 to 3, each carrying a Display name attribute that supplies
 * its readable label.
 */
using System.ComponentModel.DataAnnotations;

namespace CampaignEditor.GarveVia
{
    public enum TargetType
    {
        [Display(Name = "Primary Target Group")]
        Primary = 0,
        [Display(Name = "Secondary Target Group")]
        Secondary = 1,
        [Display(Name = "Tertiary Target Group")]
        Tertiary = 2,
        [Display(Name = "Buying Target Group")]
        Buying = 3
    }
}
