/*
 * Packs each named embed color as one 0xRRGGBB integer; DiscordEmbed defaults to Blue and writes
 * the chosen value under its color key.
 */
namespace DordeBex.Discord
{
    /// <summary>
    /// Standard Discord embed colors (RGB).
    /// </summary>
    public static class DiscordColors
    {
        public const int Green = 0x57F287;
        public const int Red = 0xED4245;
        public const int Yellow = 0xFFFF00;
        public const int Blue = 0x3498DB;
        public const int Orange = 0xE67E22;
        public const int White = 0xFFFFFF;
        public const int Purple = 0x9B59B6;
        public const int DarkRed = 0x992D22;
    }
}
