using System;
using System.Collections.Generic;
using System.Linq;
using DordeBex.ChatRelay;
using DordeBex.Discord;
using UnityEngine;
using Xunit;

namespace DordeBex.Tests
{
    [Collection("Rules")] // global state (config, Paths, HostMap, statics): one at a time
    public class RulesChatTests
    {
        [Theory]
        [InlineData(":fire: hot :FIRE:", "🔥 hot 🔥")]           // known, case-insensitive
        [InlineData("gg :+1: :-1:", "gg 👍 👎")]
        [InlineData(":notanemoji: at 12:30:45", ":notanemoji: at 12:30:45")] // unknown untouched
        [InlineData("<:wave:123> <a:fire:456>", "👋 🔥")]        // custom static and animated, known name
        [InlineData("<:pepega:789>:smile:", "pepega😄")]          // unknown custom: bare name, id dropped
        [InlineData("", "")]
        [InlineData(null, null)]
        public void ConvertEmoji_ShortcodesAndCustomForms(string input, string expected)
        {
            Assert.Equal(expected, DiscordEmojiConverter.ConvertEmoji(input));
        }

        [Theory]
        // Speaker after the prefix takes the author colour; the rest stays brand colour.
        [InlineData("[Discord] Ann: hi: there", "#FF0000", "<color=#7289DA>[Discord] <color=#FF0000>Ann</color>: hi: there</color>")]
        [InlineData("[Discord]: Ann: hi", "#00FF00", "<color=#7289DA>[Discord]: <color=#00FF00>Ann</color>: hi</color>")]
        // Earlier colour tags are stripped first.
        [InlineData("<color=orange>[Discord] Ann</color>: <color=#FFFFFFFF>hi</color>", "#FF0000", "<color=#7289DA>[Discord] <color=#FF0000>Ann</color>: hi</color>")]
        // Brand author colour (any case), no prefix, or no "SPEAKER: " → one brand wrap.
        [InlineData("[Discord] Ann: hi", "#7289da", "<color=#7289DA>[Discord] Ann: hi</color>")]
        [InlineData("Ann: hi", "#FF0000", "<color=#7289DA>Ann: hi</color>")]
        [InlineData("[Discord] no separator", "#FF0000", "<color=#7289DA>[Discord] no separator</color>")]
        [InlineData("[Discord] : hi", "#FF0000", "<color=#7289DA>[Discord] : hi</color>")]
        public void RecolorDiscordChatLine_SpeakerInAuthorColour(string line, string author, string expected)
        {
            Assert.Equal(expected, Rules.Call(typeof(ChatPatches), "RecolorDiscordChatLine", line, author));
        }

        // The line as the game renders a relayed message (sender "[Discord]|#HEX", text
        // "Author: message"): the speaker takes the author colour and the encoded colour is not shown.
        [Fact]
        public void RelayedLine_AuthorColouredAndColourCodeHidden()
        {
            object saved = Rules.Get(typeof(Chat), "m_instance");
            var chat = (Chat)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Chat));
            chat.m_chatBuffer = new List<string> { "<color=orange>[Discord]|#FF0000</color>: <color=#FFFFFFFF>Ann: hi</color>" };
            try
            {
                Rules.Set(typeof(Chat), "m_instance", chat);
                Rules.Call(typeof(ChatPatches), "Chat_OnNewChatMessage_Postfix", null, 0L, Vector3.zero,
                    Talker.Type.Normal, new UserInfo { Name = "[Discord]|#FF0000" }, "Ann: hi");
                Assert.Equal("<color=#7289DA>[Discord]: <color=#FF0000>Ann</color>: hi</color>", chat.m_chatBuffer[0]);
            }
            finally
            {
                Rules.Set(typeof(Chat), "m_instance", saved);
            }
        }

        [Theory]
        [InlineData("[Discord]|#FF0000", "#FF0000")]
        [InlineData("[Discord]|00ff00 ", "#00ff00")]   // bare hex gets '#', trimmed
        [InlineData("[Discord]", "#7289DA")]
        [InlineData("[Discord]|", "#7289DA")]
        [InlineData("[Discord]|  ", "#7289DA")]
        [InlineData("Bob|#FF0000", "#7289DA")]         // not a Discord sender
        [InlineData(null, "#7289DA")]
        public void ReadDiscordAuthorColor_FromSenderNameOrBrand(string senderName, string expected)
        {
            UserInfo sender = senderName == null ? null : new UserInfo { Name = senderName };
            Assert.Equal(expected, Rules.Call(typeof(ChatPatches), "ReadDiscordAuthorColorOrDefault", sender));
        }

        // 2x2 canvas, palette 0 red, 1 green, 2 blue, 3 white. Frames:
        //  1: full RGB/W, delay 5 cs, disposal 1 (keep)
        //  2: full, index 3 transparent (only bottom-right paints blue), delay 0 → 0.1 s, disposal 2 (clear rect)
        //  3: 1x1 green at (1,0), disposal 3 (restore previous)
        //  4: 1x1 red at (0,1), no control extension (delay 0.1 s); frame 3's pixel is gone again
        [Fact]
        public void GifDecode_CompositesTransparencyAndDisposal()
        {
            var gif = new List<byte>();
            gif.AddRange(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            gif.AddRange(new byte[] { 2, 0, 2, 0, 0x81, 0, 0 });
            gif.AddRange(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 });
            Gce(gif, disposal: 1, delayCs: 5, transparent: null);
            Image(gif, 0, 0, 2, 2, 0, 1, 2, 3);
            Gce(gif, disposal: 2, delayCs: 0, transparent: 3);
            Image(gif, 0, 0, 2, 2, 3, 3, 3, 2);
            Gce(gif, disposal: 3, delayCs: 7, transparent: null);
            Image(gif, 1, 0, 1, 1, 1);
            Image(gif, 0, 1, 1, 1, 0);
            gif.Add(0x3B);

            var result = GifDecoder.Decode(gif.ToArray());

            Assert.NotNull(result);
            var r = result.Value;
            Assert.Equal((2, 2), (r.Width, r.Height));
            Assert.Equal(new[] { 0.05f, 0.1f, 0.07f, 0.1f }, r.Delays, new FloatEq());
            const string R = "FF0000FF", G = "00FF00FF", B = "0000FFFF", W = "FFFFFFFF", T = "00000000";
            // Pixels listed top-left, top-right, bottom-left, bottom-right.
            Assert.Equal(new[] { R, G, B, W }, Pixels(r.Frames[0]));
            Assert.Equal(new[] { R, G, B, B }, Pixels(r.Frames[1]));
            Assert.Equal(new[] { T, G, T, T }, Pixels(r.Frames[2]));
            Assert.Equal(new[] { T, T, R, T }, Pixels(r.Frames[3]));

            Assert.Null(GifDecoder.Decode(System.Text.Encoding.ASCII.GetBytes("GIF89a\x02\0\x02\0\0\0\0;")));  // no frames
            Assert.Null(GifDecoder.Decode(System.Text.Encoding.ASCII.GetBytes("PNG89a\x02\0\x02\0\0\0\0;")));

            // A GIF that fails after its first frame destroys that frame's texture.
            var oneFrame = gif.Take(25).ToList();
            Image(oneFrame, 0, 0, 2, 2, 0, 1, 2, 3);
            var pending = (System.Collections.IList)Rules.Get(typeof(StubRuntime), "s_PendingDestroy");
            int before = pending.Count;
            Assert.Null(GifDecoder.Decode(oneFrame.Concat(new byte[] { 0x2C, 0, 0 }).ToArray()));                   // cut inside the next descriptor
            Assert.Null(GifDecoder.Decode(oneFrame.Concat(new byte[] { 0x2C, 0, 0, 0, 0, 0xD0, 0x07, 1, 0, 0 }).ToArray())); // next frame 2000 wide
            Assert.Equal(before + 2, pending.Count);
        }

        private static string[] Pixels(Texture2D tex)
        {
            // Texture rows are bottom-up.
            Color32[] px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var list = new List<string>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    list.Add($"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}");
                }
            return list.ToArray();
        }

        private static void Gce(List<byte> gif, int disposal, int delayCs, int? transparent)
        {
            gif.AddRange(new byte[] { 0x21, 0xF9, 4, (byte)((disposal << 2) | (transparent.HasValue ? 1 : 0)),
                (byte)delayCs, (byte)(delayCs >> 8), (byte)(transparent ?? 0), 0 });
        }

        // Image descriptor plus LZW data (min code size 2, 3-bit codes; a clear before every
        // two literals keeps the code size at 3).
        private static void Image(List<byte> gif, int left, int top, int w, int h, params int[] pixels)
        {
            gif.Add(0x2C);
            foreach (int v in new[] { left, top, w, h }) { gif.Add((byte)v); gif.Add((byte)(v >> 8)); }
            gif.Add(0);
            var codes = new List<int>();
            for (int i = 0; i < pixels.Length; i++)
            {
                if (i % 2 == 0) codes.Add(4);
                codes.Add(pixels[i]);
            }
            codes.Add(5);
            var data = new List<byte>();
            int buf = 0, bits = 0;
            foreach (int code in codes)
            {
                buf |= code << bits;
                bits += 3;
                while (bits >= 8) { data.Add((byte)buf); buf >>= 8; bits -= 8; }
            }
            if (bits > 0) data.Add((byte)buf);
            gif.Add(2);
            gif.Add((byte)data.Count);
            gif.AddRange(data);
            gif.Add(0);
        }

        private sealed class FloatEq : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-4;
            public int GetHashCode(float f) => 0;
        }
    }
}
