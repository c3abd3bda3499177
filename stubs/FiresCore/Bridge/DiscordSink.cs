// Stand-in for FiresCore.Bridge.DiscordSink (FiresUnifiedCore): holds the one Discord integration
// that other mods call through IDiscordSink.
using UnityEngine;

namespace FiresCore.Bridge
{
    public static class DiscordSink
    {
        private static IDiscordSink s_Current;

        /// <summary>The registered sink, or null when no Discord integration is loaded.</summary>
        public static IDiscordSink Current => s_Current;

        public static bool IsRegistered => s_Current != null;

        /// <summary>Sets the sink (a later registration replaces the earlier one; null clears it).</summary>
        public static void Register(IDiscordSink sink)
        {
            IDiscordSink previous = s_Current;
            s_Current = sink;
            if (sink == null)
                Debug.Log("[FiresCore] Discord sink cleared");
            else if (previous != null && previous != sink)
                Debug.LogWarning("[FiresCore] Discord sink " + previous.GetType().FullName + " replaced by " + sink.GetType().FullName);
            else
                Debug.Log("[FiresCore] Discord sink registered: " + sink.GetType().FullName);
        }
    }
}
