// Stand-in for Discord's REST API (webhooks, /api/v10 bot routes, attachment CDN) on loopback
// HTTP, with /_test/ routes for a person and a files folder for other hosts (GIF share pages,
// images). Usable as a library (tests start it in-process) and from Program.Main.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiscordServer
{
    public sealed class DiscordStandIn : IDisposable
    {
        readonly DiscordStore _store;
        readonly List<string> _requestLines = new List<string>();
        readonly HashSet<TcpClient> _clients = new HashSet<TcpClient>();
        TcpListener _listener;
        int _port;

        /// <summary>One line per handled request ("POST /api/... -> 200 (3 ms)").</summary>
        public event Action<string> RequestLogged;

        public DiscordStandIn(string seedPath, string filesDir, int port = 0)
        {
            _store = new DiscordStore(seedPath, filesDir);
            _port = port;
        }

        public int Port => _port;
        public string BaseUrl => "http://127.0.0.1:" + _port;
        /// <summary>Start of attachment URLs (default BaseUrl; e.g. "https://cdn.discordapp.com" when a host map sends that host here).</summary>
        public string CdnBaseUrl { get; set; }
        public string BotToken => _store.BotToken;
        public string BotUserId => (string)_store.BotUser["id"];
        public string GuildId => _store.GuildId;

        public void Start()
        {
            if (_listener != null) return;
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            lock (_store.Gate) _store.CdnBase = (CdnBaseUrl ?? BaseUrl).TrimEnd('/');
            _listener = listener;
            Task.Run(() => AcceptLoop(listener));
        }

        public void Stop()
        {
            var l = _listener;
            _listener = null;
            if (l == null) return;
            l.Stop();
            lock (_clients)
            {
                foreach (var c in _clients) c.Close();
                _clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        // ------------------------------------------------------------------ accessors for tests

        public string ChannelId(string name)
        {
            lock (_store.Gate) return _store.Channel(name).Id;
        }

        public IReadOnlyList<string> ChannelNames()
        {
            lock (_store.Gate) return _store.Channels.Select(c => c.Name).ToList();
        }

        /// <summary>The webhook URL as Discord gives it: https://discord.com/api/webhooks/{id}/{token}.</summary>
        public string WebhookUrl(string channel)
        {
            lock (_store.Gate)
            {
                var ch = _store.Channel(channel);
                return "https://discord.com/api/webhooks/" + ch.WebhookId + "/" + ch.WebhookToken;
            }
        }

        /// <summary>Messages of a channel (id or name), oldest first, as the API returns them.</summary>
        public IReadOnlyList<JObject> GetMessages(string channel)
        {
            lock (_store.Gate) return _store.Channel(channel).Messages.Select(_store.Render).ToList();
        }

        public JObject GetMessage(string channel, string messageId)
        {
            lock (_store.Gate)
            {
                var ch = _store.Channel(channel);
                var m = ch.Messages.FirstOrDefault(x => x.Id == messageId);
                return m == null ? null : _store.Render(m);
            }
        }

        /// <summary>The JSON body the message was posted (or last edited) with: payload_json for
        /// multipart posts, so allowed_mentions, username and avatar_url can be read.</summary>
        public JObject GetRequestPayload(string channel, string messageId)
        {
            lock (_store.Gate)
            {
                var m = _store.Channel(channel).Messages.FirstOrDefault(x => x.Id == messageId);
                return (JObject)m?.Request.DeepClone();
            }
        }

        /// <summary>Bytes behind an attachment or file URL the stand-in serves (any host; the path counts).</summary>
        public byte[] GetFileBytes(string url)
        {
            lock (_store.Gate) return _store.LocalBytes(url);
        }

        /// <summary>User ids that reacted with the emoji, in user id order.</summary>
        public IReadOnlyList<string> GetReactors(string channel, string messageId, string emoji)
        {
            lock (_store.Gate)
            {
                var m = _store.Message(_store.Channel(channel), messageId);
                var r = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
                return r == null ? new List<string>() : r.UserIds.OrderBy(DiscordStore.ParseId).ToList();
            }
        }

        /// <summary>Posts as a seeded user (what a person typing in Discord does). attachments:
        /// [{url, filename}]; embeds as Discord's; when = a backdated time, or null for now.</summary>
        public JObject PostAsUser(string channel, string userId, string content, JArray attachments = null, JArray embeds = null, DateTime? when = null)
        {
            var body = new JObject { ["user_id"] = userId, ["content"] = content };
            if (attachments != null) body["attachments"] = attachments;
            if (embeds != null) body["embeds"] = embeds;
            if (when.HasValue) body["timestamp"] = DiscordStore.Timestamp(when.Value);
            lock (_store.Gate) return TestPost(_store.Channel(channel), body);
        }

        public void React(string channel, string messageId, string emoji, string userId)
        {
            lock (_store.Gate)
            {
                var m = _store.Message(_store.Channel(channel), messageId);
                _store.User(userId);
                _store.AddReaction(m, emoji, userId);
            }
        }

        /// <summary>The channel with every message (oldest first), their reactions with user ids and request bodies.</summary>
        public JObject DumpChannel(string channel)
        {
            lock (_store.Gate) return Dump(_store.Channel(channel));
        }

        public IReadOnlyList<string> RequestLines()
        {
            lock (_requestLines) return _requestLines.ToList();
        }

        // ------------------------------------------------------------------ HTTP

        async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { break; }
                lock (_clients) _clients.Add(client);
                _ = Task.Run(() => Connection(client));
            }
        }

        /// <summary>HTTP/1.1 on one connection: requests one after another (keep-alive), bodies by
        /// Content-Length or chunked, every reply with a Content-Length.</summary>
        void Connection(TcpClient client)
        {
            try
            {
                client.ReceiveTimeout = 120000;
                using var net = client.GetStream();
                var input = new BufferedStream(net);
                while (true)
                {
                    string requestLine = ReadLine(input);
                    if (requestLine == null) break;
                    if (requestLine.Length == 0) continue;
                    string[] first = requestLine.Split(' ');
                    if (first.Length < 3) break;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = ReadLine(input)))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    {
                        byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        net.Write(cont, 0, cont.Length);
                    }
                    byte[] body = ReadBody(input, headers);
                    string method = first[0].ToUpperInvariant();
                    Reply reply = Serve(method, first[1], headers, body);

                    bool close = first[2] == "HTTP/1.0" || (headers.TryGetValue("Connection", out var conn) && conn.Equals("close", StringComparison.OrdinalIgnoreCase));
                    var head = new StringBuilder();
                    head.Append("HTTP/1.1 ").Append(reply.Status).Append(' ').Append(Reason(reply.Status)).Append("\r\n");
                    head.Append("Date: ").Append(DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
                    bool hasBody = reply.Body != null && reply.Status != 204;
                    if (hasBody) head.Append("Content-Type: ").Append(reply.ContentType).Append("\r\n");
                    if (reply.Status != 204) head.Append("Content-Length: ").Append(hasBody ? reply.Body.Length : 0).Append("\r\n");
                    if (close) head.Append("Connection: close\r\n");
                    head.Append("\r\n");
                    byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
                    net.Write(headBytes, 0, headBytes.Length);
                    if (hasBody && method != "HEAD") net.Write(reply.Body, 0, reply.Body.Length);
                    net.Flush();
                    if (close) break;
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_clients) _clients.Remove(client);
                client.Close();
            }
        }

        static string ReadLine(Stream s)
        {
            var bytes = new List<byte>();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                if (b == '\n') break;
                bytes.Add((byte)b);
            }
            if (bytes.Count > 0 && bytes[bytes.Count - 1] == '\r') bytes.RemoveAt(bytes.Count - 1);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        static void ReadExactly(Stream s, MemoryStream into, long count)
        {
            var buffer = new byte[8192];
            while (count > 0)
            {
                int n = s.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (n <= 0) throw new IOException("connection closed inside a body");
                into.Write(buffer, 0, n);
                count -= n;
            }
        }

        static byte[] ReadBody(Stream s, Dictionary<string, string> headers)
        {
            var body = new MemoryStream();
            if (headers.TryGetValue("Transfer-Encoding", out var te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                while (true)
                {
                    string sizeLine = ReadLine(s) ?? "0";
                    int semi = sizeLine.IndexOf(';');
                    long size = Convert.ToInt64((semi >= 0 ? sizeLine.Substring(0, semi) : sizeLine).Trim(), 16);
                    if (size == 0)
                    {
                        while (!string.IsNullOrEmpty(ReadLine(s))) { }
                        break;
                    }
                    ReadExactly(s, body, size);
                    ReadLine(s);
                }
            }
            else if (headers.TryGetValue("Content-Length", out var cl) && long.TryParse(cl, out long length) && length > 0)
                ReadExactly(s, body, length);
            return body.ToArray();
        }

        static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                default: return status >= 500 ? "Internal Server Error" : "Status";
            }
        }

        sealed class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json";
            public byte[] Body;

            public static Reply Json(JToken json, int status = 200)
            {
                return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };
            }

            public static Reply NoContent()
            {
                return new Reply { Status = 204 };
            }
        }

        sealed class Request
        {
            public string Method;
            public string[] Segments;
            public Dictionary<string, string> Query;
            public string ContentType;
            public string Authorization;
            public byte[] Body;

            public string Q(string key)
            {
                return Query.TryGetValue(key, out var v) ? v : null;
            }
        }

        Reply Serve(string method, string raw, Dictionary<string, string> headers, byte[] body)
        {
            var watch = Stopwatch.StartNew();
            Reply reply;
            string logPath = raw;
            try
            {
                var req = ReadRequest(method, raw, headers, body);
                logPath = Redact(req, raw);
                reply = Route(req);
            }
            catch (ApiException e)
            {
                reply = Reply.Json(e.Body, e.Status);
            }
            catch (JsonException)
            {
                reply = Reply.Json(new JObject { ["message"] = "The request body contains invalid JSON.", ["code"] = 50109 }, 400);
            }
            catch (FormatException e)
            {
                reply = Reply.Json(new JObject { ["message"] = "Invalid request: " + e.Message, ["code"] = 50035 }, 400);
            }
            catch (Exception e)
            {
                reply = Reply.Json(new JObject { ["message"] = "500: Internal Server Error (" + e.GetType().Name + ": " + e.Message + ")", ["code"] = 0 }, 500);
            }

            string line = method + " " + logPath + " -> " + reply.Status + " (" + watch.ElapsedMilliseconds + " ms)";
            lock (_requestLines) _requestLines.Add(line);
            try { RequestLogged?.Invoke(line); }
            catch (Exception) { }
            return reply;
        }

        static Request ReadRequest(string method, string raw, Dictionary<string, string> headers, byte[] body)
        {
            // An absolute-form target (a proxy-style request) keeps only its path and query.
            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                raw = new Uri(raw).PathAndQuery;
            int q = raw.IndexOf('?');
            string path = q >= 0 ? raw.Substring(0, q) : raw;
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (q >= 0)
            {
                foreach (string pair in raw.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string k = Uri.UnescapeDataString((eq >= 0 ? pair.Substring(0, eq) : pair).Replace('+', ' '));
                    string v = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')) : string.Empty;
                    query[k] = v;
                }
            }
            headers.TryGetValue("Content-Type", out var contentType);
            headers.TryGetValue("Authorization", out var authorization);
            return new Request
            {
                Method = method,
                Segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray(),
                Query = query,
                ContentType = contentType,
                Authorization = authorization,
                Body = body,
            };
        }

        /// <summary>Hides the webhook token in the request log.</summary>
        static string Redact(Request req, string raw)
        {
            var s = req.Segments;
            int w = Array.IndexOf(s, "webhooks");
            if (w >= 0 && s.Length > w + 2 && s[w + 2].Length > 6)
                return raw.Replace(s[w + 2], s[w + 2].Substring(0, 6) + "...");
            return raw;
        }

        /// <summary>
        /// No rate limiting: replies never carry X-RateLimit headers or a 429 status, unlike
        /// Discord, which limits per route and returns 429 when exceeded.
        /// </summary>
        Reply Route(Request r)
        {
            var s = r.Segments;
            if (s.Length >= 1 && s[0] == "api")
            {
                int v = s.Length > 1 && s[1].Length > 1 && s[1][0] == 'v' && s[1].Skip(1).All(char.IsDigit) ? 2 : 1;
                if (s.Length > v && s[v] == "webhooks")
                    return Webhook(r, s.Skip(v + 1).ToArray());
                if (v == 2)
                {
                    if (r.Authorization != "Bot " + _store.BotToken)
                        return Reply.Json(new JObject { ["message"] = "401: Unauthorized", ["code"] = 0 }, 401);
                    lock (_store.Gate) return Api(r, s.Skip(2).ToArray());
                }
                return NotFound();
            }
            if (s.Length >= 1 && s[0] == "_test")
            {
                lock (_store.Gate) return Test(r, s.Skip(1).ToArray());
            }
            if (s.Length >= 1 && s[0] == "attachments")
            {
                StoredFile f;
                bool found;
                lock (_store.Gate) found = _store.TryGetAttachment("/" + string.Join("/", s), out f);
                if (found && (r.Method == "GET" || r.Method == "HEAD"))
                    return new Reply { ContentType = f.ContentType, Body = f.Data };
            }
            return ServeFile(r);
        }

        static Reply NotFound()
        {
            return Reply.Json(new JObject { ["message"] = "404: Not Found", ["code"] = 0 }, 404);
        }

        static Reply MethodNotAllowed()
        {
            return Reply.Json(new JObject { ["message"] = "405: Method Not Allowed", ["code"] = 0 }, 405);
        }

        Reply ServeFile(Request r)
        {
            if (r.Method != "GET" && r.Method != "HEAD") return MethodNotAllowed();
            string relative = string.Join("/", r.Segments);
            string full = Path.GetFullPath(Path.Combine(_store.FilesDir, relative));
            if (!full.StartsWith(_store.FilesDir, StringComparison.Ordinal) || !File.Exists(full))
                return new Reply { Status = 404, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes("404: Not Found") };
            return new Reply { ContentType = ImageInfo.ContentTypeFor(full), Body = File.ReadAllBytes(full) };
        }

        /// <summary>Reads the JSON body, or payload_json and the file parts of a multipart body.</summary>
        static JObject ReadPayload(Request r, out List<MultipartPart> files)
        {
            files = new List<MultipartPart>();
            if (Multipart.IsMultipart(r.ContentType))
            {
                JObject payload = new JObject();
                foreach (var part in Multipart.Parse(r.Body, r.ContentType))
                {
                    if (part.Name == "payload_json" && part.FileName == null)
                        payload = DiscordStore.ParseJson(Encoding.UTF8.GetString(part.Data)) as JObject ?? new JObject();
                    else if (part.FileName != null || (part.Name != null && part.Name.StartsWith("file", StringComparison.Ordinal)))
                        files.Add(part);
                    else if (part.Name == "content")
                        payload["content"] = Encoding.UTF8.GetString(part.Data);
                }
                return payload;
            }
            if (r.Body.Length == 0) return new JObject();
            var token = DiscordStore.ParseJson(Encoding.UTF8.GetString(r.Body));
            if (!(token is JObject obj)) throw ApiException.FormError("_root", "MODEL_TYPE_CONVERT", "Only dictionaries may be used in a ModelType");
            return obj;
        }

        static int IntQuery(Request r, string key, int fallback, int min, int max)
        {
            string v = r.Q(key);
            if (string.IsNullOrEmpty(v)) return fallback;
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                throw ApiException.FormError(key, "NUMBER_TYPE_COERCE", "Value \"" + v + "\" is not int.");
            if (n < min || n > max)
                throw ApiException.FormError(key, "NUMBER_TYPE_MAX", "int value should be between " + min + " and " + max + ".");
            return n;
        }

        static ulong? IdQuery(Request r, string key)
        {
            string v = r.Q(key);
            if (string.IsNullOrEmpty(v)) return null;
            if (!ulong.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id))
                throw ApiException.FormError(key, "NUMBER_TYPE_COERCE", "Value \"" + v + "\" is not snowflake.");
            return id;
        }

        // ------------------------------------------------------------------ /api/webhooks/{id}/{token}

        Reply Webhook(Request r, string[] s)
        {
            // Only the bare webhook route exists here, so the /messages/{id} routes Discord offers
            // for reading, editing or deleting a webhook's own message give 404.
            if (s.Length != 2) return NotFound();
            lock (_store.Gate)
            {
                var ch = _store.Channels.FirstOrDefault(c => c.WebhookId == s[0]);
                if (ch == null) throw new ApiException(404, 10015, "Unknown Webhook");
                if (ch.WebhookToken != s[1]) throw new ApiException(401, 50027, "Invalid Webhook Token");
                if (r.Method == "GET")
                {
                    return Reply.Json(new JObject
                    {
                        ["type"] = 1, ["id"] = ch.WebhookId, ["name"] = ch.WebhookName, ["avatar"] = null,
                        ["channel_id"] = ch.Id, ["guild_id"] = _store.GuildId, ["application_id"] = null, ["token"] = ch.WebhookToken,
                    });
                }
                // PATCH and DELETE on the webhook get 405 here, unlike Discord, where a token lets
                // them modify or delete the webhook.
                if (r.Method != "POST") return MethodNotAllowed();

                var payload = ReadPayload(r, out var files);
                string username = (string)payload["username"];
                if (!string.IsNullOrEmpty(username))
                {
                    foreach (string banned in new[] { "discord", "clyde" })
                        if (username.IndexOf(banned, StringComparison.OrdinalIgnoreCase) >= 0)
                            throw ApiException.FormError("username", "USERNAME_INVALID_CONTAINS", "Username cannot contain \"" + banned + "\"");
                    if (username.Length > 80) throw ApiException.FormError("username", "BASE_TYPE_BAD_LENGTH", "Must be between 1 and 80 in length.");
                }
                var author = new JObject
                {
                    ["id"] = ch.WebhookId,
                    ["username"] = string.IsNullOrEmpty(username) ? ch.WebhookName : username,
                    ["avatar"] = null,
                    ["discriminator"] = "0000",
                    ["public_flags"] = 0,
                    ["flags"] = 0,
                    ["bot"] = true,
                    ["global_name"] = null,
                };
                var m = _store.CreateMessage(ch, author, ch.WebhookId, payload, files, null);
                if (string.Equals(r.Q("wait"), "true", StringComparison.OrdinalIgnoreCase))
                    return Reply.Json(_store.Render(m));
                return Reply.NoContent();
            }
        }

        // ------------------------------------------------------------------ /api/v10/...

        Reply Api(Request r, string[] s)
        {
            if (s.Length == 2 && s[0] == "users" && s[1] == "@me")
            {
                if (r.Method != "GET") return MethodNotAllowed();
                var me = (JObject)_store.BotUser.DeepClone();
                me["bot"] = true;
                me["verified"] = true;
                me["mfa_enabled"] = false;
                me["locale"] = "en-US";
                me["banner"] = null;
                me["accent_color"] = null;
                return Reply.Json(me);
            }
            if (s.Length >= 2 && s[0] == "channels")
                return ChannelRoute(r, _store.Channel(s[1], false), s.Skip(2).ToArray());
            if (s.Length >= 2 && s[0] == "guilds")
            {
                if (s[1] != _store.GuildId) throw new ApiException(404, 10004, "Unknown Guild");
                if (r.Method != "GET") return MethodNotAllowed();
                if (s.Length == 3 && s[2] == "roles")
                    return Reply.Json(new JArray(_store.Roles.Select(x => x.DeepClone())));
                if (s.Length == 3 && s[2] == "members")
                {
                    int limit = IntQuery(r, "limit", 1, 1, 1000);
                    ulong after = IdQuery(r, "after") ?? 0;
                    var page = _store.Members.Where(m => DiscordStore.ParseId((string)m["user"]["id"]) > after).Take(limit);
                    return Reply.Json(new JArray(page.Select(x => x.DeepClone())));
                }
                if (s.Length == 4 && s[2] == "members")
                    return Reply.Json(_store.Member(s[3]).DeepClone());
                // The guild object has only id, name and roles here; Discord's also has fields
                // such as owner_id, emojis and features.
                if (s.Length == 2)
                    return Reply.Json(new JObject { ["id"] = _store.GuildId, ["name"] = _store.GuildName, ["roles"] = new JArray(_store.Roles.Select(x => x.DeepClone())) });
            }
            return NotFound();
        }

        Reply ChannelRoute(Request r, ChannelState ch, string[] s)
        {
            if (s.Length == 0)
            {
                if (r.Method != "GET") return MethodNotAllowed();
                var last = ch.Messages.LastOrDefault();
                // A reduced channel object; Discord's also carries fields such as topic and
                // permission_overwrites.
                return Reply.Json(new JObject { ["id"] = ch.Id, ["type"] = 0, ["guild_id"] = _store.GuildId, ["name"] = ch.Name, ["position"] = _store.Channels.IndexOf(ch), ["last_message_id"] = last?.Id, ["nsfw"] = false });
            }
            if (s[0] != "messages") return NotFound();
            string botId = (string)_store.BotUser["id"];
            if (s.Length == 1)
            {
                if (r.Method == "GET")
                {
                    int limit = IntQuery(r, "limit", 50, 1, 100);
                    return Reply.Json(_store.ListMessages(ch, limit, IdQuery(r, "after"), IdQuery(r, "before")));
                }
                if (r.Method == "POST")
                {
                    var payload = ReadPayload(r, out var files);
                    var m = _store.CreateMessage(ch, _store.BotUser, null, payload, files, null);
                    return Reply.Json(_store.Render(m));
                }
                return MethodNotAllowed();
            }
            var msg = _store.Message(ch, s[1]);
            if (s.Length == 2)
            {
                switch (r.Method)
                {
                    case "GET":
                        return Reply.Json(_store.Render(msg));
                    case "PATCH":
                        if ((string)msg.Message["author"]["id"] != botId)
                            throw new ApiException(403, 50005, "Cannot edit a message authored by another user");
                        _store.EditMessage(msg, ReadPayload(r, out _));
                        return Reply.Json(_store.Render(msg));
                    case "DELETE":
                        // Any message is deleted regardless of author or permissions, unlike
                        // Discord, which requires Manage Messages to delete another user's
                        // message.
                        ch.Messages.Remove(msg);
                        return Reply.NoContent();
                    default:
                        return MethodNotAllowed();
                }
            }
            if (s[2] != "reactions") return NotFound();
            if (s.Length == 5 && s[4] == "@me")
            {
                if (r.Method == "PUT") { _store.AddReaction(msg, s[3], botId); return Reply.NoContent(); }
                if (r.Method == "DELETE") { _store.RemoveReaction(msg, s[3], botId); return Reply.NoContent(); }
                return MethodNotAllowed();
            }
            if (s.Length == 4)
            {
                if (r.Method != "GET") return MethodNotAllowed();
                int limit = IntQuery(r, "limit", 25, 1, 100);
                return Reply.Json(_store.Reactors(msg, s[3], IdQuery(r, "after") ?? 0, limit));
            }
            return NotFound();
        }

        // ------------------------------------------------------------------ /_test/...

        Reply Test(Request r, string[] s)
        {
            if (s.Length >= 2 && s[0] == "channels")
            {
                var ch = _store.Channel(s[1]);
                if (s.Length == 2 && r.Method == "GET")
                    return Reply.Json(Dump(ch));
                if (s.Length == 3 && s[2] == "messages" && r.Method == "POST")
                    return Reply.Json(TestPost(ch, ReadPayload(r, out _)));
                if (s.Length == 7 && s[2] == "messages" && s[4] == "reactions" && r.Method == "PUT")
                {
                    var m = _store.Message(ch, s[3]);
                    _store.User(s[6]);
                    _store.AddReaction(m, s[5], s[6]);
                    return Reply.NoContent();
                }
            }
            if (s.Length == 1 && s[0] == "channels" && r.Method == "GET")
                return Reply.Json(new JArray(_store.Channels.Select(c => new JObject { ["id"] = c.Id, ["name"] = c.Name, ["messages"] = c.Messages.Count, ["webhook_url"] = "https://discord.com/api/webhooks/" + c.WebhookId + "/" + c.WebhookToken })));
            return NotFound();
        }

        /// <summary>A message from a seeded user: {user_id, content, attachments [{url, filename}], embeds, timestamp?}.</summary>
        JObject TestPost(ChannelState ch, JObject body)
        {
            var user = _store.User((string)body["user_id"]);
            var payload = new JObject { ["content"] = (string)body["content"] ?? string.Empty };
            if (body["embeds"] is JArray embeds) payload["embeds"] = embeds.DeepClone();
            DateTime? when = null;
            if (body["timestamp"] != null)
                when = DateTime.Parse((string)body["timestamp"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

            // Attachments here point at files that already exist somewhere (a URL), as when a
            // person's upload has been stored by Discord's CDN.
            var files = new List<(string Url, string Name)>();
            foreach (var a in (body["attachments"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string url = (string)a["url"];
                if (string.IsNullOrEmpty(url)) continue;
                string name = (string)a["filename"];
                if (string.IsNullOrEmpty(name)) name = Path.GetFileName(new Uri(url).AbsolutePath);
                files.Add((url, name));
            }
            var m = _store.CreateMessage(ch, user, null, payload, null, when, files);
            m.Request = (JObject)body.DeepClone();
            return _store.Render(m);
        }

        JObject Dump(ChannelState ch)
        {
            var messages = new JArray();
            foreach (var m in ch.Messages)
            {
                var json = _store.Render(m);
                json["_reactions"] = new JArray(m.Reactions.Select(x => new JObject { ["emoji"] = x.Emoji, ["user_ids"] = new JArray(x.UserIds) }));
                json["_request"] = m.Request.DeepClone();
                messages.Add(json);
            }
            return new JObject
            {
                ["id"] = ch.Id,
                ["name"] = ch.Name,
                ["guild_id"] = _store.GuildId,
                ["webhook_url"] = "https://discord.com/api/webhooks/" + ch.WebhookId + "/" + ch.WebhookToken,
                ["messages"] = messages,
            };
        }
    }
}
