/*
 * Encodes a string as a QR symbol in byte mode at error-correction level L and draws it into a
 * 24-bit bitmap with a two-module white border. The symbol is the smallest of versions 1 to 10
 * whose table capacity fits the string. Render drives everything: it sizes the module grid and
 * lays down the function patterns (finders with separators, alignment, timing, format and, from
 * version 7, version information). Each of those patterns marks its cells in the shared _reserved
 * grid. Render then fills the remaining cells with interleaved data and Reed-Solomon codewords and
 * applies the checkerboard mask. The static constructor builds GF(256) exponent and log tables
 * that GfMul, PolyMul and RsEncode use; the instance grids are rebuilt on each Render call, so the
 * placement methods depend on its call order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace NorveDex.AddIn
{
    /// <summary>
    /// Minimal QR Code generator (Version 1-10, ECC-L).
    /// Generates a bitmap directly without any external library.
    /// Sufficient for short strings like Quanovel IDs (e.g. "SLV-2026-00001-R01-U").
    /// </summary>
    internal class QrCodeGenerator
    {
        // ---------------------------------------------------------------
        // Reed-Solomon over GF(2^8) for error correction
        // ---------------------------------------------------------------
        private const int QuietZone = 2;
        /// <summary>
        /// Exponent table of α over GF(256); entries 255-511 repeat 0-254 so GfMul can add two logs
        /// (each at most 254) and index without a modulo.
        /// </summary>
        private static readonly int[] GExp = new int[512];
        /// <summary>
        /// Inverse of GExp for nonzero values; GLog[0] stays 0 and means nothing, which is why
        /// GfMul tests for zero first.
        /// </summary>
        private static readonly int[] GLog = new int[256];

        static QrCodeGenerator()
        {
            int x = 1;
            for (int i = 0; i < 255; i++)
            {
                GExp[i] = x;
                GLog[x] = i;
                x <<= 1;
                // Doubling past 8 bits reduces by the polynomial, keeping x in 1..255; over 255
                // steps each nonzero value appears once, so GLog is defined for all of 1..255.
                if (x >= 256) x ^= 0x11D; // primitive poly x^8+x^4+x^3+x^2+1
            }
            for (int i = 255; i < 512; i++)
                GExp[i] = GExp[i - 255];
        }

        private readonly string _content;
        private readonly int _pixelSize;
        private int _version;
        private int _size;
        private bool[,] _modules;
        private bool[,] _reserved;

        /// <summary>
        /// pixelSize is the requested side of the whole image in pixels, not of one module; null
        /// content is treated as empty.
        /// </summary>
        public QrCodeGenerator(string content, int pixelSize = 200)
        {
            _content = content ?? string.Empty;
            _pixelSize = pixelSize;
        }

        public Bitmap Render()
        {
            // Capacity is counted in UTF-8 bytes, so a non-ASCII character uses more than one
            // byte.
            byte[] data = Encoding.UTF8.GetBytes(_content);
            _version = SelectVersion(data.Length);
            // Each version adds four modules per side: version 1 is 21x21, version 2 is 25x25.
            _size = 17 + _version * 4;
            _modules = new bool[_size, _size];
            _reserved = new bool[_size, _size];

            // Finders and alignment go first so the timing pass can skip cells they already
            // reserved; from version 7 alignment patterns sit on row and column 6.
            PlaceFinderPatterns();
            PlaceAlignmentPatterns();
            PlaceTimingPatterns();
            // Format information is placed (and reserved) before the data, so data skips its
            // cells and the mask does not flip them.
            PlaceFormatInfo(0);
            PlaceVersionInfo();
            PlaceData(data);
            ApplyCheckerboardMask();

            return RenderBitmap();
        }

        // ---------------------------------------------------------------
        // Data placement
        // ---------------------------------------------------------------
        private void PlaceData(byte[] data)
        {
            var bits = new List<bool>();
            // Mode indicator 0100 selects byte mode.
            bits.AddRange(IntToBits(4, 4));
            // The byte-count field is 8 bits wide for versions 1-9 and 16 bits for version 10.
            int charCountBits = _version < 10 ? 8 : 16;
            bits.AddRange(IntToBits(data.Length, charCountBits));
            foreach (var b in data) bits.AddRange(IntToBits(b, 8));
            // Four-bit zero terminator, then zero bits up to a byte boundary.
            bits.AddRange(IntToBits(0, 4));
            while (bits.Count % 8 != 0) bits.Add(false);
            int totalDataCodewords = GetTotalDataCodewords(_version);
            int codewordCount = bits.Count / 8;
            bool alt = false;
            // Remaining capacity is filled with alternating pad codewords 0xEC and 0x11. Example:
            // a 20-byte input selects version 2, giving 4+8+160+4 = 176 bits = 22 codewords, so 12
            // pads bring it to version 2's 34.
            while (codewordCount < totalDataCodewords)
            {
                bits.AddRange(IntToBits(alt ? 0x11 : 0xEC, 8));
                codewordCount++;
                alt = !alt;
            }
            var codewords = new int[totalDataCodewords];
            // The bits.Count bound stops reading past the bit list if it is shorter than the table
            // count; codewords left unset stay 0.
            for (int i = 0; i < totalDataCodewords && i * 8 < bits.Count; i++)
            {
                int val = 0;
                for (int j = 0; j < 8; j++)
                    val = (val << 1) | (bits[i * 8 + j] ? 1 : 0);
                codewords[i] = val;
            }
            int ecCodewords = GetEcCodewords(_version);
            // Data codewords followed by EC codewords, in the order they are placed.
            var full = Interleave(codewords, ecCodewords);
            int bitIdx = 0;
            bool upward = true;
            // Walks two-column strips from the right edge leftward, alternating up and down,
            // filling each unreserved cell right column first within every row.
            for (int right = _size - 1; right > 0; right -= 2)
            {
                // Column 6 is the vertical timing line; moving to 5 skips it, so the strips left
                // of it pair columns (5,4), (3,2), (1,0).
                if (right == 6) right--;
                for (int row = 0; row < _size; row++)
                {
                    int r = upward ? _size - 1 - row : row;
                    for (int col = 0; col < 2; col++)
                    {
                        int c = right - col;
                        if (_reserved[r, c]) continue;
                        bool bit = false;
                        // Cells past the end of the codeword stream get light remainder bits.
                        if (bitIdx < full.Length * 8)
                        {
                            int byteIdx = bitIdx / 8;
                            int bitInByte = 7 - (bitIdx % 8);
                            bit = ((full[byteIdx] >> bitInByte) & 1) == 1;
                        }
                        _modules[r, c] = bit;
                        bitIdx++;
                    }
                }
                upward = !upward;
            }
        }

        private void ApplyCheckerboardMask()
        {
            for (int row = 0; row < _size; row++)
            {
                for (int col = 0; col < _size; col++)
                {
                    // The checkerboard mask flips only data cells. Its index, 0, must match the
                    // format word placed before the data.
                    if (!_reserved[row, col] && (row + col) % 2 == 0)
                        _modules[row, col] = !_modules[row, col];
                }
            }
        }

        private void PlaceFormatInfo(int mask)
        {
            // The ECC-L level code 01 followed by mask index 000.
            int formatBits = 0b01000;
            int bch = formatBits << 10;
            // Long division by the 11-bit BCH generator leaves a 10-bit remainder in bch.
            for (int i = 4; i >= 0; i--)
                if ((bch & (1 << (i + 10))) != 0)
                    bch ^= (0b10100110111 << i);
            // Five data bits plus the remainder make 15 bits, then XORed with the fixed format
            // mask pattern.
            int fmtInfo = ((formatBits << 10) | bch) ^ 0b101010000010010;
            for (int i = 0; i < 15; i++)
            {
                bool bit = ((fmtInfo >> i) & 1) == 1;
                // First copy around the top-left finder: down column 8 over rows 0-5, 7 and 8,
                // then along row 8 over columns 7 and 5-0, stepping over the timing line at index
                // 6.
                if (i < 6) SetFunction(i, 8, bit);
                else if (i < 8) SetFunction(i + 1, 8, bit);
                else if (i < 9) SetFunction(8, 7, bit);
                else SetFunction(8, 14 - i, bit);
                // Second copy: bits 0-7 on row 8 from column size-1 leftward, bits 8-14 on column
                // 8 over rows size-7 to size-1.
                if (i < 8) SetFunction(8, _size - 1 - i, bit);
                else SetFunction(_size - 15 + i, 8, bit);
            }
            // The single always-dark module beside the bottom-left format bits.
            SetFunction(_size - 8, 8, true);
        }

        /// <summary>
        /// Setting _reserved along with the colour keeps data placement and masking off this cell.
        /// </summary>
        private void SetFunction(int row, int col, bool dark)
        {
            _modules[row, col] = dark;
            _reserved[row, col] = true;
        }

        // ---------------------------------------------------------------
        // Bitmap rendering
        // ---------------------------------------------------------------
        private Bitmap RenderBitmap()
        {
            int totalSize = _size + QuietZone * 2;
            // Module size is the requested side divided by modules plus border, truncated but at
            // least 1, so the image is usually a bit smaller: version 2 gives 29 modules, 200/29 =
            // 6, a 174x174 bitmap.
            int pixelSize = Math.Max(1, _pixelSize / totalSize);
            var bmp = new Bitmap(totalSize * pixelSize, totalSize * pixelSize, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                // Only dark modules are drawn; light modules and the quiet zone stay white from
                // this clear.
                g.Clear(Color.White);
                for (int row = 0; row < _size; row++)
                {
                    for (int col = 0; col < _size; col++)
                    {
                        if (_modules[row, col])
                        {
                            int x = (col + QuietZone) * pixelSize;
                            int y = (row + QuietZone) * pixelSize;
                            g.FillRectangle(Brushes.Black, x, y, pixelSize, pixelSize);
                        }
                    }
                }
            }
            // The Bitmap is new and disposable; the caller owns it.
            return bmp;
        }

        // ---------------------------------------------------------------
        // Galois-field math
        // ---------------------------------------------------------------
        private static int GfMul(int a, int b)
        {
            if (a == 0 || b == 0) return 0;
            // a*b = α^(log a + log b); the sum is at most 508, inside GExp.
            return GExp[GLog[a] + GLog[b]];
        }

        private static int[] RsEncode(int[] data, int ecLen)
        {
            // Generator is the product of (x + α^i) for i = 0..ecLen-1: ecLen+1 coefficients,
            // leading one 1.
            int[] gen = new int[] { 1 };
            for (int i = 0; i < ecLen; i++)
                gen = PolyMul(gen, new int[] { 1, GExp[i] });
            var ec = new int[ecLen];
            // Register holds the data followed by ecLen zeros, i.e. data times x^ecLen; the input
            // array is not written.
            var reg = new int[data.Length + ecLen];
            Array.Copy(data, reg, data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                // With gen[0] equal to 1 each step cancels reg[i], so the tail left after the loop
                // is the remainder, which is the EC block.
                int coef = reg[i];
                if (coef == 0) continue;
                for (int j = 0; j < gen.Length; j++)
                    reg[i + j] ^= GfMul(gen[j], coef);
            }
            Array.Copy(reg, data.Length, ec, 0, ecLen);
            return ec;
        }

        private static int[] PolyMul(int[] a, int[] b)
        {
            // Arrays run from the highest power down; adding coefficients in GF(256) is XOR.
            var r = new int[a.Length + b.Length - 1];
            for (int i = 0; i < a.Length; i++)
                for (int j = 0; j < b.Length; j++)
                    r[i + j] ^= GfMul(a[i], b[j]);
            return r;
        }

        // ---------------------------------------------------------------
        // Version/config tables (versions 1-10, ECC-L, byte mode)
        // ---------------------------------------------------------------
        private int SelectVersion(int dataLen)
        {
            // Byte-mode capacities at level L for versions 1-10, compared against the payload plus
            // two bytes; e.g. 16 bytes still fit version 1 but 17 bytes go to version 2. Inputs
            // over 269 bytes still get version 10.
            int[] maxBytes = { 17, 32, 53, 78, 106, 134, 154, 192, 230, 271 };
            for (int v = 1; v <= 10; v++)
                if (dataLen + 2 <= maxBytes[v - 1]) return v;
            return 10;
        }

        private int[] GetAlignmentCenters(int version)
        {
            // Version 1 has no alignment pattern; from version 7 the list includes 6, so patterns
            // also fall on the timing lines.
            switch (version)
            {
                case 2: return new[] { 18 };
                case 3: return new[] { 22 };
                case 4: return new[] { 26 };
                case 5: return new[] { 30 };
                case 6: return new[] { 34 };
                case 7: return new[] { 6, 22, 38 };
                case 8: return new[] { 6, 24, 42 };
                case 9: return new[] { 6, 26, 46 };
                case 10: return new[] { 6, 28, 50 };
                default: return new int[0];
            }
        }

        private void PlaceFinderPatterns()
        {
            // Top-left, bottom-left (row size-7) and top-right (column size-7).
            PlaceFinder(0, 0);
            PlaceFinder(_size - 7, 0);
            PlaceFinder(0, _size - 7);
        }

        private void PlaceFinder(int r, int c)
        {
            // The ring from -1 to 7 is the light separator around the finder; it is reserved too.
            for (int i = -1; i <= 7; i++)
            {
                for (int j = -1; j <= 7; j++)
                {
                    // On the sides touching the grid edge the separator ring falls outside and is
                    // skipped.
                    if (r + i < 0 || r + i >= _size || c + j < 0 || c + j >= _size) continue;
                    bool outer = i == 0 || i == 6 || j == 0 || j == 6;
                    bool inner = i >= 2 && i <= 4 && j >= 2 && j <= 4;
                    // Dark on the 7x7 outer ring and the 3x3 core; the ring between them and the
                    // separator stay light.
                    _modules[r + i, c + j] = i >= 0 && i <= 6 && j >= 0 && j <= 6 && (outer || inner);
                    _reserved[r + i, c + j] = true;
                }
            }
        }

        private void PlaceAlignmentPatterns()
        {
            if (_version < 2) return;
            int[] centers = GetAlignmentCenters(_version);
            // Every pair of centers is tried; for versions 7-10 the pairs (6,6), (6,last) and
            // (last,6) land in finder corners and are dropped.
            foreach (int r in centers)
                foreach (int c in centers)
                    if (!IsInFinder(r, c))
                        PlaceAlignment(r, c);
        }

        private void PlaceAlignment(int centerR, int centerC)
        {
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                {
                    int r = centerR + i, c = centerC + j;
                    if (r >= 0 && r < _size && c >= 0 && c < _size)
                    {
                        // 5x5 pattern: dark border, light ring, dark center.
                        bool outer = Math.Abs(i) == 2 || Math.Abs(j) == 2;
                        bool center = i == 0 && j == 0;
                        _modules[r, c] = outer || center;
                        _reserved[r, c] = true;
                    }
                }
        }

        private bool IsInFinder(int r, int c)
        {
            // Each test covers an 8x8 corner holding a finder and its separator.
            if (r < 8 && c < 8) return true;
            if (r < 8 && c >= _size - 8) return true;
            if (r >= _size - 8 && c < 8) return true;
            return false;
        }

        private void PlaceTimingPatterns()
        {
            // Runs between the separators with dark modules on even indices; since size is odd,
            // both ends (8 and size-9) are dark.
            for (int i = 8; i < _size - 8; i++)
            {
                if (!_reserved[6, i]) { _modules[6, i] = (i % 2 == 0); _reserved[6, i] = true; }
                if (!_reserved[i, 6]) { _modules[i, 6] = (i % 2 == 0); _reserved[i, 6] = true; }
            }
        }

        /// <summary>
        /// Splits the data into the version's ECC-L blocks (1 up to version 5, 2 for 6-9, 4 for 10;
        /// later blocks one codeword longer when it does not divide), adds each block's EC
        /// codewords, and interleaves data then EC column by column.
        /// </summary>
        private int[] Interleave(int[] data, int ecTotal)
        {
            int blocks = _version <= 5 ? 1 : _version <= 9 ? 2 : 4;
            int ecLen = ecTotal / blocks;
            int shortLen = data.Length / blocks;
            // Blocks from longFrom onward take one extra codeword. Version 10: 274 codewords over
            // 4 blocks gives shortLen 68 and longFrom 2, so blocks 0-1 hold 68, blocks 2-3 hold
            // 69, each with 18 EC codewords.
            int longFrom = blocks - data.Length % blocks;
            var dataBlocks = new List<int[]>();
            var ecBlocks = new List<int[]>();
            for (int b = 0, pos = 0; b < blocks; b++)
            {
                var block = new int[shortLen + (b >= longFrom ? 1 : 0)];
                Array.Copy(data, pos, block, 0, block.Length);
                pos += block.Length;
                dataBlocks.Add(block);
                ecBlocks.Add(RsEncode(block, ecLen));
            }
            var result = new List<int>();
            // i runs up to shortLen inclusive so the last codeword of the long blocks comes after
            // every block's earlier columns.
            for (int i = 0; i <= shortLen; i++)
                foreach (var block in dataBlocks)
                    if (i < block.Length) result.Add(block[i]);
            for (int i = 0; i < ecLen; i++)
                foreach (var block in ecBlocks)
                    result.Add(block[i]);
            return result.ToArray();
        }

        /// <summary>Version information (versions 7 and up): 18 bits, next to both upper/lower-left finders.</summary>
        private void PlaceVersionInfo()
        {
            if (_version < 7) return;
            int rem = _version;
            for (int i = 0; i < 12; i++)
                rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
            // 18-bit word: version in the top 6 bits, remainder in the low 12.
            int bits = (_version << 12) | rem;
            for (int i = 0; i < 18; i++)
            {
                bool bit = ((bits >> i) & 1) == 1;
                // Bit i goes to row i/3 and column size-11+i%3 (a 6x3 block at the top right) and
                // to the transposed cell at the bottom left.
                int a = _size - 11 + i % 3, b = i / 3;
                SetFunction(b, a, bit);
                SetFunction(a, b, bit);
            }
        }

        /// <summary>
        /// Data plus EC counts give the version's total codewords, e.g. 19 + 7 = 26 for version 1.
        /// </summary>
        private int GetTotalDataCodewords(int version)
        {
            int[] total = { 19, 34, 55, 80, 108, 136, 156, 194, 232, 274 };
            return total[version - 1];
        }

        private int GetEcCodewords(int version)
        {
            // Totals across all blocks; Interleave divides them by the block count.
            int[] ec = { 7, 10, 15, 20, 26, 36, 40, 48, 60, 72 };
            return ec[version - 1];
        }

        private static List<bool> IntToBits(int value, int bitCount)
        {
            // Most significant bit first, taking only the low bitCount bits of value.
            var bits = new List<bool>(bitCount);
            for (int i = bitCount - 1; i >= 0; i--)
                bits.Add((value & (1 << i)) != 0);
            return bits;
        }
    }
}
