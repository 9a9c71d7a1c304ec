// Stand-in for the Moments GIF recorder's encoder: writes an animated GIF89a (median-cut palette per frame, LZW-compressed pixels).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moments.Encoder
{
    public class GifFrame
    {
        public int Width;
        public int Height;
        public Color32[] Data;   // rows bottom to top, as the engine hands out texture pixels
    }

    public class GifEncoder
    {
        int repeat = -1;         // -1: play once, 0: loop forever, n: n repeats
        int quality = 10;        // pixel sampling step when building the palette (1 = every pixel)
        int delay;               // frame delay in hundredths of a second
        Stream output;
        bool firstFrame;

        public void SetRepeat(int iter) { repeat = iter; }
        public void SetQuality(int q) { quality = Math.Max(1, q); }
        public void SetFrameRate(float fps) { delay = fps > 0f ? (int)Math.Round(100f / fps) : 0; }

        public void Start(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            output = new FileStream(file, FileMode.Create, FileAccess.Write);
            firstFrame = true;
            WriteString("GIF89a");
        }

        public void AddFrame(GifFrame frame)
        {
            if (output == null)
                throw new InvalidOperationException("GifEncoder.AddFrame: Start was not called");
            int w = frame.Width, h = frame.Height;
            if (firstFrame)
            {
                WriteShort(w); WriteShort(h);
                // No global color table is written, so every frame carries its own 256-entry local
                // table; the Moments encoder writes the first frame's palette as the global table
                // and adds local tables only for the frames after it.
                output.WriteByte(0x70);          // no global color table, 8-bit color resolution
                output.WriteByte(0); output.WriteByte(0);
                if (repeat >= 0)
                {
                    output.WriteByte(0x21); output.WriteByte(0xFF); output.WriteByte(11);
                    WriteString("NETSCAPE2.0");
                    output.WriteByte(3); output.WriteByte(1); WriteShort(repeat); output.WriteByte(0);
                }
                firstFrame = false;
            }
            byte[] palette;
            byte[] indices = Quantize(frame, out palette);

            output.WriteByte(0x21); output.WriteByte(0xF9); output.WriteByte(4);
            output.WriteByte(0); WriteShort(delay); output.WriteByte(0); output.WriteByte(0);

            output.WriteByte(0x2C);
            WriteShort(0); WriteShort(0); WriteShort(w); WriteShort(h);
            output.WriteByte(0x87);              // local color table of 256 entries
            output.Write(palette, 0, palette.Length);
            Lzw(indices);
        }

        public void Finish()
        {
            if (output == null)
                return;
            output.WriteByte(0x3B);
            output.Dispose();
            output = null;
        }

        // ---- palette: median cut over sampled pixels, then nearest color per pixel ----

        byte[] Quantize(GifFrame frame, out byte[] palette)
        {
            int w = frame.Width, h = frame.Height;
            Color32[] src = frame.Data;
            var samples = new List<int>();
            for (int i = 0; i < src.Length; i += quality)
                samples.Add(src[i].r << 16 | src[i].g << 8 | src[i].b);
            var boxes = new List<List<int>> { samples };
            while (boxes.Count < 256)
            {
                int best = -1, bestRange = 0, bestChannel = 0;
                for (int b = 0; b < boxes.Count; b++)
                {
                    if (boxes[b].Count < 2) continue;
                    for (int ch = 0; ch < 3; ch++)
                    {
                        int min = 255, max = 0, shift = 16 - ch * 8;
                        foreach (int c in boxes[b]) { int v = c >> shift & 255; if (v < min) min = v; if (v > max) max = v; }
                        if (max - min > bestRange) { bestRange = max - min; best = b; bestChannel = shift; }
                    }
                }
                if (best < 0) break;
                List<int> box = boxes[best];
                int sh = bestChannel;
                box.Sort((x, y) => (x >> sh & 255).CompareTo(y >> sh & 255));
                int half = box.Count / 2;
                boxes[best] = box.GetRange(0, half);
                boxes.Add(box.GetRange(half, box.Count - half));
            }
            palette = new byte[768];
            var colors = new int[boxes.Count];
            for (int b = 0; b < boxes.Count; b++)
            {
                long r = 0, g = 0, bl = 0;
                foreach (int c in boxes[b]) { r += c >> 16 & 255; g += c >> 8 & 255; bl += c & 255; }
                int n = Math.Max(1, boxes[b].Count);
                palette[b * 3] = (byte)(r / n); palette[b * 3 + 1] = (byte)(g / n); palette[b * 3 + 2] = (byte)(bl / n);
                colors[b] = palette[b * 3] << 16 | palette[b * 3 + 1] << 8 | palette[b * 3 + 2];
            }
            var cache = new Dictionary<int, byte>();
            var indices = new byte[w * h];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w;       // GIF rows go top to bottom
                for (int x = 0; x < w; x++)
                {
                    Color32 p = src[row + x];
                    int key = p.r << 16 | p.g << 8 | p.b;
                    byte index;
                    if (!cache.TryGetValue(key, out index))
                    {
                        int bestDist = int.MaxValue;
                        for (int c = 0; c < colors.Length; c++)
                        {
                            int dr = (colors[c] >> 16 & 255) - p.r, dg = (colors[c] >> 8 & 255) - p.g, db = (colors[c] & 255) - p.b;
                            int d = dr * dr + dg * dg + db * db;
                            if (d < bestDist) { bestDist = d; index = (byte)c; }
                        }
                        cache[key] = index;
                    }
                    indices[y * w + x] = index;
                }
            }
            return indices;
        }

        // ---- LZW (8-bit minimum code size, variable code width up to 12 bits) ----

        void Lzw(byte[] indices)
        {
            const int minCodeSize = 8, clear = 1 << minCodeSize, end = clear + 1;
            output.WriteByte(minCodeSize);
            var block = new List<byte>(255);
            int bitBuffer = 0, bitCount = 0;
            int codeSize = minCodeSize + 1, next = end + 1;
            var table = new Dictionary<int, int>();   // (prefix code << 8 | byte) -> code

            Action<int> emit = code =>
            {
                bitBuffer |= code << bitCount;
                bitCount += codeSize;
                while (bitCount >= 8)
                {
                    block.Add((byte)bitBuffer);
                    bitBuffer >>= 8;
                    bitCount -= 8;
                    if (block.Count == 255) FlushBlock(block);
                }
            };

            emit(clear);
            if (indices.Length > 0)
            {
                int prefix = indices[0];
                for (int i = 1; i < indices.Length; i++)
                {
                    int key = prefix << 8 | indices[i], code;
                    if (table.TryGetValue(key, out code)) { prefix = code; continue; }
                    emit(prefix);
                    if (next < 4096)
                    {
                        table[key] = next++;
                        if (next > 1 << codeSize && codeSize < 12) codeSize++;
                    }
                    else
                    {
                        emit(clear);
                        table.Clear();
                        codeSize = minCodeSize + 1;
                        next = end + 1;
                    }
                    prefix = indices[i];
                }
                emit(prefix);
            }
            emit(end);
            if (bitCount > 0) { block.Add((byte)bitBuffer); if (block.Count == 255) FlushBlock(block); }
            FlushBlock(block);
            output.WriteByte(0);
        }

        void FlushBlock(List<byte> block)
        {
            if (block.Count == 0) return;
            output.WriteByte((byte)block.Count);
            output.Write(block.ToArray(), 0, block.Count);
            block.Clear();
        }

        void WriteShort(int v) { output.WriteByte((byte)(v & 255)); output.WriteByte((byte)(v >> 8 & 255)); }

        void WriteString(string s) { foreach (char c in s) output.WriteByte((byte)c); }
    }
}
