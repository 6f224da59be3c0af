// How the game writes a name, and how a name is made safe to draw with TMP.

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace PeldaDex.Shared
{
    internal static class PlayerNames
    {
        /// <summary>The name on this player's label, with its open tags closed.</summary>
        public static string Of(PlayerController player)
        {
            string name = player != null && player.PlayerNameText != null
                ? player.PlayerNameText.text : null;
            // Null when there is no label or the name is blank.
            return string.IsNullOrWhiteSpace(name) ? null : ForText(name.Trim());
        }

        /// <summary>A raw name with nothing in it that TMP would read as a tag.</summary>
        public static string Plain(string name) { return name.Replace("<", "‹"); }

        public static string WithoutTags(string name)
        {
            // Strips anything shaped like a tag, whether TMP knows it or not.
            return Tag.Replace(name, "");
        }

        /// <summary>
        /// The name with every tag it left open closed again, innermost first.
        /// </summary>
        public static string ForText(string name)
        {
            var open = new List<string>();
            bool noparse = false;
            foreach (Match m in Tag.Matches(name))
            {
                // <#...> is the short form of a color tag, so it is closed with </color>.
                string key = m.Groups[2].Value == "#" ? "color"
                                                      : m.Groups[2].Value.ToLowerInvariant();
                bool closing = m.Groups[1].Value == "/";
                // Unknown tags are left as they are. Inside noparse, only its own closer counts.
                if (!Closable.Contains(key) || (noparse && !(closing && key == "noparse"))) continue;
                if (closing)
                {
                    int at = open.LastIndexOf(key);     // a closer with no opener closes nothing
                    if (at >= 0) open.RemoveAt(at);
                }
                else open.Add(key);
                noparse = open.Contains("noparse");
            }
            var sb = new StringBuilder(name);
            // For example, "<b><color=red>Al" gets "</color></b>" added.
            for (int i = open.Count - 1; i >= 0; i--) sb.Append("</").Append(open[i]).Append('>');
            return sb.ToString();
        }

        private static readonly HashSet<string> Closable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "color", "b", "i", "u", "s", "size", "font", "font-weight", "material", "mark",
            "gradient", "cspace", "mspace", "voffset", "alpha", "indent", "line-height",
            "line-indent", "align", "rotate", "lowercase", "uppercase", "allcaps", "smallcaps",
            "sup", "sub", "width", "margin", "nobr", "link", "style", "noparse",
        };
        /// <summary>
        /// Group 1 is the slash of a closer, group 2 the tag name or "#". Anything after the name
        /// inside the brackets is ignored.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"<(/?)(#|[A-Za-z][\w-]*)[^<>]*>");

        /// <summary>
        /// The game's font for the text in its player-name labels, taken from one on the scene.
        /// </summary>
        public static TMP_FontAsset NameTagFont()
        {
            // Once found it stays; until then a lookup at most once a second, not every frame.
            if (_font == null && Time.unscaledTime >= _nextFontLookup)
            {
                _nextFontLookup = Time.unscaledTime + 1f;
                var controller = UnityEngine.Object.FindAnyObjectByType<PlayerController>();
                if (controller != null && controller.PlayerNameText != null)
                    _font = controller.PlayerNameText.font;
            }
            return _font;
        }

        private static TMP_FontAsset _font;
        private static float _nextFontLookup;
    }
}
