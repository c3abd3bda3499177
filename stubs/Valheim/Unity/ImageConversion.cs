// Stand-in for Unity's UnityEngine.ImageConversion: LoadImage reads the width and height of PNG, JPEG and
// GIF data and resizes the texture (pixels stay blank); EncodeToJPG writes a valid baseline JPEG of a
// blank (black) image of the texture's size, as a renderer stand-in.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            int w;
            int h;
            if (tex == null || data == null || !TryReadSize(data, out w, out h) || w <= 0 || h <= 0)
            {
                return false;
            }
            tex.Reinitialize(w, h);
            // Every pixel becomes opaque black rather than the decoded image Unity would give;
            // only the width and height come from the data.
            Color32[] pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(0, 0, 0, 255);
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }

        private static bool TryReadSize(byte[] d, out int w, out int h)
        {
            w = 0;
            h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47
                && d[12] == (byte)'I' && d[13] == (byte)'H' && d[14] == (byte)'D' && d[15] == (byte)'R')
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return true;
            }
            // GIF data is accepted here for its size, though Unity's LoadImage decodes only PNG
            // and JPEG.
            if (d.Length >= 10 && d[0] == (byte)'G' && d[1] == (byte)'I' && d[2] == (byte)'F' && d[3] == (byte)'8')
            {
                w = d[6] | (d[7] << 8);
                h = d[8] | (d[9] << 8);
                return true;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int p = 2;
                while (p + 4 <= d.Length)
                {
                    if (d[p] != 0xFF)
                    {
                        return false;
                    }
                    byte marker = d[p + 1];
                    if (marker == 0xFF)
                    {
                        p++;
                        continue;
                    }
                    if (marker == 0xD8 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0x01)
                    {
                        p += 2;
                        continue;
                    }
                    int len = (d[p + 2] << 8) | d[p + 3];
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof && p + 9 <= d.Length)
                    {
                        h = (d[p + 5] << 8) | d[p + 6];
                        w = (d[p + 7] << 8) | d[p + 8];
                        return true;
                    }
                    if (marker == 0xDA || marker == 0xD9)
                    {
                        return false;
                    }
                    p += 2 + len;
                }
            }
            return false;
        }

        public static byte[] EncodeToJPG(this Texture2D tex)
        {
            return EncodeToJPG(tex, 75);
        }

        // Baseline, one grey component, every 8x8 block the same black level: the first block's DC
        // difference and an end-of-block per block, with the two Huffman tables cut to the codes used.
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            // The texture's pixels are never read, so the output is the same black image whatever
            // the texture holds; Unity encodes the actual pixels.
            int w = tex.width;
            int h = tex.height;
            quality = Mathf.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            int q = Mathf.Clamp((16 * scale + 50) / 100, 1, 255);

            // Black: level-shifted sample -128, DC coefficient 8 * -128.
            int dc = (int)Math.Round(-1024.0 / q);
            int magnitude = Math.Abs(dc);
            int category = 0;
            while ((1 << category) <= magnitude)
            {
                category++;
            }

            MemoryStream o = new MemoryStream();
            o.Write(new byte[] { 0xFF, 0xD8 });
            o.Write(new byte[] { 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00, 0x01, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00 });
            o.Write(new byte[] { 0xFF, 0xDB, 0x00, 0x43, 0x00 });
            for (int i = 0; i < 64; i++)
            {
                o.WriteByte((byte)q);
            }
            o.Write(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 0x01, 0x01, 0x11, 0x00 });

            // DC table: two 2-bit codes, 00 -> category 0, 01 -> the first block's category.
            List<byte> dcSymbols = new List<byte> { 0 };
            if (category != 0)
            {
                dcSymbols.Add((byte)category);
            }
            WriteHuffmanTable(o, 0x00, dcSymbols);
            // AC table: one 2-bit code, 00 -> end of block.
            WriteHuffmanTable(o, 0x10, new List<byte> { 0x00 });
            o.Write(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00 });

            BitWriter bits = new BitWriter(o);
            int blocks = ((w + 7) / 8) * ((h + 7) / 8);
            for (int b = 0; b < blocks; b++)
            {
                if (b == 0 && category != 0)
                {
                    bits.Write(1, 2);
                    int value = dc >= 0 ? dc : dc + (1 << category) - 1;
                    bits.Write(value, category);
                }
                else
                {
                    bits.Write(0, 2);
                }
                bits.Write(0, 2);
            }
            bits.Flush();
            o.Write(new byte[] { 0xFF, 0xD9 });
            return o.ToArray();
        }

        private static void WriteHuffmanTable(MemoryStream o, byte classAndId, List<byte> symbols)
        {
            int length = 2 + 1 + 16 + symbols.Count;
            o.Write(new byte[] { 0xFF, 0xC4, (byte)(length >> 8), (byte)length, classAndId });
            for (int len = 1; len <= 16; len++)
            {
                o.WriteByte(len == 2 ? (byte)symbols.Count : (byte)0);
            }
            o.Write(symbols.ToArray());
        }

        private sealed class BitWriter
        {
            private readonly Stream m_Out;
            private int m_Buffer;
            private int m_Count;

            public BitWriter(Stream output)
            {
                m_Out = output;
            }

            public void Write(int value, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    m_Buffer = (m_Buffer << 1) | ((value >> i) & 1);
                    m_Count++;
                    if (m_Count == 8)
                    {
                        Emit();
                    }
                }
            }

            // Pads the last byte with 1 bits, as the standard requires.
            public void Flush()
            {
                while (m_Count != 0)
                {
                    Write(1, 1);
                }
            }

            private void Emit()
            {
                m_Out.WriteByte((byte)m_Buffer);
                if (m_Buffer == 0xFF)
                {
                    m_Out.WriteByte(0x00);
                }
                m_Buffer = 0;
                m_Count = 0;
            }
        }
    }
}
