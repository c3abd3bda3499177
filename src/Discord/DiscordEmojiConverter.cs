/*
 * Turns Discord emoji markup in a message into Unicode characters. It first replaces custom-emoji
 * tags such as <:name:123> or animated <a:name:123>: a mapped name becomes its emoji, an unmapped
 * one becomes the bare name. It then replaces :shortcode: tokens found in the case-insensitive map
 * and leaves unknown ones as written. The order matters, because the first pass removes each tag
 * before the shortcode pass could match inside it.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DordeBex.Discord
{
    public static class DiscordEmojiConverter
    {
        /// <summary>
        /// Group 1 captures the emoji name. The optional "a" matches animated emoji, and the
        /// trailing digits are the emoji ID, which is discarded.
        /// </summary>
        private static readonly Regex CustomEmojiRegex = new Regex(@"<a?:(\w+):\d+>", RegexOptions.Compiled);
        /// <summary>
        /// Matches a colon-delimited word of letters, digits, underscore, plus and minus, which
        /// covers keys like +1 and -1. Matching runs left to right without overlap, so in ":a:b:"
        /// only ":a:" is tried.
        /// </summary>
        private static readonly Regex ShortcodeRegex = new Regex(@":([a-zA-Z0-9_+-]+):", RegexOptions.Compiled);

        /// <summary>
        /// Keys compare case-insensitively, so :FIRE: and :fire: resolve the same. Many keys are
        /// aliases that share one emoji. Only names listed here are converted; custom-tag names are
        /// looked up in this same map.
        /// </summary>
        private static readonly Dictionary<string, string> ShortcodeMap = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "grinning", "😀" }, { "smile", "😄" }, { "smiley", "😃" }, { "grin", "😁" }, { "laughing", "😆" }, { "satisfied", "😆" }, { "sweat_smile", "😅" }, { "rofl", "🤣" }, { "joy", "😂" }, { "slightly_smiling_face", "🙂" }, { "wink", "😉" }, { "blush", "😊" }, { "innocent", "😇" }, { "heart_eyes", "😍" }, { "kissing_heart", "😘" }, { "stuck_out_tongue_winking_eye", "😜" }, { "stuck_out_tongue", "😛" }, { "thinking", "🤔" }, { "thinking_face", "🤔" }, { "shushing_face", "🤫" }, { "sunglasses", "😎" }, { "nerd", "🤓" }, { "nerd_face", "🤓" }, { "clown", "🤡" }, { "clown_face", "🤡" }, { "sob", "😭" }, { "cry", "😢" }, { "angry", "😠" }, { "rage", "😡" }, { "scream", "😱" }, { "skull", "💀" }, { "skull_crossbones", "☠️" }, { "ghost", "👻" }, { "alien", "👽" }, { "robot", "🤖" }, { "poop", "💩" }, { "hankey", "💩" }, { "wave", "👋" }, { "raised_hands", "🙌" }, { "clap", "👏" }, { "thumbsup", "👍" }, { "+1", "👍" }, { "thumbup", "👍" }, { "thumbsdown", "👎" }, { "-1", "👎" }, { "punch", "👊" }, { "fist", "✊" }, { "muscle", "💪" }, { "pray", "🙏" }, { "point_up", "☝️" }, { "point_down", "👇" }, { "point_left", "👈" }, { "point_right", "👉" }, { "middle_finger", "🖕" }, { "ok_hand", "👌" }, { "eyes", "👀" }, { "eye", "👁️" }, { "tongue", "👅" }, { "lips", "👄" }, { "100", "💯" }, { "salute", "🫡" }, { "saluting_face", "🫡" }, { "heart", "❤️" }, { "red_heart", "❤️" }, { "orange_heart", "🧡" }, { "yellow_heart", "💛" }, { "green_heart", "💚" }, { "blue_heart", "💙" }, { "purple_heart", "💜" }, { "black_heart", "🖤" }, { "white_heart", "🤍" }, { "broken_heart", "💔" }, { "heartbeat", "💓" }, { "sparkling_heart", "💖" }, { "two_hearts", "💕" }, { "revolving_hearts", "💞" }, { "cupid", "💘" }, { "gift_heart", "💝" }, { "heartpulse", "💗" }, { "star", "⭐" }, { "star2", "🌟" }, { "sparkles", "✨" }, { "dizzy", "💫" }, { "boom", "💥" }, { "collision", "💥" }, { "anger", "💢" }, { "exclamation", "❗" }, { "question", "❓" }, { "x", "❌" }, { "o", "⭕" }, { "check", "✅" }, { "white_check_mark", "✅" }, { "heavy_check_mark", "✔️" }, { "ballot_box_with_check", "☑️" }, { "warning", "⚠️" }, { "no_entry", "⛔" }, { "no_entry_sign", "🚫" }, { "zzz", "💤" }, { "fire", "🔥" }, { "flame", "🔥" }, { "droplet", "💧" }, { "sweat_drops", "💦" }, { "snowflake", "❄️" }, { "cloud", "☁️" }, { "sun", "☀️" }, { "sunny", "☀️" }, { "rainbow", "🌈" }, { "zap", "⚡" }, { "lightning", "⚡" }, { "thunder", "⚡" }, { "tornado", "🌪️" }, { "ocean", "🌊" }, { "earth_americas", "🌎" }, { "globe_with_meridians", "🌐" }, { "crescent_moon", "🌙" }, { "full_moon", "🌕" }, { "comet", "☄️" }, { "volcano", "🌋" }, { "mountain", "⛰️" }, { "mount_fuji", "🗻" }, { "evergreen_tree", "🌲" }, { "deciduous_tree", "🌳" }, { "fallen_leaf", "🍂" }, { "maple_leaf", "🍁" }, { "mushroom", "🍄" }, { "herb", "🌿" }, { "seedling", "🌱" }, { "blossom", "🌼" }, { "rose", "🌹" }, { "sunflower", "🌻" }, { "tulip", "🌷" }, { "wolf", "🐺" }, { "bear", "🐻" }, { "boar", "🐗" }, { "pig", "🐷" }, { "deer", "🦌" }, { "eagle", "🦅" }, { "snake", "🐍" }, { "dragon", "🐉" }, { "dragon_face", "🐲" }, { "bat", "🦇" }, { "spider", "🕷️" }, { "bug", "🐛" }, { "bee", "🐝" }, { "fish", "🐟" }, { "chicken", "🐔" }, { "rooster", "🐓" }, { "dog", "🐶" }, { "cat", "🐱" }, { "horse", "🐴" }, { "unicorn", "🦄" }, { "crab", "🦀" }, { "octopus", "🐙" }, { "whale", "🐋" }, { "turtle", "🐢" }, { "frog", "🐸" }, { "monkey_face", "🐵" }, { "gorilla", "🦍" }, { "lion", "🦁" }, { "lion_face", "🦁" }, { "fox", "🦊" }, { "fox_face", "🦊" }, { "crow", "🐦‍⬛" }, { "bird", "🐦" }, { "beer", "🍺" }, { "beers", "🍻" }, { "wine_glass", "🍷" }, { "cocktail", "🍸" }, { "mead", "🍺" }, { "meat_on_bone", "🍖" }, { "poultry_leg", "🍗" }, { "steak", "🥩" }, { "cut_of_meat", "🥩" }, { "bread", "🍞" }, { "cheese", "🧀" }, { "apple", "🍎" }, { "mushroom_food", "🍄" }, { "pie", "🥧" }, { "honey_pot", "🍯" }, { "egg", "🥚" }, { "fish_food", "🐟" }, { "cooking", "🍳" }, { "fork_and_knife", "🍴" }, { "pizza", "🍕" }, { "hamburger", "🍔" }, { "taco", "🌮" }, { "cake", "🍰" }, { "coffee", "☕" }, { "crossed_swords", "⚔️" }, { "swords", "⚔️" }, { "dagger", "🗡️" }, { "dagger_knife", "🗡️" }, { "shield", "🛡️" }, { "bow_and_arrow", "🏹" }, { "axe", "🪓" }, { "hammer", "🔨" }, { "pick", "⛏️" }, { "wrench", "🔧" }, { "gear", "⚙️" }, { "bomb", "💣" }, { "trident", "🔱" }, { "crown", "👑" }, { "gem", "💎" }, { "ring", "💍" }, { "trophy", "🏆" }, { "medal", "🏅" }, { "military_medal", "🎖️" }, { "scroll", "📜" }, { "map", "🗺️" }, { "world_map", "🗺️" }, { "compass", "🧭" }, { "anchor", "⚓" }, { "boat", "⛵" }, { "sailboat", "⛵" }, { "canoe", "🛶" }, { "ship", "🚢" }, { "skull_and_crossbones", "☠️" }, { "coffin", "⚰️" }, { "key", "🔑" }, { "lock", "🔒" }, { "chains", "⛓️" }, { "magic_wand", "🪄" }, { "crystal_ball", "🔮" }, { "hourglass", "⌛" }, { "shield2", "🛡️" }, { "house", "🏠" }, { "castle", "🏰" }, { "european_castle", "🏰" }, { "tent", "⛺" }, { "camping", "🏕️" }, { "house_with_garden", "🏡" }, { "church", "⛪" }, { "tada", "🎉" }, { "confetti_ball", "🎊" }, { "party_popper", "🎉" }, { "ribbon", "🎀" }, { "gift", "🎁" }, { "balloon", "🎈" }, { "fireworks", "🎆" }, { "sparkler", "🎇" }, { "video_game", "🎮" }, { "joystick", "🕹️" }, { "game_die", "🎲" }, { "dart", "🎯" }, { "bullseye", "🎯" }, { "musical_note", "🎵" }, { "notes", "🎶" }, { "headphones", "🎧" }, { "gg", "🎮" }, { "lol", "😂" }, { "rip", "🪦" }, { "headstone", "🪦" }, { "coffin2", "⚰️" }, { "flag_white", "🏳️" }, { "pirate_flag", "🏴‍☠️" }, { "triangular_flag_on_post", "🚩" }, { "crossed_flags", "🎌" }, { "checkered_flag", "🏁" }, { "mega", "📣" }, { "loudspeaker", "📢" }, { "bell", "🔔" }, { "speech_balloon", "💬" }, { "thought_balloon", "💭" }, { "up", "⬆️" }, { "down", "⬇️" }, { "left", "⬅️" }, { "right", "➡️" }, { "arrow_up", "⬆️" }, { "arrow_down", "⬇️" }, { "arrow_left", "⬅️" }, { "arrow_right", "➡️" }, { "arrows_counterclockwise", "🔄" }, { "arrows_clockwise", "🔃" }, { "recycle", "♻️" },
        };

        public static string ConvertEmoji(string message)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(message)) return message;

            // Tags are resolved first. Otherwise the shortcode pass would match the :name: inside
            // a tag and leave the "<" and the digits behind, as in <:fire:123>.
            message = CustomEmojiRegex.Replace(message, match =>
            {
                var emojiName = match.Groups[1].Value;
                // Example: <:fire:123456> becomes the fire emoji. <:custom_logo:42> becomes
                // custom_logo without colons, so the next pass leaves it alone.
                return ShortcodeMap.TryGetValue(emojiName, out var emoji) ? emoji : emojiName;
            });

            // Runs on the output of the first pass. Emoji produced there contain no colons, so
            // they are never matched again as shortcodes.
            message = ShortcodeRegex.Replace(message, match =>
            {
                var shortcode = match.Groups[1].Value;
                // Example: "gg :thumbsup:" becomes "gg " followed by the mapped thumbs-up emoji,
                // while ":unknown:" stays exactly as written.
                return ShortcodeMap.TryGetValue(shortcode, out var emoji) ? emoji : match.Value;
            });

            return message;
        }
    }
}
