namespace DordeBex.ClientLogRelay
{
    /// <summary>
    /// Consumer for client log artifacts.
    /// </summary>
    public interface IClientLogConsumer
    {
        /// <summary>
        /// Stable ID for diagnostics and idempotence checks. Must be unique per consumer.
        /// </summary>
        string ConsumerId { get; }

        /// <summary>
        /// Called with the artifacts of a client log.
        /// </summary>
        void OnClientArtifacts(ClientLogArtifacts artifacts);
    }
}
