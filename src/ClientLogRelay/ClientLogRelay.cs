using System;
using System.Collections.Generic;
using DordeBex.ClientLogRelay.Interactions;
using DordeBex.Discord;

namespace DordeBex.ClientLogRelay
{
    /// <summary>
    /// Hands reported client artifacts to every registered consumer, and routes log-request
    /// reactions to the registered handler.
    /// </summary>
    public static class ClientLogRelay
    {
        private static readonly object _lock = new object();
        private static readonly List<IClientLogConsumer> _consumers = new List<IClientLogConsumer>();
        private static ILogRequestHandler _logRequestHandler;

        public static bool HasLogRequestHandler => _logRequestHandler != null;

        // A consumer whose ConsumerId is already registered is not added twice.
        public static void RegisterConsumer(IClientLogConsumer consumer)
        {
            if (consumer == null) return;
            lock (_lock)
            {
                foreach (var existing in _consumers)
                {
                    if (existing.ConsumerId == consumer.ConsumerId) return;
                }
                _consumers.Add(consumer);
            }
        }

        public static void SetLogRequestHandler(ILogRequestHandler handler)
        {
            _logRequestHandler = handler;
        }

        // Each consumer gets the artifacts in registration order; one that throws is logged and
        // the others still run.
        public static void ReportArtifacts(ClientLogArtifacts artifacts)
        {
            if (artifacts == null) return;
            IClientLogConsumer[] consumers;
            lock (_lock) { consumers = _consumers.ToArray(); }
            foreach (var consumer in consumers)
            {
                try { consumer.OnClientArtifacts(artifacts); }
                catch (Exception ex)
                {
                    FiresLogger.LogWarning("[ClientLogRelay] consumer '" + consumer.ConsumerId + "' failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns false when no handler or no context exists for the message, or the user is
        /// refused; true once the request was handed to the handler.
        /// </summary>
        public static bool TryDispatchLogRequest(string messageId, string discordUserId, string emoji)
        {
            var handler = _logRequestHandler;
            if (handler == null) return false;
            if (!LogRequestRegistry.TryGet(messageId, out var ctx)) return false;

            if (!handler.IsAuthorized(discordUserId))
            {
                DiscordReactionAllowlist.LogIgnoredReaction("Reaction " + emoji + " by Discord user " + discordUserId + " on message " + messageId);
                return false;
            }

            handler.HandleRequest(ctx, discordUserId, emoji);
            return true;
        }
    }
}
