/*
 * Builds the hover name shown for a player who has a title. The title text and the format have '<'
 * and '>' swapped for look-alike characters, so neither can form rich-text tags. When title colors
 * are enabled and the definition's color parses, a color tag wraps the title. The placeholders are
 * then filled in, with a plain fallback when any placeholder is left over.
 */
using System;
using System.Text;
using ElveZa.Configuration;
using ElveZa.Data;
using UnityEngine;

namespace ElveZa.Runtime
{
    internal static class TitleTextFormatter
    {
        internal static string FormatHoverName(string playerName, TitleDefinition definition)
        {
            if (definition == null)
            {
                return playerName ?? string.Empty;
            }

            string player = playerName ?? string.Empty;
            string title = SanitizeLiteral(definition.DisplayName);
            // A blank NameFormat falls back to "{player} the {title}".
            string format = string.IsNullOrWhiteSpace(definition.NameFormat) ? "{player} the {title}" : SanitizeFormat(definition.NameFormat);
            Color color;
            if (BARConfig.UseTitleColors != null && BARConfig.UseTitleColors.Value && definition.TryGetColor(out color))
            {
                // The tag is built only after TryGetColor has parsed the hex. Example: "ff0000"
                // becomes <color=#ff0000>.
                string hex = NormalizeColorHex(definition.ColorHex);
                title = "<color=" + hex + ">" + title + "</color>";
            }

            // Example: the format "{title} {player}" with player "Ragnar" and title "Jarl" gives
            // "Jarl Ragnar". Replacement is case-sensitive but the check below is not, so a
            // "{Player}" left in the format falls back to "player title".
            string formatted = format.Replace("{player}", player).Replace("{title}", title);
            if (formatted.IndexOf("{player}", StringComparison.OrdinalIgnoreCase) >= 0 ||
                formatted.IndexOf("{title}", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return player + " " + title;
            }

            return formatted.Trim();
        }

        internal static string SanitizeLiteral(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Example: "<b>Jarl</b>" becomes "‹b›Jarl‹/b›", which shows as plain text.
            return value.Replace('<', '‹').Replace('>', '›');
        }

        private static string SanitizeFormat(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "{player} the {title}";
            }

            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '<')
                {
                    builder.Append('‹');
                }
                else if (c == '>')
                {
                    builder.Append('›');
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        private static string NormalizeColorHex(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // Only reached through FormatHoverName after TryGetColor succeeded, so this
                // default is not used there.
                return "#FFFFFF";
            }

            string trimmed = value.Trim();
            if (!trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                trimmed = "#" + trimmed;
            }

            return trimmed;
        }
    }
}
