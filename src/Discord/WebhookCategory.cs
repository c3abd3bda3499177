namespace DordeBex.Discord
{
    /// <summary>
    /// Webhook category for routing logs to different Discord channels.
    /// </summary>
    public enum WebhookCategory
    {
        /// <summary>
        /// The values are fixed explicitly, so keep them unchanged if they are saved or compared as
        /// numbers.
        /// </summary>
        General = 0,
        AntiCheat = 1,
        Chat = 2,
        ClientLog = 3,
        Screenshots = 4,
    }
}
