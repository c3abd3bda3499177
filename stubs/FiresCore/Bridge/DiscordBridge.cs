// Stand-in for FiresCore.Bridge.DiscordBridge (FiresUnifiedCore): the meeting point between a
// Discord provider (which installs PostAsBot / Watch / Unwatch) and private tools of other mods
// (which post as the bot and listen to ChannelMessage for watched channels).
using System;
using UnityEngine;

namespace FiresCore.Bridge
{
    /// <summary>Post one message as the bot: channel id, text, message id to reply to (or null),
    /// file name / bytes / content type (or nulls); done(ok, new message id or error text).</summary>
    public delegate void PostAsBotHandler(string channelId, string text, string replyTo, string fileName, byte[] file, string contentType, Action<bool, string> done);

    /// <summary>A message seen in a watched channel (oldest first).</summary>
    public delegate void ChannelMessageHandler(string channelId, string messageId, string authorId, bool fromBot, string content);

    public static class DiscordBridge
    {
        /// <summary>Installed by the provider; null while no provider runs.</summary>
        public static PostAsBotHandler PostAsBot { get; set; }

        public static Action<string> Watch { get; set; }

        public static Action<string> Unwatch { get; set; }

        public static bool Available => PostAsBot != null;

        public static event ChannelMessageHandler ChannelMessage;

        /// <summary>For callers: posts through the provider, or answers done(false, ...) when there is none.</summary>
        public static bool Post(string channelId, string text, Action<bool, string> done = null, string replyTo = null, string fileName = null, byte[] file = null, string contentType = null)
        {
            PostAsBotHandler post = PostAsBot;
            if (post == null)
            {
                done?.Invoke(false, "no Discord bridge provider");
                return false;
            }
            post(channelId, text, replyTo, fileName, file, contentType, done);
            return true;
        }

        public static bool StartWatching(string channelId)
        {
            Action<string> watch = Watch;
            if (watch == null) return false;
            watch(channelId);
            return true;
        }

        public static bool StopWatching(string channelId)
        {
            Action<string> unwatch = Unwatch;
            if (unwatch == null) return false;
            unwatch(channelId);
            return true;
        }

        /// <summary>Called by the provider for each new message; every listener gets it even if another throws.</summary>
        public static void RaiseChannelMessage(string channelId, string messageId, string authorId, bool fromBot, string content)
        {
            ChannelMessageHandler handlers = ChannelMessage;
            if (handlers == null) return;
            foreach (ChannelMessageHandler handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(channelId, messageId, authorId, fromBot, content);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[FiresCore] DiscordBridge listener threw: " + e.Message);
                }
            }
        }
    }
}
