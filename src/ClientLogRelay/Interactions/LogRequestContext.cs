using System;

namespace DordeBex.ClientLogRelay.Interactions
{
    /// <summary>
    /// A posted Discord message that reactions can act on, with the player it is about.
    /// </summary>
    public class LogRequestContext
    {
        public string MessageId { get; }
        public string PlatformId { get; }
        public string PlayerName { get; }
        public DateTime CreatedUtc { get; }
        /// <summary>What the message is, e.g. a client login snapshot or a server-list post.</summary>
        public string Kind { get; }
        /// <summary>The channel the message was posted to; null or empty when unknown.</summary>
        public string ChannelId { get; }

        public LogRequestContext(string messageId, string platformId, string playerName, DateTime createdUtc, string kind, string channelId)
        {
            MessageId = messageId;
            PlatformId = platformId;
            PlayerName = playerName;
            CreatedUtc = createdUtc;
            Kind = kind;
            ChannelId = channelId;
        }
    }
}
