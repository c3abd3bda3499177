using System.Collections.Generic;
using System.Linq;

namespace DordeBex.ClientLogRelay.Interactions
{
    // Posted messages awaiting reactions, keyed by message id. Written from webhook callbacks and
    // read by the bot listener's poll, so every access takes the lock.
    internal static class LogRequestRegistry
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, LogRequestContext> _byMessageId = new Dictionary<string, LogRequestContext>();

        // A context for a message id already registered replaces the earlier one.
        public static void Register(LogRequestContext ctx)
        {
            if (ctx == null || string.IsNullOrEmpty(ctx.MessageId)) return;
            lock (_lock) { _byMessageId[ctx.MessageId] = ctx; }
        }

        public static LogRequestContext[] Snapshot()
        {
            lock (_lock) { return _byMessageId.Values.ToArray(); }
        }

        public static bool TryGet(string messageId, out LogRequestContext ctx)
        {
            ctx = null;
            if (string.IsNullOrEmpty(messageId)) return false;
            lock (_lock) { return _byMessageId.TryGetValue(messageId, out ctx); }
        }
    }
}
