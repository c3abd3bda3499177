/*
 * The server serializes Discord role and user snapshots into ZPackages and sends them over
 * Valheim's routed RPC, either to one peer or to everybody. Both RPCs use the same wire format: an
 * int count, then for each entry a name string and a color-hex string. Clients get their handlers
 * registered from a ZNet.Awake postfix. Each handler bound-checks the count, reads the pairs,
 * drops entries with empty names and hands the list to DiscordRoleNameCache. A postfix on
 * ZNet.RPC_PeerInfo runs on the server and pushes any non-empty cached snapshots to each peer as
 * it finishes its handshake.
 */
using System;
using System.Collections.Generic;
using DordeBex.Utilities;
using HarmonyLib;

namespace DordeBex.Discord
{
    /// <summary>
    /// Server-to-clients push of the Discord guild's role names and user display names + colors
    /// over Valheim's built-in routed RPC.
    /// </summary>
    public static class DiscordRoleNameSync
    {
        /// <summary>
        /// Sender and receiver both use these constants, so a name registered here always matches
        /// the name invoked below.
        /// </summary>
        internal const string RpcName = "RallaLia_RoleNames";
        internal const string RpcNameUsers = "RallaLia_UserNames";

        /// <summary>
        /// Stops a second Register call for the same RPC name while the flag is set.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Limits on the count read from an incoming packet; it is checked before the count is used
        /// as a List capacity, so a bad value cannot force a huge allocation.
        /// </summary>
        private const int MaxAcceptedRoleCount = 1024;
        private const int MaxAcceptedUserCount = 50000;

        public static void RegisterRpcHandlers()
        {
            if (_registered) return;
            // Returns without setting the flag, so a later call can still register once
            // ZRoutedRpc.instance exists.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnReceiveRoles);
            ZRoutedRpc.instance.Register<ZPackage>(RpcNameUsers, OnReceiveUsers);
            _registered = true;
        }

        /// <summary>
        /// Only resets the flag so the next RegisterRpcHandlers call registers again; it does not
        /// unregister anything.
        /// </summary>
        public static void ClearRegistration()
        {
            _registered = false;
        }

        /// <summary>Server-side: push the current role snapshot to a specific peer.</summary>
        public static void SendToPeer(long peerId, IReadOnlyList<DiscordRoleSummary> roles)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcName, BuildPackage(roles));
        }

        /// <summary>Server-side: broadcast the current role snapshot to every connected peer.</summary>
        public static void BroadcastToAllPeers(IReadOnlyList<DiscordRoleSummary> roles)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, BuildPackage(roles));
        }

        public static void BroadcastUsersToAllPeers(IReadOnlyList<DiscordUserSummary> users)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcNameUsers, BuildUserPackage(users));
        }

        public static void SendUsersToPeer(long peerId, IReadOnlyList<DiscordUserSummary> users)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcNameUsers, BuildUserPackage(users));
        }

        private static void OnReceiveRoles(long _sender, ZPackage pkg)
        {
            if (pkg == null) return;
            // The read order has to match BuildPackage exactly: the count, then a name and a color
            // for each entry.
            int count = pkg.ReadInt();
            if (count < 0 || count > MaxAcceptedRoleCount)
            {
                UnityEngine.Debug.LogWarning($"[Discord] RoleNameSync: received absurd role count {count}, ignoring packet.");
                return;
            }

            var roles = new List<DiscordRoleSummary>(count);
            for (int i = 0; i < count; i++)
            {
                // Both strings are read before the empty-name check, so a skipped entry still
                // consumes its color and later entries stay aligned in the stream.
                string name = pkg.ReadString();
                string colorHex = pkg.ReadString();
                if (string.IsNullOrEmpty(name)) continue;
                roles.Add(new DiscordRoleSummary(name, colorHex));
            }
            DiscordRoleNameCache.Set(roles);
            UnityEngine.Debug.Log($"[Discord] RoleNameSync: cached {roles.Count} role name(s) for the @-mention hint overlay.");
        }

        private static void OnReceiveUsers(long _sender, ZPackage pkg)
        {
            if (pkg == null) return;
            int count = pkg.ReadInt();
            // Same checks as the roles handler, but with the larger user cap of 50000.
            if (count < 0 || count > MaxAcceptedUserCount)
            {
                UnityEngine.Debug.LogWarning($"[Discord] RoleNameSync: received absurd user count {count}, ignoring packet.");
                return;
            }

            var users = new List<DiscordUserSummary>(count);
            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                string colorHex = pkg.ReadString();
                if (string.IsNullOrEmpty(name)) continue;
                users.Add(new DiscordUserSummary(name, colorHex));
            }
            DiscordRoleNameCache.SetUsers(users);
            UnityEngine.Debug.Log($"[Discord] RoleNameSync: cached {users.Count} user display name(s) for the @-mention hint overlay.");
        }

        private static ZPackage BuildPackage(IReadOnlyList<DiscordRoleSummary> roles)
        {
            var pkg = new ZPackage();
            // A null list is sent as count 0, so the receiver reads an empty list rather than
            // failing on a missing int.
            pkg.Write(roles != null ? roles.Count : 0);
            if (roles == null) return pkg;
            foreach (var r in roles)
            {
                // Null fields go out as empty strings, and the receiving handler drops entries
                // whose name is empty.
                pkg.Write(r.Name ?? string.Empty);
                pkg.Write(r.ColorHex ?? string.Empty);
            }
            return pkg;
        }

        private static ZPackage BuildUserPackage(IReadOnlyList<DiscordUserSummary> users)
        {
            var pkg = new ZPackage();
            pkg.Write(users != null ? users.Count : 0);
            if (users == null) return pkg;
            foreach (var u in users)
            {
                pkg.Write(u.Name ?? string.Empty);
                pkg.Write(u.ColorHex ?? string.Empty);
            }
            return pkg;
        }
    }

    /// <summary>Registers the routed RPC handler on every client when the world starts.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class DiscordRoleNameSync_RegisterOnZNetAwake
    {
        /// <summary>
        /// Runs after ZNet.Awake, so ZRoutedRpc.instance is more likely to exist when registration
        /// is tried.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            DiscordRoleNameSync.RegisterRpcHandlers();
        }
    }

    /// <summary>
    /// Server → every new client: once the peer completes its handshake and sends PeerInfo, push the
    /// current role and user snapshots to that client.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class DiscordRoleNameSync_PushOnPeerInfo
    {
        [HarmonyPostfix]
        public static void Postfix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (__instance == null || rpc == null) return;
                // Only the server pushes snapshots; on clients this postfix does nothing.
                if (!__instance.IsServer()) return;
                var peer = __instance.GetPeer(rpc);
                // A peer with uid 0 has no routable id to target, so nothing is sent to it.
                if (peer == null || peer.m_uid == 0) return;

                var snapshot = DiscordRoleNameCache.Roles;
                // Empty snapshots are not sent, so a client that joins before the server has roles
                // simply receives nothing.
                if (snapshot.Count > 0) DiscordRoleNameSync.SendToPeer(peer.m_uid, snapshot);

                var userSnapshot = DiscordRoleNameCache.Users;
                if (userSnapshot.Count > 0) DiscordRoleNameSync.SendUsersToPeer(peer.m_uid, userSnapshot);
            }
            catch (Exception e)
            {
                // The exception is caught and logged so that it does not escape into ZNet's own
                // PeerInfo handling.
                UnityEngine.Debug.LogWarning($"[Discord] RoleNameSync: PeerInfo postfix threw: {e.Message}");
            }
        }
    }
}
