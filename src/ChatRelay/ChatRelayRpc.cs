/*
 * Receives chat lines that clients send over a routed RPC and, on the server only, forwards Say
 * and Whisper lines to DiscordIntegrationCore.OnPlayerChat. A Harmony postfix on ZNet.Awake
 * registers the handler, and the _registered flag prevents a second registration until
 * ClearRegistration resets it. Each packet carries the speaker name, the message text and the
 * talker type, read in that order.
 */
using System;
using HarmonyLib;
using DordeBex.Discord;
using UnityEngine;

namespace DordeBex.ChatRelay
{
    internal static class ChatRelayRpc
    {
        /// <summary>
        /// Senders must use this same name for their calls to reach OnReceive.
        /// </summary>
        internal const string RpcName = "RallaLia_ChatRelay";

        private static bool _registered;

        public static void RegisterRpcHandlers()
        {
            if (_registered) return;
            // Without a routed RPC instance the flag stays false, so a later call can still
            // register.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnReceive);
            _registered = true;
        }

        public static void ClearRegistration()
        {
            _registered = false;
        }

        private static void OnReceive(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            // Only the server relays, so clients that receive this call ignore it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            string speakerName;
            string rawMessage;
            int talkerType;
            try
            {
                speakerName = pkg.ReadString();
                rawMessage = pkg.ReadString();
                talkerType = pkg.ReadInt();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Discord] ChatRelayRpc: malformed packet from peer {sender}: {ex.Message}");
                return;
            }

            DiscordIntegrationCore.ChatLineType lineType;
            // Any talker type other than Normal or Whisper is dropped without relaying.
            switch ((Talker.Type)talkerType)
            {
                case Talker.Type.Normal: lineType = DiscordIntegrationCore.ChatLineType.Say; break;
                case Talker.Type.Whisper: lineType = DiscordIntegrationCore.ChatLineType.Whisper; break;
                default:
                    return;
            }

            // For remote senders, the name in the packet is replaced by the peer's own player
            // name, and a sender with no known peer is ignored. The packet name is kept only when
            // the sender is this machine.
            if (sender != ZNet.GetUID())
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return;
                speakerName = peer.m_playerName;
            }

            if (string.IsNullOrEmpty(speakerName) || string.IsNullOrEmpty(rawMessage)) return;

            UnityEngine.Debug.Log($"[Discord] ChatRelayRpc: received {lineType} from '{speakerName}' (peer {sender}) — relaying.");
            DiscordIntegrationCore.OnPlayerChat(speakerName, rawMessage, lineType);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ChatRelayRpc_RegisterOnZNetAwake
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Catches the exception so a registration failure is logged and does not escape the
            // ZNet.Awake postfix.
            try { ChatRelayRpc.RegisterRpcHandlers(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning($"[Discord] ChatRelayRpc.RegisterRpcHandlers threw: {ex.Message}"); }
        }
    }
}
