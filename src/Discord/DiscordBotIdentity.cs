using System.Collections;
using DordeBex.Utilities;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DordeBex.Discord
{
    /// <summary>
    /// Resolves the Discord bot's actual username + avatar once via the Bot REST
    /// API, so posts can reflect the bot account instead of a configured
    /// display name.
    ///
    /// Cached process-wide until something changes the token. Callers fall back
    /// to the supplied default while resolution is pending or after a failure,
    /// so the feature is purely additive — the static-config path keeps working
    /// unchanged when the API call can't run.
    /// </summary>
    public static class DiscordBotIdentity
    {
        private const string DiscordApiBase = "https://discord.com/api/v10";

        private static string _cachedUsername;
        private static string _cachedAvatarUrl;
        private static bool _resolved;
        private static bool _resolveInFlight;
        private static string _cachedForToken;
        // Raised by Invalidate, so a fetch started before it cannot write its answer afterwards.
        private static int _resolveGeneration;
        private static MonoBehaviour _resolveHost;

        /// <summary>
        /// Resolved bot username, or <paramref name="fallback"/> until a successful
        /// fetch populates the cache.
        /// </summary>
        public static string ResolveUsername(string fallback)
        {
            EnsureResolved();
            return _resolved && !string.IsNullOrEmpty(_cachedUsername)
                ? _cachedUsername
                : fallback;
        }

        /// <summary>
        /// Resolved bot avatar URL, or <paramref name="fallback"/> until a successful
        /// fetch populates the cache.
        /// </summary>
        public static string ResolveAvatarUrl(string fallback)
        {
            EnsureResolved();
            return _resolved && !string.IsNullOrEmpty(_cachedAvatarUrl)
                ? _cachedAvatarUrl
                : fallback;
        }

        /// <summary>
        /// Drop the cached identity so the next call re-fetches.
        /// </summary>
        public static void Invalidate()
        {
            _resolved = false;
            // A coroutine that is still running sees the new generation and leaves the cache and
            // the in-flight flag to the next fetch.
            _resolveGeneration++;
            _resolveInFlight = false;
            _cachedUsername = null;
            _cachedAvatarUrl = null;
            _cachedForToken = null;
        }

        /// <summary>
        /// Lazily kick off a Bot REST lookup the first time a resolver is called.
        /// No-op if no token is configured.
        /// </summary>
        private static void EnsureResolved()
        {
            var token = BotTokenFile.Token;
            if (string.IsNullOrEmpty(token)) return;

            if (_resolved && _cachedForToken != token)
            {
                // Token changed since the last resolution — drop the cache so
                // we never serve stale name/avatar pairs across a token swap.
                Invalidate();
            }

            // A fetch whose host was destroyed or deactivated stopped with it, so a new one may start.
            if (_resolveInFlight && (_resolveHost == null || !_resolveHost.gameObject.activeInHierarchy))
                _resolveInFlight = false;

            // Only one request is open at a time; callers in between get the fallback.
            if (_resolved || _resolveInFlight) return;

            _resolveInFlight = true;
            // The token is recorded before the fetch finishes, so a token swap is only noticed
            // after _resolved becomes true.
            _cachedForToken = token;

            // Coroutines need a live MonoBehaviour; the plugin instance is preferred, with the
            // game's network object as the second choice.
            var host = (MonoBehaviour)DordeBexPlugin.Instance
                       ?? ZNet.instance;
            if (host == null)
            {
                // Without a host nothing is fetched, and the flag is cleared so a later call can
                // try again once a host exists.
                _resolveInFlight = false;
                return;
            }

            _resolveHost = host;
            host.StartCoroutine(FetchIdentityCoroutine(token, _resolveGeneration));
        }

        private static IEnumerator FetchIdentityCoroutine(string token, int generation)
        {
            var url = $"{DiscordApiBase}/users/@me";
            using (var req = UnityWebRequest.Get(url))
            {
                req.SetRequestHeader("Authorization", $"Bot {token}");
                // The timeout is in seconds; a hung request would otherwise keep _resolveInFlight
                // set and block new lookups.
                req.timeout = 10;
                yield return req.SendWebRequest();

                // Invalidated meanwhile: this answer may belong to the previous token.
                if (generation != _resolveGeneration) yield break;

                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var response = JObject.Parse(req.downloadHandler?.text ?? "{}");
                        var id = response.Value<string>("id");
                        var username = response.Value<string>("username");
                        var avatarHash = response.Value<string>("avatar");

                        // An empty username is stored as null so the resolvers' emptiness check
                        // sends callers to the fallback.
                        _cachedUsername = string.IsNullOrEmpty(username) ? null : username;
                        // The avatar is null for accounts that never set an image; the URL needs
                        // both the user id and the hash.
                        if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(avatarHash))
                        {
                            _cachedAvatarUrl = $"https://cdn.discordapp.com/avatars/{id}/{avatarHash}.png?size=128";
                        }
                        // This is set even when username or avatar came back empty; the resolvers
                        // then return the fallback for that field and no refetch happens.
                        _resolved = true;
                        Debug.Log($"[DiscordBotIdentity] Resolved bot identity: username='{_cachedUsername}', avatar={(string.IsNullOrEmpty(_cachedAvatarUrl) ? "<none>" : "<set>")}");
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning($"[DiscordBotIdentity] Failed to parse @me response: {e.Message}");
                    }
                }
                else
                {
                    Debug.LogWarning($"[DiscordBotIdentity] /users/@me failed ({req.responseCode}): {req.error}");
                }
            }

            // This runs on success and on failure. A failed fetch leaves _resolved false, so the
            // next resolver call starts a fresh request.
            _resolveInFlight = false;
        }
    }
}
