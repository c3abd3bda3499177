/*
 * Harmony patches on game networking, chat, environment and random-event methods forward
 * server-side events to the Discord status tracker and integration core. Most handlers return
 * early unless the running ZNet is a server. They wrap their work in try/catch so an exception is
 * logged or swallowed instead of reaching the patched game method. A static set of socket host
 * names links the join path (RPC_CharacterID) with the two leave paths (RPC_Disconnect and
 * Disconnect), so a host announced as joined is announced as leaving at most once until it joins
 * again. ZNet.OnDestroy clears that set and stops the listener and tracker.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using DordeBex.ClientLogRelay.Interactions;
using HarmonyLib;
using UnityEngine;

// ============================================================
// Harmony patches that feed server events to the Discord bridge.
// ============================================================

namespace DordeBex.Discord
{
    /// <summary>
    /// The class-level HarmonyPatch attribute lets Harmony's PatchAll find each method below
    /// through its own target and prefix/postfix attributes.
    /// </summary>
    [HarmonyPatch]
    public static class DiscordIntegrationPatches
    {
        // ---- Server startup / shutdown ----------------------------
        [HarmonyPatch(typeof(ZNet), "LoadWorld")]
        [HarmonyPostfix]
        public static void ZNet_LoadWorld_Postfix()
        {
            try
            {
                // The status tracker is initialized before the core and crash detector hear of the
                // start, and the bot listener starts last; because all four calls share one try,
                // an exception in an earlier call skips the later ones.
                DiscordStatusTracker.Initialize();
                DiscordIntegrationCore.OnServerStart();
                DiscordCrashDetector.OnServerStart();
                DiscordBotListener.Start();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Discord] LoadWorld webhook error: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        [HarmonyPostfix]
        public static void ZNet_SaveWorld_Postfix()
        {
            try
            {
                // The save is recorded in the tracker first, then the core is told, in the same
                // order as at startup.
                DiscordStatusTracker.RecordWorldSave();
                DiscordIntegrationCore.OnServerSave();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Discord] SaveWorld webhook error: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(Game), "OnApplicationQuit")]
        [HarmonyPostfix]
        public static void Game_OnApplicationQuit_Postfix()
        {
            try
            {
                // Shutdown stops the crash detector and bot listener before the core and tracker,
                // and drains the client log relay last; a throw here also skips every later call.
                DiscordCrashDetector.OnServerStop();
                DiscordBotListener.Stop();
                DiscordIntegrationCore.OnServerStop();
                DiscordStatusTracker.Shutdown();
                DordeBex.ClientLogRelay.ClientLogRelayWorker.Drain();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Discord] OnApplicationQuit webhook error: " + ex.Message);
            }
        }

        // ---- Player join (server-side) --------
        // Join/leave is tracked by socket hostname, so a repeated
        // RPC_CharacterID from the same connection does not count as a
        // second join.
        private static readonly HashSet<string> _joinedPlayers = new HashSet<string>();

        /// <summary>
        /// Runs after the game has handled a client's character ID, so peer.m_characterID already
        /// holds the reported value.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
        [HarmonyPostfix]
        public static void ZNet_RPC_CharacterID_Postfix(ZNet __instance, ZRpc rpc, ZDOID characterID)
        {
            try
            {
                // Client instances run this RPC too, but only the server tracks joins.
                if (!__instance.IsServer()) return;

                ZNetPeer peer = __instance.GetPeer(rpc);
                if (peer == null) return;

                string hostName = peer.m_socket.GetHostName();
                // HashSet.Add returns false when the host name is already present, so only the
                // first CharacterID from a connection posts a join; for example a first call for
                // host "h" adds it and announces, a second finds "h" and falls to the branch
                // below.
                if (_joinedPlayers.Add(hostName))
                {
                    DiscordStatusTracker.RecordJoin(peer.m_playerName, hostName);
                    DiscordIntegrationCore.OnPlayerJoin(peer.m_playerName, hostName);
                }
                else if (peer.m_characterID.ID != 0)
                {
                    // Repeat RPC_CharacterID for an already-joined peer.
                    // Only announce a death when the client has reported one.
                    if (DeathScreenshots.TryGetDeathInfo(hostName) != null)
                    {
                        // A repeat with a non-zero character ID and a pending client death report
                        // is posted as a death.
                        DiscordStatusTracker.RecordDeath();
                        DiscordIntegrationCore.OnPlayerDeath(peer.m_playerName, hostName);
                        // The report is consumed after posting, so a later repeat without a fresh
                        // report is logged as a re-login instead of a second death.
                        DeathScreenshots.ConsumeDeathInfo(hostName);
                    }
                    else
                    {
                        FiresLogger.LogVerbose("[Discord] CharacterID repeat for '" + peer.m_playerName + "' without a client death report - treating as re-login, no death post.");
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Discord] RPC_CharacterID webhook error: " + ex.Message);
            }
        }

        /// <summary>
        /// As a prefix this runs before the game tears the peer down, so GetPeer can still resolve
        /// it from the RPC.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_Disconnect")]
        [HarmonyPrefix]
        public static void ZNet_RPC_Disconnect_Prefix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (!__instance.IsServer()) return;

                ZNetPeer peer = __instance.GetPeer(rpc);
                // Skip peers that never finished the handshake (uid == 0).
                if (peer == null || peer.m_uid == 0) return;

                string hostName = peer.m_socket.GetHostName();
                // Remove returns false when the host never joined or when Disconnect already
                // removed it, so each join yields at most one leave post.
                if (_joinedPlayers.Remove(hostName))
                {
                    DiscordStatusTracker.RecordLeave(peer.m_playerName, hostName);
                    DiscordIntegrationCore.OnPlayerLeave(peer.m_playerName, hostName);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Discord] RPC_Disconnect webhook error: " + ex.Message);
            }
        }

        // Server-initiated disconnects (e.g. kicks) go through ZNet.Disconnect(peer).
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        [HarmonyPrefix]
        public static void ZNet_Disconnect_Prefix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                // This path also accepts a null ZNet instance, a null socket and an empty host
                // name, and returns without posting in each case.
                if (__instance == null || !__instance.IsServer()) return;
                if (peer == null) return;

                string hostName = peer.m_socket?.GetHostName();
                if (string.IsNullOrEmpty(hostName)) return;

                // Shares the join set with RPC_Disconnect, so whichever of the two leave paths
                // runs first posts the leave and the other finds nothing to remove.
                if (_joinedPlayers.Remove(hostName))
                {
                    DiscordStatusTracker.RecordLeave(peer.m_playerName, hostName);
                    DiscordIntegrationCore.OnPlayerLeave(peer.m_playerName, hostName);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Discord] Disconnect webhook error: " + ex.Message);
            }
        }

        // ---- Public chat (server-side) ----
        [HarmonyPatch(typeof(Chat), "OnNewChatMessage")]
        [HarmonyPrefix]
        public static void Chat_OnNewChatMessage_Prefix(
            GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
        {
            try
            {
                // Logged before any guard, so every message the patch sees shows up in verbose
                // logs, including skipped ones.
                FiresLogger.LogVerbose($"[Discord] Chat patch saw type={type} sender='{sender?.Name ?? "<null>"}' text='{text ?? "<null>"}'");

                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    FiresLogger.LogVerbose("[Discord] Chat patch skipped: not on server");
                    return;
                }

                // The null-conditional keeps a null sender on the skip path instead of throwing
                // before the log call.
                if (string.IsNullOrEmpty(sender?.Name))
                {
                    FiresLogger.LogVerbose("[Discord] Chat patch skipped: empty sender name");
                    return;
                }

                if (string.IsNullOrEmpty(text))
                {
                    FiresLogger.LogVerbose("[Discord] Chat patch skipped: empty text");
                    return;
                }

                // Echo guard: messages injected by the Discord relay are not re-posted.
                if (sender.Name.StartsWith("[Discord]", StringComparison.OrdinalIgnoreCase))
                {
                    FiresLogger.LogVerbose("[Discord] Chat patch skipped: echo from Discord relay");
                    return;
                }

                // Shouts are the only chat type also counted in the status tracker; Normal maps to
                // Say, Whisper to Whisper, and any other type is logged and skipped.
                if (type == Talker.Type.Shout)
                {
                    DiscordStatusTracker.RecordShout();
                    DiscordIntegrationCore.OnPlayerChat(
                        sender.Name, text, DiscordIntegrationCore.ChatLineType.Shout);
                }
                else if (type == Talker.Type.Normal)
                {
                    DiscordIntegrationCore.OnPlayerChat(
                        sender.Name, text, DiscordIntegrationCore.ChatLineType.Say);
                }
                else if (type == Talker.Type.Whisper)
                {
                    DiscordIntegrationCore.OnPlayerChat(
                        sender.Name, text, DiscordIntegrationCore.ChatLineType.Whisper);
                }
                else
                {
                    // Talker.Type.Ping is dropped intentionally.
                    UnityEngine.Debug.Log($"[Discord] Chat patch skipped: type {type} is not a relayable chat type (Ping ignored on purpose)");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Discord] OnNewChatMessage webhook error: " + ex.Message);
            }
        }

        // ---- New day (server-side EnvMan trigger) ----
        [HarmonyPatch(typeof(EnvMan), "UpdateTriggers")]
        [HarmonyPostfix]
        public static void EnvMan_UpdateTriggers_Postfix(float oldDayFraction, float newDayFraction)
        {
            try
            {
                // Only notify Discord once, when the day fraction first crosses dawn.

                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (EnvMan.instance == null) return;

                const float dawnStart = 0.20f;
                const float dawnEnd = 0.25f;

                // Both bounds are exclusive, and a post needs the old fraction inside (0.20, 0.25)
                // and the new one inside (0.25, 0.30). For example 0.24 to 0.26 posts, 0.19 to
                // 0.26 does not, and a tick that lands exactly on 0.25 or jumps past 0.30 does not
                // either.
                if (oldDayFraction > dawnStart && oldDayFraction < dawnEnd &&
                    newDayFraction > dawnEnd && newDayFraction < 0.30f)
                {
                    int day = GetCurrentDay();
                    // GetCurrentDay returns -1 when both lookups fail, and no day is posted then.
                    if (day >= 0)
                    {
                        DiscordIntegrationCore.OnNewDay(day);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Discord] UpdateTriggers webhook error: " + ex.Message);
            }
        }

        /// <summary>
        /// Cached reflection handle for the fallback lookup; it stays null while EnvMan has no
        /// GetCurrentDay method, so the search is retried on each later fallback.
        /// </summary>
        private static MethodInfo _envManGetCurrentDay;
        private static int GetCurrentDay()
        {
            try
            {
                // The primary path computes the day from network time; any exception it throws
                // falls through to the reflection fallback.
                return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            }
            catch
            {
                try
                {
                    // GetMethod searches public and non-public instance methods, and the result is
                    // stored so later fallbacks skip the search.
                    if (_envManGetCurrentDay == null)
                        _envManGetCurrentDay = typeof(EnvMan).GetMethod("GetCurrentDay",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_envManGetCurrentDay != null)
                        return (int)_envManGetCurrentDay.Invoke(EnvMan.instance, null);
                }
                catch { }
                // Reached when the reflection call is missing or throws; -1 is the failure value
                // checked by the caller.
                return -1;
            }
        }

        // ---- World events (server-side) ----
        [HarmonyPatch(typeof(RandEventSystem), "SetActiveEvent")]
        [HarmonyPrefix]
        public static void RandEventSystem_SetActiveEvent_Prefix(RandomEvent ___m_activeEvent, out RandomEvent __state)
        {
            // The event active before the call, so the postfix can tell a start from an end.
            __state = ___m_activeEvent;
        }

        /// <summary>
        /// Here ___m_activeEvent is the value after the call and __state the value the prefix saved
        /// before it. Examples: null to A posts a start for A, A to B posts B's start then A's
        /// stop, A to null posts only A's stop, and A to A posts nothing.
        /// </summary>
        [HarmonyPatch(typeof(RandEventSystem), "SetActiveEvent")]
        [HarmonyPostfix]
        public static void RandEventSystem_SetActiveEvent_Postfix(RandomEvent ___m_activeEvent, RandomEvent __state)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                // The comparison is by reference, so a start is only recorded in the tracker when
                // a different event object becomes active.
                if (___m_activeEvent != null && ___m_activeEvent != __state)
                {
                    DiscordStatusTracker.RecordEventStarted();
                    DiscordIntegrationCore.OnRandomEventStart(___m_activeEvent.m_name, ___m_activeEvent.m_startMessage, ___m_activeEvent.m_pos);
                }
                // The previous event ended when it is no longer the active one.
                if (__state != null && ___m_activeEvent != __state)
                {
                    DiscordIntegrationCore.OnRandomEventStop(__state.m_name, __state.m_endMessage);
                }
            }
            catch
            {
            }
        }

        // ---- Recurring bot status refresh (server main loop tick) ----
        [HarmonyPatch(typeof(ZNet), "Update")]
        [HarmonyPostfix]
        public static void ZNet_Update_Postfix(ZNet __instance)
        {
            // Runs every frame of ZNet.Update; the tracker's Tick is called only on the server,
            // and any exception is swallowed silently.
            try
            {
                if (!__instance.IsServer()) return;

                DiscordStatusTracker.Tick();
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        public static void ZNet_OnDestroy_Postfix()
        {
            // Clearing the set means the next loaded world starts with no host names, so its first
            // CharacterID from each connection is posted as a join again.
            _joinedPlayers.Clear();
            DiscordBotListener.Stop();
            DiscordStatusTracker.Shutdown();
        }
    }
}
