using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DordeBex.ChatRelay
{
    /// <summary>
    /// Minimal GIF87a/GIF89a decoder: parses the logical-screen descriptor,
    /// the optional global color table, graphics-control extensions
    /// (per-frame delays, transparency and disposal modes), and one
    /// image-data block per frame.
    ///
    /// Frames describe rectangular regions, so a canvas as large as the
    /// logical screen is kept and each frame is painted onto it:
    ///   • canvas is a Color32[logicalW * logicalH], rows stored bottom-up
    ///     to match Unity's texture layout
    ///   • each frame's indexed pixels are looked up against the
    ///     per-frame color table (local if present, else global)
    ///   • pixels equal to the graphics-control "transparent index"
    ///     leave whatever's already on the canvas in place
    ///   • the composited canvas is uploaded as that frame's Texture2D
    ///   • AFTER upload, the frame's disposal method is applied:
    ///       0 / 1: leave canvas as-is.
    ///       2: clear the frame's rect to fully transparent.
    ///       3: restore the canvas to its state before this frame.
    /// At most MaxFrames frames are decoded; blobs larger than MaxBytes,
    /// malformed blobs and blobs without frames yield null.
    /// </summary>
    public static class GifDecoder
    {
        public const int MaxFrames    = 500;
        public const int MaxBytes     = 50 * 1024 * 1024;
        public const int MaxDimension = 1024;

        public struct GifResult
        {
            // Per-frame composited canvases. Array length is at most
            // MaxFrames.
            public Texture2D[] Frames;
            // Per-frame delays in seconds. Length matches Frames.
            public float[] Delays;
            // Logical canvas dimensions (same for every frame).
            public int Width;
            public int Height;
        }

        // Decode a GIF blob. Returns null on any parse error or when
        // the blob exceeds caps; never throws.
        public static GifResult? Decode(byte[] data)
        {
            // 13 bytes is the minimum header: 6 signature/version plus the 7-byte logical-screen
            // descriptor.
            if (data == null || data.Length < 13 || data.Length > MaxBytes) return null;

            // Declared outside the try, so frames decoded before a failure are destroyed.
            List<Texture2D> frameTextures = null;
            try
            {
                using (var stream = new MemoryStream(data))
                using (var reader = new BinaryReader(stream))
                {
                    string signature  = new string(reader.ReadChars(3));
                    string version    = new string(reader.ReadChars(3));
                    if (signature != "GIF" || (version != "89a" && version != "87a")) return null;

                    int canvasW   = reader.ReadUInt16();
                    int canvasH   = reader.ReadUInt16();
                    // Zero dimensions pass this check; no frames can then paint and the canvas is
                    // empty.
                    if (canvasW > MaxDimension || canvasH > MaxDimension) return null;
                    byte packed    = reader.ReadByte();

                    bool hasGct    = (packed & 0x80) != 0;
                    // Table size is 2^(n+1); e.g. low bits 7 give 256 entries of 3 bytes each.
                    int gctCount   = 1 << ((packed & 0x07) + 1);
                    reader.ReadByte();            // background color index
                    reader.ReadByte();            // aspect ratio

                    Color32[] gct = null;
                    if (hasGct)
                    {
                        gct = ReadColorTable(reader, gctCount);
                    }

                    frameTextures = new List<Texture2D>();
                    var frameDelays   = new List<float>();

                    // Running composite canvas. Starts as all-transparent
                    // RGBA(0,0,0,0).
                    Color32[] canvas     = new Color32[canvasW * canvasH];   // default RGBA(0,0,0,0)
                    // Allocated once and reused per frame as the disposal-3 restore point.
                    Color32[] backupSnap = new Color32[canvasW * canvasH];

                    // Graphics-control state for the NEXT image descriptor.
                    int disposalMethod = 0;
                    bool hasTransparency = false;
                    int transparentIndex = -1;
                    float delaySeconds = 0.1f;

                    // Stops at MaxFrames even when more data follows; the result is still returned
                    // with the decoded frames.
                    while (stream.Position < stream.Length && frameTextures.Count < MaxFrames)
                    {
                        int introByte = reader.ReadByte();
                        if (introByte == 0x3B) break;  // trailer

                        if (introByte == 0x21)
                        {
                            // Extension introducer
                            int extLabel = reader.ReadByte();
                            if (extLabel == 0xF9)
                            {
                                // Graphics Control Extension
                                reader.ReadByte();  // block size (always 4)
                                byte gcPacked = reader.ReadByte();
                                disposalMethod = (gcPacked >> 2) & 0x07;
                                hasTransparency = (gcPacked & 0x01) != 0;
                                // Delay is in hundredths; values under 2 (e.g. 0 or 1) become
                                // 0.1s, so 0 never yields a zero-length frame.
                                delaySeconds = reader.ReadUInt16() * 0.01f;
                                if (delaySeconds < 0.02f) delaySeconds = 0.1f;
                                // Read regardless of the flag; hasTransparency decides whether it
                                // is used.
                                transparentIndex = reader.ReadByte();
                                reader.ReadByte();   // block terminator
                            }
                            else
                            {
                                // Unknown extension — skip its sub-blocks.
                                SkipSubBlocks(reader);
                            }
                        }
                        else if (introByte == 0x2C)
                        {
                            // Image Descriptor
                            int frameLeft     = reader.ReadUInt16();
                            int frameTop      = reader.ReadUInt16();
                            int frameWidth    = reader.ReadUInt16();
                            int frameHeight   = reader.ReadUInt16();
                            // Frame position is not checked; out-of-canvas pixels are clipped in
                            // RenderFrame instead.
                            if (frameWidth > MaxDimension || frameHeight > MaxDimension) { DestroyFrames(frameTextures); return null; }
                            byte imgPacked    = reader.ReadByte();

                            bool hasLct        = (imgPacked & 0x80) != 0;
                            bool interlaced    = (imgPacked & 0x40) != 0;
                            int lctCount       = 1 << ((imgPacked & 0x07) + 1);

                            Color32[] activeTable = gct;
                            if (hasLct)
                            {
                                activeTable = ReadColorTable(reader, lctCount);
                            }
                            if (activeTable == null)
                            {
                                // No color table for this frame — skip its
                                // data; later frames may still be valid.
                                SkipImageData(reader);
                                // A skipped frame adds no texture and keeps its pending
                                // control-extension state for the next descriptor.
                                continue;
                            }

                            // Snapshot canvas BEFORE painting (disposal
                            // method 3 needs it as the restore target).
                            Array.Copy(canvas, backupSnap, canvas.Length);

                            // Decode the frame's own indexed pixels.
                            byte[] framePixels = DecodeLzw(reader, frameWidth * frameHeight);

                            // Paint the frame's indexed pixels onto the
                            // composite canvas with transparency-index
                            // honoring. interlaced GIFs use a different
                            // scanline order.
                            RenderFrame(canvas, framePixels, activeTable,
                                        frameLeft, frameTop, frameWidth, frameHeight,
                                        canvasW, canvasH, interlaced,
                                        hasTransparency ? transparentIndex : -1);

                            // Upload the composited canvas as the per-
                            // frame Texture2D.
                            Texture2D tex = CanvasToTexture(canvas, canvasW, canvasH);
                            // Each frame owns a new Texture2D; the caller holds all of them after
                            // return.
                            frameTextures.Add(tex);
                            frameDelays.Add(delaySeconds);

                            // Apply disposal AFTER upload so the next
                            // frame's decode operates on the post-
                            // disposal canvas state.
                            switch (disposalMethod)
                            {
                                case 2: // restore to background (canvas rows are stored bottom-up)
                                    for (int y = frameTop; y < frameTop + frameHeight && y < canvasH; y++)
                                    {
                                        for (int x = frameLeft; x < frameLeft + frameWidth && x < canvasW; x++)
                                        {
                                            // Rows are flipped to match RenderFrame's bottom-up
                                            // storage; otherwise the clear hits the mirrored rows.
                                            canvas[(canvasH - 1 - y) * canvasW + x] = new Color32(0, 0, 0, 0);
                                        }
                                    }
                                    break;
                                case 3: // restore to previous
                                    Array.Copy(backupSnap, canvas, canvas.Length);
                                    break;
                                default: // case 0/1: leave canvas as-is
                                    break;
                            }

                            // Reset per-frame state so the NEXT image
                            // descriptor (with no new GCE) doesn't
                            // inherit the current frame's
                            // disposal/transparency/delay.
                            transparentIndex = -1;
                            hasTransparency = false;
                            disposalMethod = 0;
                            // 0.1s default matches the value used when a control extension gives a
                            // too-short delay.
                            delaySeconds = 0.1f;
                        }
                    }

                    // Streams with only extensions or only skipped frames yield null, not an empty
                    // result.
                    if (frameTextures.Count == 0) return null;
                    return new GifResult
                    {
                        Frames = frameTextures.ToArray(),
                        Delays = frameDelays.ToArray(),
                        Width = canvasW,
                        Height = canvasH,
                    };
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ChatMedia] GIF decode error: {ex.Message}");
                DestroyFrames(frameTextures);
                return null;
            }
        }

        // ---------- helpers ----------

        // Textures are engine objects that the garbage collector does not free.
        private static void DestroyFrames(List<Texture2D> frames)
        {
            if (frames == null) return;
            foreach (var tex in frames) UnityEngine.Object.Destroy(tex);
        }

        private static Color32[] ReadColorTable(BinaryReader reader, int count)
        {
            var table = new Color32[count];
            for (int i = 0; i < count; i++)
            {
                byte r = reader.ReadByte();
                byte g = reader.ReadByte();
                byte b = reader.ReadByte();
                // GIF tables carry no alpha, so every entry is opaque; transparency comes only
                // from the transparent index.
                table[i] = new Color32(r, g, b, 255);
            }
            return table;
        }

        // Composite the frame's indexed pixel payload onto the running
        // canvas. Transparency-indexed pixels leave the canvas alone
        // (so the previous frame's pixel persists). Non-transparent pixels
        // are looked up against the frame's color table and written with the
        // row flipped, so the canvas is stored bottom-up.
        private static void RenderFrame(
            Color32[] canvas,
            byte[] pixels,
            Color32[] colorTable,
            int left, int top, int fw, int fh,
            int canvasW, int canvasH,
            bool interlaced,
            int transparentIndex)
        {
            // Interlaced GIFs reorder scanlines into 4 passes. The
            // mapping goes from stream row → actual frame row.
            // Pass 1: rows 0, 8, 16, ...        (every 8th)
            // Pass 2: rows 4, 12, 20, ...       (every 8th+4)
            // Pass 3: rows 2, 6, 10, ...        (every 4th+2)
            // Pass 4: rows 1, 3, 5, ...         (every 2nd+1)
            int[] frameRowForPass = null;
            if (interlaced)
            {
                // Build mapping once; it depends only on frame height.
                frameRowForPass = new int[fh];
                int outIdx = 0;
                for (int pass = 0; pass < 4; pass++)
                {
                    // Start rows per pass: 0, 4, 2, 1.
                    int start = pass switch { 0 => 0, 1 => 4, 2 => 2, _ => 1 };
                    int increment = pass switch { 0 => 8, 1 => 8, 2 => 4, _ => 2 };

                    for (int row = start; row < fh; row += increment)
                    {
                        // The four passes cover each row exactly once, so outIdx ends at fh.
                        frameRowForPass[outIdx++] = row;
                    }
                }
            }

            for (int outRow = 0; outRow < fh; outRow++)
            {
                int frameRow = interlaced ? frameRowForPass[outRow] : outRow;
                int canvasY = top + frameRow;
                if (canvasY < 0 || canvasY >= canvasH) continue;

                for (int col = 0; col < fw; col++)
                {
                    int canvasX = left + col;
                    if (canvasX < 0 || canvasX >= canvasW) continue;

                    int pixelOffset = outRow * fw + col;
                    // A short LZW stream leaves trailing pixels zero, which then paint color 0
                    // unless 0 is transparent.
                    if (pixelOffset >= pixels.Length) continue;

                    int index = pixels[pixelOffset] & 0xFF;
                    if (index == transparentIndex) continue;  // see through to canvas

                    // Indices past a small table are skipped and leave the canvas pixel as it was.
                    if (index >= colorTable.Length) continue;
                    int canvasRow = (canvasH - 1) - canvasY;
                    canvas[canvasRow * canvasW + canvasX] = colorTable[index];
                }
            }
        }

        private static Texture2D CanvasToTexture(Color32[] canvas, int width, int height)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(canvas);
            // No mipmaps and the texture stays readable.
            tex.Apply(false, false);
            return tex;
        }

        // LZW decoder per the GIF spec — variable-length codes up to 12
        // bits, dictionary clears, end-of-information code. Pixel output
        // is in stream order. The sub-block payload is read into a flat
        // buffer first so the bit reader doesn't have to handle block
        // boundaries.
        private static byte[] DecodeLzw(BinaryReader reader, int pixelCount)
        {
            // The code size is not range-checked; values outside the spec range end up in the
            // outer exception handler.
            int lzwMinCodeSize = reader.ReadByte();
            byte[] payload = ReadSubBlocksAsBytes(reader);

            int clearCode   = 1 << lzwMinCodeSize;
            int eoiCode     = clearCode + 1;
            int codeSize    = lzwMinCodeSize + 1;
            int nextCode    = eoiCode + 1;
            int codeMask    = (1 << codeSize) - 1;

            const int maxCodeSize = 12;

            // 4096 entries, the 12-bit code limit.
            var prefix = new int[1 << maxCodeSize];
            var suffix = new byte[1 << maxCodeSize];
            var codeLength = new int[1 << maxCodeSize];

            for (int i = 0; i < clearCode; i++)
            {
                prefix[i] = -1;
                suffix[i] = (byte)i;
                // Roots have a string length of 1.
                codeLength[i] = 1;
            }

            // At least one byte so a 0×0 frame still gets a valid array.
            byte[] output = new byte[Math.Max(pixelCount, 1)];
            int pos = 0;

            int bitBuffer = 0, bitsInBuf = 0, ip = 0;
            int currentCode = -1;

            while (pos < pixelCount && ip < payload.Length)
            {
                while (bitsInBuf < codeSize && ip < payload.Length)
                {
                    bitBuffer |= payload[ip++] << bitsInBuf;
                    bitsInBuf += 8;
                }
                int code = bitBuffer & codeMask;
                bitBuffer >>= codeSize;
                bitsInBuf -= codeSize;

                if (code == eoiCode) break;
                if (code == clearCode)
                {
                    codeSize = lzwMinCodeSize + 1;
                    codeMask = (1 << codeSize) - 1;
                    nextCode = eoiCode + 1;
                    currentCode = -1;
                    continue;
                }

                bool undefinedCode = code >= nextCode;
                // A not-yet-defined code right after a clear has no previous string to extend, so
                // decoding stops.
                if (undefinedCode && currentCode < 0) break;

                int copiedCode;
                if (undefinedCode)
                {
                    copiedCode = currentCode;
                }
                else
                {
                    copiedCode = code;
                }

                int stringLength = (copiedCode < nextCode && copiedCode >= 0) ? codeLength[copiedCode] : 1;
                // The KwKwK case: the new string is the previous string plus its own first byte,
                // one longer.
                if (undefinedCode) stringLength += 1;

                int outStart = pos;
                int outEnd   = pos + stringLength - 1;
                // Clamps the write to the output; surplus data past pixelCount is dropped.
                if (outEnd >= output.Length)
                {
                    outEnd = output.Length - 1;
                    stringLength = outEnd - outStart + 1;
                }

                int writeEnd = undefinedCode ? outEnd - 1 : outEnd;
                int writeIndex = copiedCode;
                for (int k = writeEnd; k >= outStart; k--)
                {
                    // Walks prefix links backward from the end, filling the string right to left.
                    if (writeIndex < 0 || writeIndex >= prefix.Length) break;
                    output[k] = suffix[writeIndex];
                    writeIndex = prefix[writeIndex];
                }
                if (undefinedCode && (outStart + stringLength - 1) < output.Length)
                {
                    output[outStart + stringLength - 1] = output[outStart];
                }

                pos += stringLength;

                if (currentCode >= 0 && nextCode < prefix.Length)
                {
                    prefix[nextCode]     = currentCode;
                    suffix[nextCode]     = output[outStart];
                    codeLength[nextCode]  = codeLength[currentCode] + 1;
                    nextCode++;
                    // Widens once nextCode exceeds the current mask, e.g. from 9 to 10 bits after
                    // code 511; it stays at 12 bits until a clear.
                    if (nextCode > codeMask && codeSize < maxCodeSize)
                    {
                        codeSize++;
                        codeMask = (1 << codeSize) - 1;
                    }
                }
                currentCode = code;
            }

            return output;
        }

        private static byte[] ReadSubBlocksAsBytes(BinaryReader reader)
        {
            var payload = new List<byte>();
            while (true)
            {
                int size = reader.ReadByte();
                if (size == 0) break;
                // ReadBytes can return fewer bytes at end of stream; the payload is then just
                // shorter.
                payload.AddRange(reader.ReadBytes(size));
            }
            return payload.ToArray();
        }

        private static void SkipSubBlocks(BinaryReader reader)
        {
            while (true)
            {
                int size = reader.ReadByte();
                if (size == 0) break;
                // Seeking past the end does not throw here; the next ReadByte does, and Decode
                // returns null.
                reader.BaseStream.Position += size;
            }
        }

        // Skips the LZW initial code-size byte plus its sub-block payload.
        private static void SkipImageData(BinaryReader reader)
        {
            reader.ReadByte();                  // LZW minimum code size
            SkipSubBlocks(reader);
        }
    }
}
