/*
 * Collects embed settings through chainable setters and turns them into the nested dictionary
 * shape that DiscordWebhookService serializes to JSON for a webhook post. ToDictionary writes only
 * the non-empty parts, trims text to length limits and stamps the current time on each call, so it
 * can run again after edits.
 */
using System;
using System.Collections.Generic;

namespace DordeBex.Discord
{
    /// <summary>
    /// Builds Discord embed objects for webhook JSON payloads.
    /// </summary>
    public class DiscordEmbed
    {
        public string Title;
        public string Description;
        /// <summary>
        /// Blue unless SetColor changes it; besides the timestamp, color is the one key
        /// ToDictionary always writes.
        /// </summary>
        public int Color = DiscordColors.Blue;
        public string AuthorName;
        public string AuthorIconUrl;
        public string FooterText;
        public string ThumbnailUrl;
        public string ImageUrl;
        /// <summary>
        /// Kept in insertion order, and ToDictionary emits the fields in that same order.
        /// </summary>
        public List<EmbedField> Fields = new List<EmbedField>();

        public struct EmbedField
        {
            public string Name;
            public string Value;
            public bool Inline;
        }

        /// <summary>
        /// Each setter returns this so calls chain; a null or empty value leaves that key out of
        /// ToDictionary's result.
        /// </summary>
        public DiscordEmbed SetTitle(string title) { Title = title; return this; }
        public DiscordEmbed SetDescription(string desc) { Description = desc; return this; }
        public DiscordEmbed SetColor(int color) { Color = color; return this; }
        public DiscordEmbed SetAuthor(string name, string iconUrl = null) { AuthorName = name; AuthorIconUrl = iconUrl; return this; }
        public DiscordEmbed SetFooter(string text) { FooterText = text; return this; }
        public DiscordEmbed SetThumbnail(string url) { ThumbnailUrl = url; return this; }
        public DiscordEmbed SetImage(string url) { ImageUrl = url; return this; }
        public DiscordEmbed AddField(string name, string value, bool inline = false)
        {
            Fields.Add(new EmbedField { Name = name, Value = value, Inline = inline });
            return this;
        }

        /// <summary>
        /// Converts this embed to the Discord webhook embed dictionary format.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            var embed = new Dictionary<string, object>();

            // An over-long title is cut to 253 characters plus three dots, 256 in all: a
            // 300-character title keeps characters 0 to 252. Description and footer follow the
            // same rule at 4096 and 2048.
            if (!string.IsNullOrEmpty(Title))
                embed["title"] = Title.Length > 256 ? Title.Substring(0, 253) + "..." : Title;

            if (!string.IsNullOrEmpty(Description))
                embed["description"] = Description.Length > 4096 ? Description.Substring(0, 4093) + "..." : Description;

            embed["color"] = Color;

            if (!string.IsNullOrEmpty(AuthorName))
            {
                var author = new Dictionary<string, object> { { "name", AuthorName } };
                if (!string.IsNullOrEmpty(AuthorIconUrl)) author["icon_url"] = AuthorIconUrl;
                embed["author"] = author;
            }

            if (!string.IsNullOrEmpty(FooterText))
                embed["footer"] = new Dictionary<string, object> { { "text", FooterText.Length > 2048 ? FooterText.Substring(0, 2045) + "..." : FooterText } };

            if (!string.IsNullOrEmpty(ThumbnailUrl))
                embed["thumbnail"] = new Dictionary<string, object> { { "url", ThumbnailUrl } };

            if (!string.IsNullOrEmpty(ImageUrl))
                embed["image"] = new Dictionary<string, object> { { "url", ImageUrl } };

            if (Fields.Count > 0)
            {
                var fieldsList = new List<Dictionary<string, object>>();
                foreach (var f in Fields)
                {
                    // An empty name or value becomes a zero-width space, so the field is still
                    // sent with text that looks blank rather than with no text at all.
                    fieldsList.Add(new Dictionary<string, object>
                    {
                        { "name", string.IsNullOrEmpty(f.Name) ? "\u200B" : f.Name },
                        { "value", string.IsNullOrEmpty(f.Value) ? "\u200B" : f.Value },
                        { "inline", f.Inline }
                    });
                }
                embed["fields"] = fieldsList;
            }

            // Each call stamps the current UTC time in round-trip ISO 8601 form, so serializing
            // the same embed twice gives two different timestamps.
            embed["timestamp"] = DateTime.UtcNow.ToString("o");

            return embed;
        }
    }
}
