/*
 * Returns the Name from an enum member's DisplayAttribute when it has one, and otherwise the
 * member's plain name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace CampaignEditor.Helpers
{
    public static class EnumExtensions
    {
        public static string GetDisplayName(this Enum value)
        {
            // GetField finds nothing for a value that is not a single named member, so that value
            // falls back to ToString.
            var displayAttribute = value.GetType()
                                      .GetField(value.ToString())
                                      ?.GetCustomAttribute<DisplayAttribute>();

            return displayAttribute?.Name ?? value.ToString();
        }
    }
}
