using System.Collections.Generic;
using System.IO;
using DordeBex.Discord;
using FiresCore.Async;

namespace DordeBex.ClientLogRelay.Interactions
{
    // Posts a client's cached full log when an allow-listed Discord user reacts to its login post.
    internal class FullLogRequestHandler : ILogRequestHandler
    {
        private readonly object _lock = new object();
        private readonly HashSet<string> _handled = new HashSet<string>();

        public bool IsAuthorized(string discordUserId)
        {
            return DiscordReactionAllowlist.Allows(discordUserId);
        }

        public void HandleRequest(LogRequestContext ctx, string discordUserId, string emoji)
        {
            // Other posts (e.g. the server-list post) share the registry but carry no client log.
            if (ctx == null || ctx.Kind != DiscordLoginConsumer.ContextKind) return;
            lock (_lock)
            {
                if (!_handled.Add(ctx.MessageId + "|" + discordUserId)) return;
            }

            // Read on the worker, after any pending write of the same log; posted on the main
            // thread.
            string path = DiskLogConsumer.LogPath(ctx.PlatformId);
            ClientLogRelayWorker.Enqueue(delegate
            {
                byte[] log = File.Exists(path) ? File.ReadAllBytes(path) : null;
                if (log == null || log.Length == 0)
                {
                    FiresLogger.LogWarning("[ClientLogRelay] no cached log for " + ctx.PlayerName + " (" + ctx.PlatformId + ") at " + path);
                    return;
                }
                MainThreadDispatcher.Enqueue(() => DiscordIntegrationCore.SendClientLogOnRequest(ctx.PlayerName, ctx.PlatformId, log));
            });
        }
    }
}
