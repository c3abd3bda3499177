// Stand-in for the FiresUnifiedCore mod's BepInEx plugin (GUID com.Fire.FiresUnifiedCore): loads
// first, and its Update runs the MainThreadDispatcher queue on the frame loop.
using BepInEx;
using FiresCore.Async;

namespace FiresCore
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class FiresUnifiedCorePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.Fire.FiresUnifiedCore";
        public const string PluginName = "FiresUnifiedCore";
        public const string PluginVersion = "1.0.0";

        public static FiresUnifiedCorePlugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            MainThreadDispatcher.MarkMainThread();
            Logger.LogInfo(PluginName + " v" + PluginVersion + " loaded (logging, help registry, Discord bridge, main-thread dispatcher).");
        }

        private void Update()
        {
            MainThreadDispatcher.RunPending();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
