/*
 * Reports the local player's deaths to the server and, on the server, keeps them for Discord
 * posts. A Player.OnDeath postfix collects hit type, attacker and damage on a client that is not
 * the server and starts a coroutine on a hidden persistent object, which waits, optionally
 * captures a JPEG and sends it by routed RPC to the server peer. On the server, OnReceive,
 * registered after each ZNet Awake, keys the report by the peer's socket host name, stores it for
 * TryGetDeathInfo and ConsumeDeathInfo, and when a screenshot came hands it to
 * DiscordIntegrationCore and stamps the time that TryConsumeRecentPost reads. The packet is an int
 * hit type, a string attacker, a float damage and a byte array that may be empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DordeBex.Discord
{
    /// <summary>
    /// Client: after the local player dies, sends the last hit and (when DeathScreenshots is on) a
    /// JPEG of the screen to the server. Server: keeps the death info per platform id for the
    /// respawn's death post and posts the screenshot when one came.
    /// </summary>
    public static class DeathScreenshots
    {
        /// <summary>
        /// Sender and receiver register and invoke this same name.
        /// </summary>
        internal const string RpcName = "RallaLia_DeathShot";
        /// <summary>
        /// Waited in real time, so the delay passes even when game time is scaled.
        /// </summary>
        private const float CaptureDelaySeconds = 0.7f;
        /// <summary>
        /// A screenshot post counts as recent for two minutes in TryConsumeRecentPost.
        /// </summary>
        private static readonly TimeSpan RecentPostWindow = TimeSpan.FromMinutes(2);

        public class DeathInfo
        {
            public HitData.HitType HitType;
            /// <summary>
            /// Null on the server when the client sent no attacker name.
            /// </summary>
            public string Attacker;
            public float Damage;
        }

        /// <summary>
        /// One report per id; a later death replaces it, and it stays until ConsumeDeathInfo
        /// removes it.
        /// </summary>
        private static readonly Dictionary<string, DeathInfo> _deathInfos = new Dictionary<string, DeathInfo>();
        /// <summary>
        /// Time of the last screenshot post per id, removed by the first TryConsumeRecentPost for
        /// that id.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _recentPosts = new Dictionary<string, DateTime>();

        // The routed RPC instance the handler was registered on; a new ZNet brings a new one.
        private static ZRoutedRpc _registered;
        private static CoroutineHost _host;

        /// <summary>
        /// Static classes cannot run coroutines, so this empty component carries them.
        /// </summary>
        private class CoroutineHost : MonoBehaviour { }

        public static DeathInfo TryGetDeathInfo(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return _deathInfos.TryGetValue(id, out DeathInfo info) ? info : null;
        }

        public static void ConsumeDeathInfo(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            _deathInfos.Remove(id);
        }

        public static bool TryConsumeRecentPost(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            if (!_recentPosts.TryGetValue(id, out DateTime postedUtc)) return false;
            // Removed whether fresh or stale: a post three minutes old is removed and gives false.
            _recentPosts.Remove(id);
            return DateTime.UtcNow - postedUtc <= RecentPostWindow;
        }

        public static void RegisterRpcHandlers()
        {
            // Registers only once per routed RPC instance, so repeated ZNet Awake calls on the
            // same instance do nothing.
            if (ZRoutedRpc.instance == null || _registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnReceive);
            _registered = ZRoutedRpc.instance;
        }

        private static void OnReceive(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_socket == null) return;
            // The socket host name is the key other code uses to look up or consume this report.
            string id = peer.m_socket.GetHostName();
            string name = peer.m_playerName;

            DeathInfo info;
            byte[] jpg;
            // Read order matches the writes in CaptureAndSend; a malformed packet stores nothing.
            try
            {
                info = new DeathInfo
                {
                    HitType = (HitData.HitType)pkg.ReadInt(),
                    Attacker = pkg.ReadString(),
                    Damage = pkg.ReadSingle()
                };
                jpg = pkg.ReadByteArray();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Discord] DeathScreenshots: malformed packet from peer {sender}: {ex.Message}");
                return;
            }

            // Clients send "" when there was no attacker.
            if (string.IsNullOrEmpty(info.Attacker)) info.Attacker = null;
            _deathInfos[id] = info;
            FiresLogger.LogVerbose($"[Discord] Death report from '{name}': {info.HitType}, attacker '{info.Attacker}', {info.Damage:0.#} damage, screenshot {jpg?.Length ?? 0} bytes.");

            // An empty array (screenshots off or capture failed) keeps the info but posts nothing
            // and stamps no time.
            if (jpg != null && jpg.Length > 0)
            {
                DiscordIntegrationCore.OnPlayerDeathScreenshot(name, id, jpg);
                _recentPosts[id] = DateTime.UtcNow;
            }
        }

        internal static void OnLocalPlayerDeath(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // A world host is also the server, so its own deaths send nothing.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;

            HitData hit = player.m_lastHit;
            // Without a last hit the report still goes out, as Undefined with no attacker and zero
            // damage.
            int hitType = hit != null ? (int)hit.m_hitType : (int)HitData.HitType.Undefined;
            string attacker = "";
            float damage = 0f;
            if (hit != null)
            {
                Character attackerCharacter = hit.GetAttacker();
                if (attackerCharacter != null)
                {
                    attacker = attackerCharacter.GetHoverName();
                    if (string.IsNullOrEmpty(attacker)) attacker = attackerCharacter.m_name ?? "";
                }
                damage = hit.GetTotalDamage();
            }

            // Hit details are taken now, before the delay; only the picture waits.
            EnsureHost();
            _host.StartCoroutine(CaptureAndSend(hitType, attacker, damage));
        }

        private static IEnumerator CaptureAndSend(int hitType, string attacker, float damage)
        {
            // Gives the death camera time to show the scene before the capture.
            yield return new WaitForSecondsRealtime(CaptureDelaySeconds);

            byte[] jpg = Array.Empty<byte>();
            // The setting is read after the delay, so it may have changed since the death.
            if (DiscordIntegrationConfig.DeathScreenshots?.Value == true)
            {
                Texture2D texture = null;
                try
                {
                    texture = ScreenCapture.CaptureScreenshotAsTexture();
                    if (texture != null) jpg = texture.EncodeToJPG(75) ?? Array.Empty<byte>();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Discord] Death screenshot capture failed: {ex.Message}");
                }
                finally
                {
                    // Frees the captured texture even when encoding threw.
                    if (texture != null) UnityEngine.Object.Destroy(texture);
                }
            }

            if (ZRoutedRpc.instance == null) yield break;
            long serverPeer = ZRoutedRpc.instance.GetServerPeerID();
            // Zero means no server peer is known, and nothing is sent.
            if (serverPeer == 0) yield break;

            var pkg = new ZPackage();
            pkg.Write(hitType);
            pkg.Write(attacker ?? "");
            pkg.Write(damage);
            pkg.Write(jpg);
            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer, RpcName, pkg);
        }

        private static void EnsureHost()
        {
            if (_host != null) return;
            var go = new GameObject("DeathScreenshotsHost");
            // Kept across scene loads, so coroutines started here are not cut off by a scene
            // change.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _host = go.AddComponent<CoroutineHost>();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathScreenshots_PlayerOnDeath
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // An exception is logged here rather than escaping from the game's OnDeath.
            try { DeathScreenshots.OnLocalPlayerDeath(__instance); }
            catch (Exception ex) { Debug.LogWarning($"[Discord] DeathScreenshots death hook threw: {ex.Message}"); }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class DeathScreenshots_RegisterOnZNetAwake
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Each new ZNet can bring a new routed RPC instance, which RegisterRpcHandlers then
            // registers on.
            try { DeathScreenshots.RegisterRpcHandlers(); }
            catch (Exception ex) { Debug.LogWarning($"[Discord] DeathScreenshots.RegisterRpcHandlers threw: {ex.Message}"); }
        }
    }
}
