// Stand-in for the image codecs behind Unity's Texture2D.LoadImage and EncodeToJPG:
// a PNG decoder (all colour types, bit depths 1 to 16, Adam7 interlacing) and a
// baseline JPEG encoder (4:4:4, the standard tables of ITU T.81 annex K scaled by quality).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static int Be32(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

        // Pixels come out bottom row first, as Unity stores them.
        internal static bool Decode(byte[] data, out Color32[] pixels, out int width, out int height)
        {
            pixels = null; width = height = 0;
            try { return DecodeImpl(data, out pixels, out width, out height); }
            catch (Exception e) when (e is IndexOutOfRangeException || e is InvalidDataException || e is ArgumentException || e is OverflowException) { return false; }
        }

        static bool DecodeImpl(byte[] data, out Color32[] pixels, out int width, out int height)
        {
            pixels = null; width = height = 0;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = Be32(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int d = p + 8;
                if (len < 0 || d + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = Be32(data, d); height = Be32(data, d + 4);
                        bitDepth = data[d + 8]; colorType = data[d + 9]; interlace = data[d + 12];
                        break;
                    case "PLTE": palette = new byte[len]; Array.Copy(data, d, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(data, d, trns, 0, len); break;
                    case "IDAT": idat.Write(data, d, len); break;
                }
                p = d + len + 4;
                if (type == "IEND") break;
            }
            // Unity's largest texture is 16384 pixels a side.
            if (width <= 0 || height <= 0 || width > 16384 || height > 16384) return false;
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; if (palette == null) return false; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }
            if (bitDepth != 1 && bitDepth != 2 && bitDepth != 4 && bitDepth != 8 && bitDepth != 16) return false;
            if (bitDepth < 8 && colorType != 0 && colorType != 3) return false;

            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] buf = raw.ToArray();

            int bitsPerPixel = channels * bitDepth;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var result = new Color32[width * height];
            int maxSample = (1 << Math.Min(bitDepth, 8)) - 1;
            int pos = 0;

            // Adam7 passes (start x, start y, step x, step y), or the whole image in one pass.
            int[][] passes = interlace == 1
                ? new[] { new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 }, new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 } }
                : new[] { new[] { 0, 0, 1, 1 } };
            foreach (var ps in passes)
            {
                int pw = (width - ps[0] + ps[2] - 1) / ps[2], ph = (height - ps[1] + ps[3] - 1) / ps[3];
                if (pw <= 0 || ph <= 0) continue;
                int rowBytes = (pw * bitsPerPixel + 7) / 8;
                var prev = new byte[rowBytes];
                var row = new byte[rowBytes];
                for (int y = 0; y < ph; y++)
                {
                    int filter = buf[pos++];
                    Array.Copy(buf, pos, row, 0, rowBytes);
                    pos += rowBytes;
                    Unfilter(filter, row, prev, bpp);
                    for (int x = 0; x < pw; x++)
                    {
                        Color32 c = Pixel(row, x, colorType, bitDepth, palette, trns, maxSample);
                        int ix = ps[0] + x * ps[2], iy = ps[1] + y * ps[3];
                        result[(height - 1 - iy) * width + ix] = c;
                    }
                    var t = prev; prev = row; row = t;
                }
            }
            pixels = result;
            return true;
        }

        static void Unfilter(int filter, byte[] row, byte[] prev, int bpp)
        {
            for (int i = 0; i < row.Length; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int v;
                switch (filter)
                {
                    case 0: continue;
                    case 1: v = a; break;
                    case 2: v = b; break;
                    case 3: v = (a + b) >> 1; break;
                    case 4:
                        int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
                        v = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                        break;
                    default: throw new InvalidDataException("Unknown PNG filter " + filter);
                }
                row[i] = (byte)(row[i] + v);
            }
        }

        // Sample k of a row (raw value at the file's bit depth) and its 8-bit form.
        static int Raw(byte[] row, int k, int bitDepth)
        {
            if (bitDepth == 8) return row[k];
            if (bitDepth == 16) return (row[k * 2] << 8) | row[k * 2 + 1];
            int bit = k * bitDepth;
            return (row[bit >> 3] >> (8 - bitDepth - (bit & 7))) & ((1 << bitDepth) - 1);
        }
        static byte To8(int raw, int bitDepth, int maxSample) => bitDepth == 16 ? (byte)(raw >> 8) : (byte)(raw * 255 / maxSample);

        static Color32 Pixel(byte[] row, int x, int colorType, int bitDepth, byte[] palette, byte[] trns, int maxSample)
        {
            switch (colorType)
            {
                case 0:
                {
                    int r = Raw(row, x, bitDepth);
                    byte g = To8(r, bitDepth, maxSample);
                    byte a = trns != null && trns.Length >= 2 && ((trns[0] << 8) | trns[1]) == r ? (byte)0 : (byte)255;
                    return new Color32(g, g, g, a);
                }
                case 2:
                {
                    int r = Raw(row, x * 3, bitDepth), g = Raw(row, x * 3 + 1, bitDepth), b = Raw(row, x * 3 + 2, bitDepth);
                    byte a = trns != null && trns.Length >= 6 && ((trns[0] << 8) | trns[1]) == r && ((trns[2] << 8) | trns[3]) == g && ((trns[4] << 8) | trns[5]) == b ? (byte)0 : (byte)255;
                    return new Color32(To8(r, bitDepth, maxSample), To8(g, bitDepth, maxSample), To8(b, bitDepth, maxSample), a);
                }
                case 3:
                {
                    int i = Raw(row, x, bitDepth);
                    if (i * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
                    byte a = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], a);
                }
                case 4:
                {
                    byte g = To8(Raw(row, x * 2, bitDepth), bitDepth, maxSample);
                    return new Color32(g, g, g, To8(Raw(row, x * 2 + 1, bitDepth), bitDepth, maxSample));
                }
                default:
                    return new Color32(To8(Raw(row, x * 4, bitDepth), bitDepth, maxSample), To8(Raw(row, x * 4 + 1, bitDepth), bitDepth, maxSample),
                                       To8(Raw(row, x * 4 + 2, bitDepth), bitDepth, maxSample), To8(Raw(row, x * 4 + 3, bitDepth), bitDepth, maxSample));
            }
        }
    }

    internal static class Jpeg
    {
        static readonly int[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
        };
        static readonly int[] LumQ =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99,
        };
        static readonly int[] ChromQ =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
        };
        static readonly byte[] DcLumBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] DcChromBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] DcVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] AcLumBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] AcLumVals =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
            0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
            0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
            0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa,
        };
        static readonly byte[] AcChromBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] AcChromVals =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
            0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
            0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
            0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa,
        };

        // Canonical Huffman codes (code, length) by symbol, from the counts per length and the symbols.
        static (int code, int len)[] Codes(byte[] bits, byte[] vals)
        {
            var t = new (int, int)[256];
            int code = 0, k = 0;
            for (int l = 1; l <= 16; l++)
            {
                for (int i = 0; i < bits[l - 1]; i++) t[vals[k++]] = (code++, l);
                code <<= 1;
            }
            return t;
        }

        sealed class BitWriter
        {
            readonly MemoryStream s;
            int acc, n;
            internal BitWriter(MemoryStream s) { this.s = s; }
            internal void Put(int code, int len)
            {
                for (int i = len - 1; i >= 0; i--)
                {
                    acc = (acc << 1) | ((code >> i) & 1);
                    if (++n == 8) { s.WriteByte((byte)acc); if (acc == 0xFF) s.WriteByte(0); acc = 0; n = 0; }
                }
            }
            internal void Flush() { while (n != 0) Put(1, 1); }
        }

        static float[,] cosTable;

        internal static byte[] Encode(Color32[] px, int width, int height, int quality)
        {
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var qL = new int[64]; var qC = new int[64];
            for (int i = 0; i < 64; i++)
            {
                qL[i] = Mathf.Clamp((LumQ[i] * scale + 50) / 100, 1, 255);
                qC[i] = Mathf.Clamp((ChromQ[i] * scale + 50) / 100, 1, 255);
            }
            if (cosTable == null)
            {
                var c = new float[8, 8];
                for (int u = 0; u < 8; u++)
                    for (int x = 0; x < 8; x++)
                        c[u, x] = (u == 0 ? MathF.Sqrt(0.125f) : 0.5f) * MathF.Cos((2 * x + 1) * u * MathF.PI / 16f);
                cosTable = c;
            }
            var s = new MemoryStream();
            void W(params int[] b) { foreach (var x in b) s.WriteByte((byte)x); }
            void W16(int v) => W(v >> 8, v & 0xFF);
            W(0xFF, 0xD8);
            W(0xFF, 0xE0); W16(16); W('J', 'F', 'I', 'F', 0, 1, 1, 0); W16(1); W16(1); W(0, 0);
            W(0xFF, 0xDB); W16(2 + 65 * 2);
            W(0); for (int i = 0; i < 64; i++) W(qL[ZigZag[i]]);
            W(1); for (int i = 0; i < 64; i++) W(qC[ZigZag[i]]);
            W(0xFF, 0xC0); W16(17); W(8); W16(height); W16(width); W(3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1);
            W(0xFF, 0xC4); W16(2 + 4 * 17 + DcVals.Length * 2 + AcLumVals.Length + AcChromVals.Length);
            void Table(int id, byte[] bits, byte[] vals) { W(id); s.Write(bits, 0, 16); s.Write(vals, 0, vals.Length); }
            Table(0x00, DcLumBits, DcVals); Table(0x10, AcLumBits, AcLumVals); Table(0x01, DcChromBits, DcVals); Table(0x11, AcChromBits, AcChromVals);
            W(0xFF, 0xDA); W16(12); W(3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0);

            var dcL = Codes(DcLumBits, DcVals); var acL = Codes(AcLumBits, AcLumVals);
            var dcC = Codes(DcChromBits, DcVals); var acC = Codes(AcChromBits, AcChromVals);
            var bw = new BitWriter(s);
            var Y = new float[64]; var Cb = new float[64]; var Cr = new float[64];
            int pY = 0, pCb = 0, pCr = 0;
            for (int by = 0; by < height; by += 8)
                for (int bx = 0; bx < width; bx += 8)
                {
                    for (int j = 0; j < 8; j++)
                        for (int i = 0; i < 8; i++)
                        {
                            // JPEG rows go top down; the texture's go bottom up. Edge blocks repeat the last pixel.
                            int x = Math.Min(bx + i, width - 1), y = Math.Min(by + j, height - 1);
                            var c = px[(height - 1 - y) * width + x];
                            Y[j * 8 + i] = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b - 128f;
                            Cb[j * 8 + i] = -0.168736f * c.r - 0.331264f * c.g + 0.5f * c.b;
                            Cr[j * 8 + i] = 0.5f * c.r - 0.418688f * c.g - 0.081312f * c.b;
                        }
                    pY = Block(bw, Y, qL, pY, dcL, acL);
                    pCb = Block(bw, Cb, qC, pCb, dcC, acC);
                    pCr = Block(bw, Cr, qC, pCr, dcC, acC);
                }
            bw.Flush();
            W(0xFF, 0xD9);
            return s.ToArray();
        }

        static int Category(int v) { v = Math.Abs(v); int n = 0; while (v != 0) { n++; v >>= 1; } return n; }
        static void PutValue(BitWriter bw, int v, int size) { if (size > 0) bw.Put(v < 0 ? v + (1 << size) - 1 : v, size); }

        // Forward DCT, quantization and Huffman coding of one 8x8 block; returns its DC value.
        static int Block(BitWriter bw, float[] f, int[] q, int prevDc, (int code, int len)[] dc, (int code, int len)[] ac)
        {
            var c = cosTable;
            var tmp = new float[64];
            for (int y = 0; y < 8; y++)
                for (int u = 0; u < 8; u++)
                {
                    float sum = 0f;
                    for (int x = 0; x < 8; x++) sum += c[u, x] * f[y * 8 + x];
                    tmp[y * 8 + u] = sum;
                }
            var coef = new int[64];
            for (int v = 0; v < 8; v++)
                for (int u = 0; u < 8; u++)
                {
                    float sum = 0f;
                    for (int y = 0; y < 8; y++) sum += c[v, y] * tmp[y * 8 + u];
                    coef[v * 8 + u] = (int)MathF.Round(sum / q[v * 8 + u]);
                }
            int diff = coef[0] - prevDc;
            int cat = Category(diff);
            bw.Put(dc[cat].code, dc[cat].len);
            PutValue(bw, diff, cat);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int v = coef[ZigZag[k]];
                if (v == 0) { run++; continue; }
                while (run > 15) { bw.Put(ac[0xF0].code, ac[0xF0].len); run -= 16; }
                int sz = Category(v);
                int sym = (run << 4) | sz;
                bw.Put(ac[sym].code, ac[sym].len);
                PutValue(bw, v, sz);
                run = 0;
            }
            if (run > 0) bw.Put(ac[0].code, ac[0].len);
            return coef[0];
        }
    }
}
