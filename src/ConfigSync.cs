/*
 * Wraps BepInEx entries so a server can push their values to clients, and lets both sides compare
 * plugin versions on connect. AddConfigEntry registers an entry once in a static map shared by all
 * instances and hooks its SettingChanged, so a server rebroadcasts a synced entry whenever its
 * value changes. Harmony postfixes on ZNet drive the rest: OnNewConnection sets up or sends the
 * version check, RPC_PeerInfo makes the server send every synced entry to the new peer, and
 * Disconnect or OnDestroy restore the values a client held before the server's arrived. RPC names
 * are built from Name, so client and server must create their instances with the same name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DordeBex;

/// <summary>
/// Server-authoritative config: the server sends its synced entries to every client, a client
/// applies them without writing them into its own file and restores its local values when it
/// leaves. Peers also exchange versions on connect.
/// </summary>
public class ConfigSync
{
	/// <summary>
	/// Registry walked by the ZNet patches below; the constructor keeps at most one instance per
	/// Name.
	/// </summary>
	public static readonly HashSet<ConfigSync> configSyncs = new();

	/// <summary>
	/// Shared by every instance, so adding an entry that any instance already wrapped returns that
	/// first wrapper and does not add it to this instance's allConfigs.
	/// </summary>
	private static readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> ownEntries = new();
	// Entries whose live value currently comes from the server.
	private static readonly HashSet<OwnConfigEntryBase> heldFromServer = new();

	/// <summary>
	/// Prefix of this instance's RPC names ("&lt;Name&gt; ConfigSync", "&lt;Name&gt;
	/// VersionCheck").
	/// </summary>
	public readonly string Name;
	public string? DisplayName;
	/// <summary>
	/// Sent by a client in the version check and compared on the server against the client's own
	/// minimum.
	/// </summary>
	public string? CurrentVersion;
	/// <summary>
	/// On the server, the lowest client version let in; on a client, the lowest server version it
	/// asks for. Empty or null turns that check off.
	/// </summary>
	public string? MinimumRequiredVersion;

	/// <summary>
	/// Only entries in this list are sent by SendAllTo and accepted from a server package; lookup
	/// there is by section and key.
	/// </summary>
	private readonly List<OwnConfigEntryBase> allConfigs = new();

	public ConfigSync(string name)
	{
		Name = name;
		// A reloaded plugin replaces its earlier instance, so each RPC name is registered once.
		configSyncs.RemoveWhere(c => c.Name == name);
		configSyncs.Add(this);
	}

	private string LogName => DisplayName ?? Name;

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		// A null entry gives null rather than a wrapper.
		if (configEntry == null) return null!;
		if (ownEntries.TryGetValue(configEntry, out OwnConfigEntryBase existing)) return (SyncedConfigEntry<T>)existing;

		var syncedEntry = new SyncedConfigEntry<T>(configEntry);
		ownEntries[configEntry] = syncedEntry;
		allConfigs.Add(syncedEntry);
		// SettingChanged also fires on a client when a server value is applied; OnEntryChanged
		// returns there because the client is not the server.
		configEntry.SettingChanged += (_, _) => OnEntryChanged(syncedEntry);
		return syncedEntry;
	}

	public static OwnConfigEntryBase? configData(ConfigEntryBase config) =>
		config != null && ownEntries.TryGetValue(config, out OwnConfigEntryBase own) ? own : null;

	/// <summary>
	/// False while the entry's live value is one that came from the server.
	/// </summary>
	public static bool isWritableConfig(OwnConfigEntryBase config) => !heldFromServer.Contains(config);

	private void OnEntryChanged(OwnConfigEntryBase entry)
	{
		// Only a running server rebroadcasts, and only entries marked as synchronized.
		if (!entry.SynchronizedConfig || ZNet.instance == null || !ZNet.instance.IsServer()) return;

		// One package is built and the same one is invoked on every peer.
		ZPackage package = WriteEntries(new List<OwnConfigEntryBase> { entry });
		foreach (ZNetPeer peer in ZNet.instance.GetPeers())
		{
			if (peer?.m_rpc != null) peer.m_rpc.Invoke($"{Name} ConfigSync", package);
		}
	}

	internal void SendAllTo(ZNetPeer peer)
	{
		if (peer?.m_rpc == null) return;
		peer.m_rpc.Invoke($"{Name} ConfigSync", WriteEntries(allConfigs));
	}

	/// <summary>
	/// Wire format: an int count, then per synced entry four strings: section, key, the setting
	/// type's assembly-qualified name and the value as TOML text. Unsynced entries are filtered out
	/// first so the count matches what follows; e.g. one int entry General.Port set to 2456 gives
	/// count 1 and "General", "Port", the Int32 type name, "2456".
	/// </summary>
	private static ZPackage WriteEntries(List<OwnConfigEntryBase> entries)
	{
		var synced = entries.FindAll(e => e.SynchronizedConfig);
		var package = new ZPackage();
		package.Write(synced.Count);
		foreach (OwnConfigEntryBase entry in synced)
		{
			ConfigEntryBase config = entry.BaseConfig;
			package.Write(config.Definition.Section);
			package.Write(config.Definition.Key);
			package.Write(config.SettingType.AssemblyQualifiedName);
			package.Write(TomlTypeConverter.ConvertToString(config.BoxedValue, config.SettingType));
		}
		return package;
	}

	public void RPC_FromServerConfigSync(ZRpc rpc, ZPackage package)
	{
		// The server never takes values from a package; this handler acts on clients only.
		if (ZNet.instance != null && ZNet.instance.IsServer()) return;

		ParsedConfigs parsed;
		try
		{
			// The whole package is parsed before any value is applied, so a read error part way
			// through applies none of it.
			parsed = ReadConfigsFromPackage(package);
		}
		catch (Exception e)
		{
			Debug.LogWarning($"[{LogName}] Config package from the server could not be read: {e.Message}");
			return;
		}

		foreach (KeyValuePair<OwnConfigEntryBase, object?> pair in parsed.configValues)
		{
			OwnConfigEntryBase entry = pair.Key;
			// The file value is kept the first time only; later packages replace just the live value.
			if (heldFromServer.Add(entry)) entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
			// A later package for the same entry lands here too and only swaps the live value,
			// keeping the first saved local one.
			entry.BaseConfig.BoxedValue = pair.Value;
		}

		Debug.Log($"[{LogName}] Received {parsed.configValues.Count} config value(s) from the server.");
	}

	/// <summary>
	/// All four strings of an entry are read before it is looked up, so a skipped entry leaves the
	/// stream aligned for the next one. A truncated package makes ReadInt or ReadString throw,
	/// which reaches RPC_FromServerConfigSync and drops the whole package.
	/// </summary>
	private ParsedConfigs ReadConfigsFromPackage(ZPackage package)
	{
		var parsed = new ParsedConfigs();
		int count = package.ReadInt();
		for (int i = 0; i < count; i++)
		{
			string section = package.ReadString();
			string key = package.ReadString();
			string typeName = package.ReadString();
			string serialized = package.ReadString();

			OwnConfigEntryBase? entry = allConfigs.Find(e =>
				e.BaseConfig.Definition.Section == section && e.BaseConfig.Definition.Key == key);
			// An entry this client does not have, or has not marked as synchronized, keeps its
			// local value.
			if (entry == null || !entry.SynchronizedConfig)
			{
				Debug.LogWarning($"[{LogName}] Received unknown config entry {section}.{key} from the server; skipped.");
				continue;
			}

			try
			{
				PackageEntry packageEntry = ReadEntry(entry, section, key, typeName, serialized);
				// If the package names an entry twice, the later value wins.
				parsed.configValues[entry] = packageEntry.value;
			}
			catch (InvalidDeserializationTypeException e)
			{
				Debug.LogWarning($"[{LogName}] Got unexpected type for config entry {e.field}: expected {e.expected}, received {e.received}; skipped.");
			}
			catch (Exception e)
			{
				Debug.LogWarning($"[{LogName}] Config entry {section}.{key} from the server could not be parsed ({e.Message}); skipped.");
			}
		}
		return parsed;
	}

	private static PackageEntry ReadEntry(OwnConfigEntryBase entry, string section, string key, string typeName, string serialized)
	{
		Type expected = entry.BaseConfig.SettingType;
		// The type is accepted if the name equals the expected assembly-qualified name or full
		// name, or resolves to the expected type; e.g. "System.Int32" matches an int setting
		// through FullName without any assembly part.
		if (typeName != expected.AssemblyQualifiedName && typeName != expected.FullName && Type.GetType(typeName, false) != expected)
		{
			throw new InvalidDeserializationTypeException
			{
				expected = expected.FullName ?? expected.Name,
				received = typeName,
				field = $"{section}.{key}"
			};
		}

		return new PackageEntry
		{
			section = section,
			key = key,
			type = expected,
			value = TomlTypeConverter.ConvertToValue(serialized, expected)
		};
	}

	internal static void ResetConfigsFromServer()
	{
		if (heldFromServer.Count == 0) return;

		// Iterates a copy because the loop removes from heldFromServer.
		foreach (OwnConfigEntryBase entry in new List<OwnConfigEntryBase>(heldFromServer))
		{
			object? localValue = entry.LocalBaseValue;
			// Removed before the value is set, so anything reacting to that change already sees
			// the entry as writable.
			heldFromServer.Remove(entry);
			entry.LocalBaseValue = null;
			entry.BaseConfig.BoxedValue = localValue;
		}
		Debug.Log("[DordeBex] Left the server; local config values restored.");
	}

	internal void RPC_VersionCheck(ZRpc rpc, ZPackage package)
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
		ZNetPeer peer = ZNet.instance.GetPeer(rpc);
		if (peer == null) return;

		// Read in the order the connect patch writes them: the client's version, then its minimum
		// for the server.
		string clientVersion = package.ReadString();
		string clientMinimum = package.ReadString();
		// Falls back from player name to the socket's host name to the peer id.
		string who = !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName : peer.m_socket?.GetHostName() ?? peer.m_uid.ToString();

		string? reason = null;
		// Example: with MinimumRequiredVersion "1.2.0", a client on "1.1.9" compares as older and
		// is disconnected; a client sending "" fails Version parsing, falls to ordinal order,
		// where "" sorts first, and is disconnected too.
		if (!string.IsNullOrEmpty(MinimumRequiredVersion) && CompareVersions(clientVersion, MinimumRequiredVersion!) < 0)
			reason = $"{LogName} version {Shown(clientVersion)} is older than required {MinimumRequiredVersion}";
		else if (!string.IsNullOrEmpty(clientMinimum) && !string.IsNullOrEmpty(CurrentVersion) && CompareVersions(CurrentVersion!, clientMinimum) < 0)
			reason = $"client requires {LogName} {clientMinimum}, server has {CurrentVersion}";

		if (reason == null)
		{
			Debug.Log($"[{LogName}] Version check passed for {who}: {Shown(clientVersion)}.");
			return;
		}

		Debug.LogWarning($"[{LogName}] Disconnecting {who}: {reason}.");
		ZNet.instance.Disconnect(peer);
	}

	private static string Shown(string version) => string.IsNullOrEmpty(version) ? "(none)" : version;

	/// <summary>
	/// Uses System.Version when both strings parse (two to four numeric parts), so "1.10.0" is
	/// newer than "1.9.0"; otherwise it compares the raw strings ordinally, with null treated as
	/// empty.
	/// </summary>
	private static int CompareVersions(string a, string b)
	{
		if (Version.TryParse(a, out Version va) && Version.TryParse(b, out Version vb)) return va.CompareTo(vb);
		return string.CompareOrdinal(a ?? "", b ?? "");
	}
}

/// <summary>
/// Runs on both sides for each ConfigSync: the server registers the version handler on the new
/// peer's RPC, and a client sends its versions to the server.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
public class ConfigSyncVersionCheckPatch
{
	[HarmonyPostfix]
	private static void Postfix(ZNet __instance, ZNetPeer peer)
	{
		foreach (ConfigSync configSync in ConfigSync.configSyncs)
		{
			string rpcName = $"{configSync.Name} VersionCheck";
			if (__instance.IsServer())
			{
				peer.m_rpc.Register<ZPackage>(rpcName, configSync.RPC_VersionCheck);
			}
			else
			{
				var package = new ZPackage();
				package.Write(configSync.CurrentVersion ?? "");
				package.Write(configSync.MinimumRequiredVersion ?? "");
				peer.m_rpc.Invoke(rpcName, package);
			}
		}
	}
}

/// <summary>
/// Once the server has handled a peer's info, that peer gets every synced entry of every
/// ConfigSync.
/// </summary>
[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
public class ConfigSyncSendOnPeerInfoPatch
{
	[HarmonyPostfix]
	private static void Postfix(ZNet __instance, ZRpc rpc)
	{
		if (!__instance.IsServer()) return;
		ZNetPeer peer = __instance.GetPeer(rpc);
		if (peer == null) return;

		foreach (ConfigSync configSync in ConfigSync.configSyncs)
			configSync.SendAllTo(peer);
	}
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
public class ConfigSyncResetOnDisconnectPatch
{
	[HarmonyPostfix]
	private static void Postfix(ZNet __instance)
	{
		// A client's only peer is the server, so any disconnect on a client means leaving it.
		if (!__instance.IsServer()) ConfigSync.ResetConfigsFromServer();
	}
}

[HarmonyPatch(typeof(ZNet), "OnDestroy")]
public class ConfigSyncResetOnDestroyPatch
{
	[HarmonyPostfix]
	private static void Postfix() => ConfigSync.ResetConfigsFromServer();
}
