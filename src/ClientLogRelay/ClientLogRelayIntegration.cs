using DordeBex.ClientLogRelay.Interactions;

namespace DordeBex.ClientLogRelay
{
    // Wires the relay up once from the plugin's Awake: the Discord login post, the on-disk copy
    // and the reaction-triggered full-log request.
    internal static class ClientLogRelayIntegration
    {
        public static bool RelayActive { get; private set; }

        public static void Initialize()
        {
            if (RelayActive) return;
            ClientLogRelay.RegisterConsumer(new DiscordLoginConsumer());
            ClientLogRelay.RegisterConsumer(new DiskLogConsumer());
            ClientLogRelay.SetLogRequestHandler(new FullLogRequestHandler());
            ClientLogRelayWorker.Prepare();
            RelayActive = true;
        }
    }
}
