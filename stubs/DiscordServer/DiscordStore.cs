// Stand-in for Discord's REST API (stubs/DiscordServer): the state behind it - bot user, guild
// roles and members, channels with their webhooks, messages (snowflake ids), attachments and
// reactions - and Discord's own rules for building and checking messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiscordServer
{
    /// <summary>A Discord JSON error: status code plus {"message", "code", "errors"}.</summary>
    public sealed class ApiException : Exception
    {
        public readonly int Status;
        public readonly JObject Body;

        public ApiException(int status, int code, string message, JObject errors = null)
            : base(message)
        {
            Status = status;
            Body = new JObject { ["message"] = message, ["code"] = code };
            if (errors != null) Body["errors"] = errors;
        }

        /// <summary>400 Invalid Form Body with the error at a path such as embeds.0.fields.3.value.</summary>
        public static ApiException FormError(string path, string errorCode, string message)
        {
            var leaf = new JObject { ["_errors"] = new JArray(new JObject { ["code"] = errorCode, ["message"] = message }) };
            string[] keys = path.Split('.');
            for (int i = keys.Length - 1; i >= 0; i--)
                leaf = new JObject { [keys[i]] = leaf };
            return new ApiException(400, 50035, "Invalid Form Body", leaf);
        }
    }

    internal sealed class ChannelState
    {
        public string Id;
        public string Name;
        public string WebhookId;
        public string WebhookToken;
        public string WebhookName;
        public readonly List<StoredMessage> Messages = new List<StoredMessage>();
    }

    internal sealed class StoredMessage
    {
        public string Id;
        public ulong IdNumber;
        public JObject Message;
        /// <summary>The JSON the poster sent (payload_json for multipart), as received.</summary>
        public JObject Request;
        public readonly List<ReactionState> Reactions = new List<ReactionState>();
    }

    internal sealed class ReactionState
    {
        public string Emoji;
        public readonly List<string> UserIds = new List<string>();
    }

    internal sealed class StoredFile
    {
        public byte[] Data;
        public string ContentType;
    }

    internal sealed class DiscordStore
    {
        const long DiscordEpochMs = 1420070400000L;
        static readonly Regex UserMentionRx = new Regex("<@!?(\\d{17,20})>", RegexOptions.Compiled);
        static readonly Regex RoleMentionRx = new Regex("<@&(\\d{17,20})>", RegexOptions.Compiled);

        public readonly object Gate = new object();
        public readonly string BotToken;
        public readonly JObject BotUser;
        public readonly string GuildId;
        public readonly string GuildName;
        public readonly List<JObject> Roles = new List<JObject>();
        public readonly List<JObject> Members = new List<JObject>();
        public readonly Dictionary<string, JObject> Users = new Dictionary<string, JObject>();
        public readonly List<ChannelState> Channels = new List<ChannelState>();
        public readonly string FilesDir;
        /// <summary>Scheme + host (+ port) that attachment URLs start with.</summary>
        public string CdnBase;

        readonly Dictionary<string, StoredFile> _attachments = new Dictionary<string, StoredFile>(StringComparer.Ordinal);
        readonly HashSet<ulong> _usedIds = new HashSet<ulong>();
        ulong _lastId;
        int _increment;

        public DiscordStore(string seedPath, string filesDir)
        {
            FilesDir = Path.GetFullPath(filesDir);
            var seed = (JObject)ParseJson(File.ReadAllText(seedPath));
            BotToken = (string)seed["bot"]["token"];
            BotUser = UserJson((JObject)seed["bot"]["user"]);
            Users[(string)BotUser["id"]] = BotUser;

            var guild = (JObject)seed["guild"];
            GuildId = (string)guild["id"];
            GuildName = (string)guild["name"];
            foreach (JObject r in guild["roles"])
            {
                int color = (int?)r["color"] ?? 0;
                Roles.Add(new JObject
                {
                    ["id"] = (string)r["id"],
                    ["name"] = (string)r["name"],
                    ["description"] = null,
                    ["permissions"] = (string)r["permissions"] ?? "0",
                    ["position"] = (int?)r["position"] ?? 0,
                    ["color"] = color,
                    ["colors"] = new JObject { ["primary_color"] = color, ["secondary_color"] = null, ["tertiary_color"] = null },
                    ["hoist"] = (bool?)r["hoist"] ?? false,
                    ["managed"] = (bool?)r["managed"] ?? false,
                    ["mentionable"] = (bool?)r["mentionable"] ?? false,
                    ["icon"] = null,
                    ["unicode_emoji"] = null,
                    ["flags"] = 0,
                });
            }
            foreach (JObject m in guild["members"])
            {
                var user = UserJson((JObject)m["user"]);
                string id = (string)user["id"];
                if (!Users.ContainsKey(id)) Users[id] = user;
                Members.Add(new JObject
                {
                    ["avatar"] = null,
                    ["banner"] = null,
                    ["communication_disabled_until"] = null,
                    ["flags"] = 0,
                    ["joined_at"] = (string)m["joined_at"] ?? "2024-01-01T00:00:00.000000+00:00",
                    ["nick"] = (string)m["nick"],
                    ["pending"] = false,
                    ["premium_since"] = null,
                    ["roles"] = new JArray((m["roles"] ?? new JArray()).Select(t => (string)t).Where(r => r != GuildId)),
                    ["user"] = Users[id],
                    ["mute"] = false,
                    ["deaf"] = false,
                });
            }
            Members.Sort((a, b) => ParseId((string)a["user"]["id"]).CompareTo(ParseId((string)b["user"]["id"])));

            foreach (JObject c in seed["channels"])
            {
                var hook = c["webhook"] as JObject;
                Channels.Add(new ChannelState
                {
                    Id = (string)c["id"],
                    Name = (string)c["name"],
                    WebhookId = (string)hook?["id"],
                    WebhookToken = (string)hook?["token"],
                    WebhookName = (string)hook?["name"] ?? "Captain Hook",
                });
            }
        }

        static JObject UserJson(JObject u)
        {
            // The discriminator is fixed at "0" whatever the seed holds, unlike Discord, which
            // still gives bot accounts a four-digit discriminator.
            var user = new JObject
            {
                ["id"] = (string)u["id"],
                ["username"] = (string)u["username"],
                ["avatar"] = (string)u["avatar"],
                ["discriminator"] = "0",
                ["public_flags"] = 0,
                ["flags"] = 0,
                ["global_name"] = (string)u["global_name"],
            };
            if ((bool?)u["bot"] == true) user["bot"] = true;
            return user;
        }

        /// <summary>Parses JSON keeping date-like strings as strings (Discord's timestamps stay as sent).</summary>
        public static JToken ParseJson(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(reader);
        }

        public static ulong ParseId(string s)
        {
            return ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out ulong v) ? v : 0UL;
        }

        public static string Timestamp(DateTime utc)
        {
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);
        }

        /// <summary>Snowflake for a moment: milliseconds since 2015-01-01 shifted left 22, plus an increment.
        /// Ids for "now" always grow; a backdated one is unique but lies where its time puts it.</summary>
        public ulong NewId(DateTime utc, bool backdated)
        {
            long ms = Math.Max(0, new DateTimeOffset(utc.ToUniversalTime()).ToUnixTimeMilliseconds() - DiscordEpochMs);
            // Only the low 12 bits hold an increment here, unlike Discord, whose snowflakes also
            // carry worker and process ids in bits 12 to 21. This stub leaves those bits at zero
            // unless a carry from the bump or the uniqueness loop reaches them.
            ulong id = ((ulong)ms << 22) | (uint)(_increment++ & 0xFFF);
            if (!backdated)
            {
                if (id <= _lastId) id = _lastId + 1;
                _lastId = id;
            }
            while (!_usedIds.Add(id)) id++;
            return id;
        }

        // ------------------------------------------------------------------ lookups

        /// <summary>A channel by id; byName also by its name (for /_test/ and the library accessors).</summary>
        public ChannelState Channel(string idOrName, bool byName = true)
        {
            // Discord finds channels by id only, while with byName this stub also accepts a
            // channel name, compared case-insensitively.
            var ch = Channels.FirstOrDefault(c => c.Id == idOrName || (byName && string.Equals(c.Name, idOrName, StringComparison.OrdinalIgnoreCase)));
            if (ch == null) throw new ApiException(404, 10003, "Unknown Channel");
            return ch;
        }

        public StoredMessage Message(ChannelState ch, string messageId)
        {
            var m = ch.Messages.FirstOrDefault(x => x.Id == messageId);
            if (m == null) throw new ApiException(404, 10008, "Unknown Message");
            return m;
        }

        public JObject Member(string userId)
        {
            var m = Members.FirstOrDefault(x => (string)x["user"]["id"] == userId);
            if (m == null) throw new ApiException(404, 10007, "Unknown Member");
            return m;
        }

        public JObject User(string userId)
        {
            if (userId != null && Users.TryGetValue(userId, out var u)) return u;
            throw new ApiException(404, 10013, "Unknown User");
        }

        public bool TryGetAttachment(string path, out StoredFile file)
        {
            return _attachments.TryGetValue(path, out file);
        }

        /// <summary>Bytes behind a URL the stand-in serves (an attachment or a file), else null.</summary>
        public byte[] LocalBytes(string url)
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            if (_attachments.TryGetValue(path, out var f)) return f.Data;
            string full = Path.GetFullPath(Path.Combine(FilesDir, path.TrimStart('/')));
            if (full.StartsWith(FilesDir, StringComparison.Ordinal) && File.Exists(full)) return File.ReadAllBytes(full);
            return null;
        }

        // ------------------------------------------------------------------ messages

        /// <summary>Creates a message as Discord does for a bot, webhook or user post.</summary>
        public StoredMessage CreateMessage(ChannelState ch, JObject author, string webhookId, JObject payload,
                                           List<MultipartPart> files, DateTime? when, List<(string Url, string Name)> linked = null)
        {
            linked = linked ?? new List<(string Url, string Name)>();
            payload = payload ?? new JObject();
            string content = (string)payload["content"] ?? string.Empty;
            var embeds = payload["embeds"] as JArray ?? new JArray();
            var fileParts = (files ?? new List<MultipartPart>()).Where(p => p.FileName != null || (p.Name != null && p.Name.StartsWith("file", StringComparison.Ordinal))).ToList();

            if (content.Length > 2000) throw ApiException.FormError("content", "BASE_TYPE_MAX_LENGTH", "Must be 2000 or fewer in length.");
            CheckEmbeds(embeds);
            // Discord also accepts a message whose only content is stickers or a poll, while this
            // stub counts only text, embeds, uploaded files and linked files as content.
            if (content.Trim().Length == 0 && embeds.Count == 0 && fileParts.Count == 0 && linked.Count == 0)
                throw new ApiException(400, 50006, "Cannot send an empty message");
            if (fileParts.Count > 10) throw ApiException.FormError("files", "BASE_TYPE_MAX_LENGTH", "Must be 10 or fewer in length.");

            // Discord always stamps a message with the time it arrives, while here a time passed
            // by the caller backdates both the timestamp and the snowflake.
            DateTime utc = when ?? DateTime.UtcNow;
            ulong idNumber = NewId(utc, when.HasValue);
            string id = idNumber.ToString(CultureInfo.InvariantCulture);

            var attachments = new JArray();
            // Attachment metadata a poster sends in the payload's attachments array, such as
            // descriptions, is never read here, unlike Discord, which applies it to the uploaded
            // files.
            foreach (var part in fileParts)
            {
                string fileName = (part.FileName ?? part.Name ?? "file").Replace(' ', '_');
                string contentType = string.IsNullOrEmpty(part.ContentType) || part.ContentType == "application/octet-stream"
                    ? ImageInfo.ContentTypeFor(fileName) : part.ContentType;
                string attId = NewId(DateTime.UtcNow, false).ToString(CultureInfo.InvariantCulture);
                string path = "/attachments/" + ch.Id + "/" + attId + "/" + fileName;
                _attachments[path] = new StoredFile { Data = part.Data, ContentType = contentType };
                // Discord's CDN attachment URLs carry signed query parameters, while these are
                // plain, unsigned paths under CdnBase.
                string url = CdnBase + "/attachments/" + ch.Id + "/" + attId + "/" + Uri.EscapeDataString(fileName);
                attachments.Add(AttachmentJson(attId, fileName, part.Data, url, contentType));
            }
            // Files a person's message links to (already stored elsewhere, e.g. in the files folder).
            foreach (var f in linked)
            {
                string attId = NewId(DateTime.UtcNow, false).ToString(CultureInfo.InvariantCulture);
                attachments.Add(AttachmentJson(attId, f.Name, LocalBytes(f.Url), f.Url, ImageInfo.ContentTypeFor(f.Name)));
            }

            embeds = (JArray)embeds.DeepClone();
            foreach (var e in embeds.OfType<JObject>())
            {
                if (e["type"] == null) e["type"] = "rich";
                foreach (string key in new[] { "image", "thumbnail" })
                {
                    if (!(e[key] is JObject media)) continue;
                    string url = (string)media["url"];
                    if (url != null && url.StartsWith("attachment://", StringComparison.Ordinal))
                    {
                        string name = url.Substring("attachment://".Length);
                        var att = attachments.OfType<JObject>().FirstOrDefault(x => (string)x["filename"] == name);
                        if (att == null) continue;
                        media["url"] = att["url"];
                        media["proxy_url"] = att["proxy_url"];
                        if (att["width"] != null) { media["width"] = att["width"]; media["height"] = att["height"]; }
                    }
                    else if (url != null && media["proxy_url"] == null)
                        media["proxy_url"] = url;
                }
            }

            // components is always an empty array and flags is copied as sent, unlike Discord,
            // which returns the components a bot or webhook sent and lets a sender set only some
            // flags.
            var msg = new JObject
            {
                ["type"] = 0,
                ["channel_id"] = ch.Id,
                ["content"] = content,
                ["attachments"] = attachments,
                ["embeds"] = embeds,
                ["timestamp"] = Timestamp(utc),
                ["edited_timestamp"] = null,
                ["flags"] = (int?)payload["flags"] ?? 0,
                ["components"] = new JArray(),
                ["id"] = id,
                ["author"] = author.DeepClone(),
                ["mentions"] = new JArray(),
                ["mention_roles"] = new JArray(),
                ["pinned"] = false,
                ["mention_everyone"] = false,
                ["tts"] = (bool?)payload["tts"] ?? false,
            };
            if (webhookId != null) msg["webhook_id"] = webhookId;
            SetMentions(msg, content, payload["allowed_mentions"] as JObject);

            if (payload["message_reference"] is JObject reference && reference["message_id"] != null)
            {
                string refId = (string)reference["message_id"];
                var target = ch.Messages.FirstOrDefault(x => x.Id == refId);
                if (target == null && (bool?)reference["fail_if_not_exists"] != false)
                    throw ApiException.FormError("message_reference", "MESSAGE_REFERENCE_UNKNOWN_MESSAGE", "Unknown message");
                if (target != null)
                {
                    msg["type"] = 19;
                    msg["message_reference"] = new JObject { ["type"] = 0, ["channel_id"] = ch.Id, ["message_id"] = refId, ["guild_id"] = GuildId };
                    msg["referenced_message"] = Render(target);
                }
            }

            var stored = new StoredMessage { Id = id, IdNumber = idNumber, Message = msg, Request = (JObject)payload.DeepClone() };
            int at = ch.Messages.FindIndex(x => x.IdNumber > idNumber);
            if (at < 0) ch.Messages.Add(stored);
            else ch.Messages.Insert(at, stored);
            return stored;
        }

        public JObject AttachmentJson(string id, string fileName, byte[] data, string url, string contentType)
        {
            // proxy_url is the same address as url here, unlike Discord, which gives attachments a
            // separate media-proxy address.
            var att = new JObject
            {
                ["id"] = id,
                ["filename"] = fileName,
                ["size"] = data?.Length ?? 0,
                ["url"] = url,
                ["proxy_url"] = url,
                ["content_type"] = contentType,
            };
            if (ImageInfo.TryGetSize(data, out int w, out int h))
            {
                att["width"] = w;
                att["height"] = h;
            }
            return att;
        }

        void SetMentions(JObject msg, string content, JObject allowed)
        {
            var mentions = new JArray();
            foreach (Match m in UserMentionRx.Matches(content))
            {
                if (Users.TryGetValue(m.Groups[1].Value, out var u) && !mentions.Any(x => (string)x["id"] == (string)u["id"]))
                    mentions.Add(u.DeepClone());
            }
            var roles = new JArray();
            foreach (Match m in RoleMentionRx.Matches(content))
            {
                string rid = m.Groups[1].Value;
                if (Roles.Any(r => (string)r["id"] == rid) && !roles.Any(x => (string)x == rid))
                    roles.Add(rid);
            }
            msg["mentions"] = mentions;
            msg["mention_roles"] = roles;
            bool everyoneAllowed = allowed == null || (allowed["parse"] is JArray parse && parse.Any(p => (string)p == "everyone"));
            // No permission is checked here, unlike Discord, which sets mention_everyone for a bot
            // or user post only when the author holds the Mention Everyone permission in the
            // channel.
            msg["mention_everyone"] = everyoneAllowed && (content.Contains("@everyone") || content.Contains("@here"));
        }

        /// <summary>Discord's limits for embeds: 10 embeds, title 256, description 4096, 25 fields
        /// (name 256, value 1024, both required), footer 2048, author 256, 6000 characters in all.</summary>
        static void CheckEmbeds(JArray embeds)
        {
            if (embeds.Count > 10) throw ApiException.FormError("embeds", "BASE_TYPE_MAX_LENGTH", "Must be 10 or fewer in length.");
            int total = 0;
            for (int i = 0; i < embeds.Count; i++)
            {
                if (!(embeds[i] is JObject e)) throw ApiException.FormError("embeds." + i, "MODEL_TYPE_CONVERT", "Only dictionaries may be used in a ModelType");
                total += Check(e, "title", 256, "embeds." + i + ".title");
                total += Check(e, "description", 4096, "embeds." + i + ".description");
                if (e["footer"] is JObject footer) total += Check(footer, "text", 2048, "embeds." + i + ".footer.text");
                if (e["author"] is JObject author) total += Check(author, "name", 256, "embeds." + i + ".author.name");
                if (e["fields"] is JArray fields)
                {
                    if (fields.Count > 25) throw ApiException.FormError("embeds." + i + ".fields", "BASE_TYPE_MAX_LENGTH", "Must be 25 or fewer in length.");
                    for (int f = 0; f < fields.Count; f++)
                    {
                        var field = fields[f] as JObject ?? new JObject();
                        string at = "embeds." + i + ".fields." + f;
                        if (string.IsNullOrEmpty((string)field["name"])) throw ApiException.FormError(at + ".name", "BASE_TYPE_REQUIRED", "This field is required");
                        if (string.IsNullOrEmpty((string)field["value"])) throw ApiException.FormError(at + ".value", "BASE_TYPE_REQUIRED", "This field is required");
                        total += Check(field, "name", 256, at + ".name");
                        total += Check(field, "value", 1024, at + ".value");
                    }
                }
            }
            if (total > 6000) throw ApiException.FormError("embeds", "MAX_EMBED_SIZE_EXCEEDED", "Embed size exceeds maximum size of 6000");
        }

        static int Check(JObject o, string key, int max, string path)
        {
            string s = o[key]?.Type == JTokenType.String ? (string)o[key] : null;
            if (s == null) return 0;
            if (s.Length > max) throw ApiException.FormError(path, "BASE_TYPE_MAX_LENGTH", "Must be " + max + " or fewer in length.");
            return s.Length;
        }

        /// <summary>Edits content / embeds of a message, as PATCH does.</summary>
        public void EditMessage(StoredMessage m, JObject payload)
        {
            if (payload["content"] != null)
            {
                string content = (string)payload["content"] ?? string.Empty;
                if (content.Length > 2000) throw ApiException.FormError("content", "BASE_TYPE_MAX_LENGTH", "Must be 2000 or fewer in length.");
                m.Message["content"] = content;
                SetMentions(m.Message, content, payload["allowed_mentions"] as JObject);
            }
            if (payload["embeds"] != null)
            {
                var embeds = payload["embeds"] as JArray ?? new JArray();
                CheckEmbeds(embeds);
                embeds = (JArray)embeds.DeepClone();
                foreach (var e in embeds.OfType<JObject>())
                    if (e["type"] == null) e["type"] = "rich";
                m.Message["embeds"] = embeds;
            }
            if (payload["flags"] != null) m.Message["flags"] = (int?)payload["flags"] ?? 0;
            m.Message["edited_timestamp"] = Timestamp(DateTime.UtcNow);
            m.Request = (JObject)payload.DeepClone();
        }

        /// <summary>The message as Discord returns it (reactions counted, "me" = the bot).</summary>
        public JObject Render(StoredMessage m)
        {
            var json = (JObject)m.Message.DeepClone();
            if (m.Reactions.Count > 0)
            {
                string botId = (string)BotUser["id"];
                var list = new JArray();
                foreach (var r in m.Reactions)
                {
                    // Every reaction counts as a normal one, since this stub keeps no burst
                    // (super) reactions, which Discord counts and colours separately.
                    list.Add(new JObject
                    {
                        ["emoji"] = EmojiJson(r.Emoji),
                        ["count"] = r.UserIds.Count,
                        ["count_details"] = new JObject { ["burst"] = 0, ["normal"] = r.UserIds.Count },
                        ["burst_colors"] = new JArray(),
                        ["me_burst"] = false,
                        ["burst_me"] = false,
                        ["me"] = r.UserIds.Contains(botId),
                        ["burst_count"] = 0,
                    });
                }
                json["reactions"] = list;
            }
            return json;
        }

        static JObject EmojiJson(string emoji)
        {
            // Custom emoji travel as name:id; unicode ones as the character itself.
            int colon = emoji.LastIndexOf(':');
            if (colon > 0 && ParseId(emoji.Substring(colon + 1)) != 0)
                return new JObject { ["id"] = emoji.Substring(colon + 1), ["name"] = emoji.Substring(0, colon) };
            return new JObject { ["id"] = null, ["name"] = emoji };
        }

        public void AddReaction(StoredMessage m, string emoji, string userId)
        {
            if (string.IsNullOrEmpty(emoji)) throw new ApiException(400, 10014, "Unknown Emoji");
            var r = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
            if (r == null)
            {
                if (m.Reactions.Count >= 20) throw new ApiException(400, 30010, "Maximum number of reactions reached (20)");
                r = new ReactionState { Emoji = emoji };
                m.Reactions.Add(r);
            }
            if (!r.UserIds.Contains(userId)) r.UserIds.Add(userId);
        }

        public void RemoveReaction(StoredMessage m, string emoji, string userId)
        {
            var r = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
            if (r == null) return;
            r.UserIds.Remove(userId);
            if (r.UserIds.Count == 0) m.Reactions.Remove(r);
        }

        /// <summary>Users who reacted with the emoji, in user id order, after the given id.</summary>
        public JArray Reactors(StoredMessage m, string emoji, ulong after, int limit)
        {
            var r = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
            var list = new JArray();
            if (r == null) return list;
            foreach (string uid in r.UserIds.OrderBy(ParseId).Where(u => ParseId(u) > after).Take(limit))
                list.Add(Users.TryGetValue(uid, out var u) ? u.DeepClone() : new JObject { ["id"] = uid, ["username"] = "unknown-" + uid, ["discriminator"] = "0", ["avatar"] = null, ["global_name"] = null });
            return list;
        }

        /// <summary>GET messages: newest first; after = the oldest ones after the id, before = the newest before it.</summary>
        public JArray ListMessages(ChannelState ch, int limit, ulong? after, ulong? before)
        {
            IEnumerable<StoredMessage> picked;
            if (after.HasValue)
                picked = ch.Messages.Where(x => x.IdNumber > after.Value).Take(limit);
            else if (before.HasValue)
                picked = ch.Messages.Where(x => x.IdNumber < before.Value).Reverse().Take(limit);
            else
                picked = Enumerable.Reverse(ch.Messages).Take(limit);
            return new JArray(picked.OrderByDescending(x => x.IdNumber).Select(Render));
        }
    }
}
