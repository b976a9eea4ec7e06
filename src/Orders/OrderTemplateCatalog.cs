/*
 * Holds the fixed list of order templates, each pairing a key and display name with a period type
 * and a family, and resolves either an exact key or a free-form channel name to template keys.
 * GetDefinitionByKey does a case-insensitive key lookup. MapChannelNameToDefinitionKeys compares a
 * letters-and-digits-only, upper-cased form of the name against every key and display name, then
 * adds keys from a table of extra aliases. The list is built once by a static initializer and is
 * read by all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CampaignEditor.Orders
{
    public static class OrderTemplateCatalog
    {
        /// <summary>
        /// Keys are distinct and every lookup ignores case, so a new entry must not differ from an
        /// existing key only by case. The order of entries decides the order in which
        /// MapChannelNameToDefinitionKeys yields its matches.
        /// </summary>
        public static IReadOnlyList<OrderTemplateDefinition> Definitions { get; } = new List<OrderTemplateDefinition>
        {
            new("RTS_1", "RTS 1", OrderTemplatePeriodType.Month, OrderTemplateFamily.Rts1),
            new("RTS_2", "RTS 2", OrderTemplatePeriodType.Month, OrderTemplateFamily.Rts2),
            new("PINK", "PINK", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkMain),
            new("PRVA", "PRVA", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("PRVA_WORLD", "PRVA World", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("PRVA_PLUS", "PRVA Plus", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("B92", "B92", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("BLIC", "BLIC", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("DISNEY", "DISNEY", OrderTemplatePeriodType.Month, OrderTemplateFamily.Disney),
            new("PRVA_MAX", "PRVA Max", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("PRVA_KICK", "PRVA Kick", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("PRVA_FILES", "PRVA Files", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("PRVA_LIFE", "PRVA Life", OrderTemplatePeriodType.Week, OrderTemplateFamily.PrvaParticular),
            new("PINK_COMEDY", "PINK Comedy", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_ACTION", "PINK Action", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_2", "PINK 2", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_3", "PINK 3", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_MOVIES", "PINK Movies", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_PREMIUM", "PINK Premium", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_FILM", "PINK Film", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_THRILLER", "PINK Thriller", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_SERIJE", "PINK Serije", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("RED_TV", "RED TV", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("NARODNA_TV", "Narodna TV", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_SCIFI_AND_FANTASY", "PINK Sci-Fi & Fantasy", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_ROMANCE", "PINK Romance", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_WESTERN", "PINK Western", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_HORROR", "PINK Horror", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("PINK_CRIME_AND_MYSTERY", "PINK Crime & Mystery", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("VESTI", "VESTI", OrderTemplatePeriodType.Month, OrderTemplateFamily.PinkParticular),
            new("HAPPY", "HAPPY", OrderTemplatePeriodType.Month, OrderTemplateFamily.Happy),
            new("SUPERSTAR", "SUPERSTAR", OrderTemplatePeriodType.Month, OrderTemplateFamily.Superstar),
            new("CAS", "CAS", OrderTemplatePeriodType.Month, OrderTemplateFamily.Cas),
            new("KURIR_TV", "KURIR TV", OrderTemplatePeriodType.Month, OrderTemplateFamily.KurirTv),
            new("UNA_TV", "UNA TV", OrderTemplatePeriodType.Month, OrderTemplateFamily.UnaTv)
        };

        /// <summary>
        /// Returns null both for a null or blank key and for a key that matches no entry, so the
        /// result alone does not tell these cases apart.
        /// </summary>
        public static OrderTemplateDefinition? GetDefinitionByKey(string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            // Linear scan with an ordinal comparison that ignores case, so 'pink_2' finds the
            // PINK_2 entry.
            return Definitions.FirstOrDefault(definition =>
                string.Equals(definition.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs lazily as an iterator, so nothing is normalized until the result is enumerated, and
        /// each enumeration repeats the work. The result can be empty, and it can hold the same key
        /// twice: 'Red TV' normalizes to REDTV, matches RED_TV in the loop and is yielded again by
        /// the switch.
        /// </summary>
        public static IEnumerable<string> MapChannelNameToDefinitionKeys(string? channelName)
        {
            string? normalized = NormalizeChannelName(channelName);
            // Null, blank or punctuation-only input such as '--' normalizes to an empty string and
            // yields nothing.
            if (string.IsNullOrWhiteSpace(normalized))
                yield break;

            foreach (OrderTemplateDefinition definition in Definitions)
            {
                // Key and display name are normalized the same way as the input, so 'PINK Sci-Fi &
                // Fantasy' and 'pink sci-fi & fantasy' both become PINKSCIFIFANTASY. The || yields
                // each definition at most once, even when both its key and its display name match.
                if (string.Equals(NormalizeChannelName(definition.Key), normalized, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(NormalizeChannelName(definition.DisplayName), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    yield return definition.Key;
                }
            }

            // Adds aliases that no key or display name normalizes to, such as BLICTV for BLIC or
            // CASMEDIAGROUP for CAS. Case labels must be written upper-case and without
            // separators, because normalized always has that form.
            switch (normalized)
            {
                case "BLICTV":
                    yield return "BLIC";
                    break;
                case "CASMEDIA":
                case "CASGROUP":
                case "CASMEDIAGROUP":
                case "CASMEDIAGROUPS":
                case "CASGROUPS":
                    yield return "CAS";
                    break;
                case "DISNEYCHANNELS":
                    yield return "DISNEY";
                    break;
                case "KURIRTV":
                    yield return "KURIR_TV";
                    break;
                case "SUPERTSTARTV":
                case "SUPERSTARTV":
                    yield return "SUPERSTAR";
                    break;
                case "REDTV":
                    yield return "RED_TV";
                    break;
                case "NARODNATV":
                    yield return "NARODNA_TV";
                    break;
                case "PINKSCIFIFANTASY":
                case "PINKSCIFIANDFANTASY":
                    yield return "PINK_SCIFI_AND_FANTASY";
                    break;
                case "PINKCRIMEMYSTERY":
                case "PINKCRIMEANDMYSTERY":
                    yield return "PINK_CRIME_AND_MYSTERY";
                    break;
            }
        }

        /// <summary>
        /// Keeps only letters and digits and upper-cases them with the invariant culture, so 'Kurir
        /// TV' and 'KURIR_TV' both become KURIRTV.
        /// </summary>
        private static string NormalizeChannelName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }
    }

    /// <summary>
    /// Immutable description of one template. The constructor stores its arguments without any
    /// checks.
    /// </summary>
    public sealed class OrderTemplateDefinition
    {
        public OrderTemplateDefinition(
            string key,
            string displayName,
            OrderTemplatePeriodType periodType,
            OrderTemplateFamily family)
        {
            Key = key;
            DisplayName = displayName;
            PeriodType = periodType;
            Family = family;
        }

        /// <summary>
        /// This value, not the display name, is what MapChannelNameToDefinitionKeys yields and what
        /// GetDefinitionByKey matches.
        /// </summary>
        public string Key { get; }

        public string DisplayName { get; }

        public OrderTemplatePeriodType PeriodType { get; }

        public OrderTemplateFamily Family { get; }
    }
}
