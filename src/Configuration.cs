/*
 * Harmony patches hook the game's RPC handling and BepInEx's config serialization so that entries
 * known to ConfigSync can keep a local value apart from the live one. On clients, each new
 * connection gets one "<Name> ConfigSync" handler registered per ConfigSync instance. For tracked
 * entries, the two ConfigEntryBase prefixes route file writes and file rereads through
 * LocalBaseValue instead of the entry's current value. The remaining classes only hold data.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace DordeBex;

[HarmonyPatch(typeof(ZRpc), nameof(ZRpc.HandlePackage))]
public class SnatchCurrentlyHandlingRPC
{
	/// <summary>
	/// Overwritten by the prefix at the start of each ZRpc.HandlePackage call and never cleared
	/// here, so it holds the RPC whose package handling began most recently.
	/// </summary>
	public static ZRpc? currentRpc;

	[HarmonyPrefix]
	private static void Prefix(ZRpc __instance) => currentRpc = __instance;
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
public class RegisterClientRPCPatch
{
	[HarmonyPostfix]
	private static void Postfix(ZNet __instance, ZNetPeer peer)
	{
		// Only clients register the handlers; a server returns before the loop.
		if (__instance.IsServer()) return;

		foreach (ConfigSync configSync in ConfigSync.configSyncs)
			peer.m_rpc.Register<ZPackage>($"{configSync.Name} ConfigSync", configSync.RPC_FromServerConfigSync);
	}
}

[HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
public class PreventSavingServerInfo
{
	[HarmonyPrefix]
	private static bool Prefix(ConfigEntryBase __instance, ref string __result)
	{
		// Untracked or writable entries fall through to BepInEx's own serialization; otherwise the
		// saved text comes from LocalBaseValue, not from whatever the entry currently holds.
		if (ConfigSync.configData(__instance) is not { } ownConfigEntry || ConfigSync.isWritableConfig(ownConfigEntry)) return true;
		__result = TomlTypeConverter.ConvertToString(ownConfigEntry.LocalBaseValue, __instance.SettingType);
		return false;
	}
}

[HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.SetSerializedValue))]
public class PreventConfigRereadChangingValues
{
	[HarmonyPrefix]
	private static bool Prefix(ConfigEntryBase __instance, string value)
	{
		if (ConfigSync.configData(__instance) is { LocalBaseValue: not null } ownConfigEntry)
		{
			try
			{
				ownConfigEntry.LocalBaseValue = TomlTypeConverter.ConvertToValue(value, __instance.SettingType);
			}
			catch (Exception e)
			{
				Debug.LogWarning($"[DordeBex] Config value of setting \"{__instance.Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
			}
			// Returns false even after a parse failure, so the original setter is skipped and
			// LocalBaseValue keeps its previous value.
			return false;
		}

		return true;
	}
}

public abstract class OwnConfigEntryBase
{
	public readonly ConfigEntryBase BaseConfig;
	public object? LocalBaseValue;
	public bool SynchronizedConfig = true;

	protected OwnConfigEntryBase(ConfigEntryBase config) => BaseConfig = config;
}

public class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public T Value
	{
		get => ((ConfigEntry<T>?)BaseConfig).Value;
		set => ((ConfigEntry<T>)BaseConfig).Value = value;
	}

	public T DefaultValue => (T)BaseConfig.DefaultValue;

	public SyncedConfigEntry(ConfigEntry<T> config) : base(config) { }
}

public class CustomSyncedValueBase
{
	public string Identifier { get; }
	public Type Type { get; }
	public object? BoxedValue { get; set; }
	public object? LocalBaseValue { get; set; }
	public int Priority { get; }

	public event Action? ValueChanged;

	public CustomSyncedValueBase(string identifier, Type type, int priority = 0)
	{
		Identifier = identifier;
		Type = type;
		Priority = priority;
	}
}

public class ParsedConfigs
{
	public readonly Dictionary<OwnConfigEntryBase, object?> configValues = new();
	public readonly Dictionary<CustomSyncedValueBase, object?> customValues = new();
}

public class PackageEntry
{
	public string section = null!;
	public string key = null!;
	public Type type = null!;
	public object value = null!;
}

public class InvalidDeserializationTypeException : Exception
{
	public string expected = null!;
	public string received = null!;
	public string field = "";
}
