/*
 * Compresses bytes written to a stream into deflate blocks. BufferedDeflateStream gathers small
 * writes into 8192-byte chunks and hands them to DeflateBlockWriter. That writer runs
 * LzMatchFinder to turn each chunk into literal and match symbols, counts them, compares estimated
 * bit costs of stored, fixed and dynamic encodings, and writes the chosen block through BitWriter.
 * LzMatchFinder keeps recent input in a SlidingWindow and indexes three-byte positions in a
 * HashChain, so matches can reach back into earlier chunks. Flush ends with an empty sync block,
 * and Close or Dispose writes a final block before closing the base stream unless told to leave it
 * open.
 */
using System;
using System.IO;
using System.Collections.Generic;

internal sealed class DeflateEncoder
{
    /// <summary>
    /// Write-only stream adapter: all data goes through DeflateBlockWriter.WriteCompressedBlock,
    /// and only disposal marks a block final.
    /// </summary>
    public sealed class BufferedDeflateStream : Stream, IDisposable
    {
        private Stream _baseStream;
        private bool _leaveOpen;
        private bool _streamOpen;
        private DeflateBlockWriter _deflater;
        /// <summary>
        /// Holds up to 8192 bytes of small writes; _forwardCount is how many of them are pending.
        /// </summary>
        private byte[] _deflateBuffer;
        private int _forwardCount;

        public Stream BaseStream
        {
            get { return _baseStream; }
        }

        public BufferedDeflateStream(Stream stream)
            : this(stream, false) { }

        /// <summary>
        /// The block writer writes straight to the base stream, so compressed bytes reach it as
        /// blocks are completed; leaveOpen only decides whether disposal closes it.
        /// </summary>
        public BufferedDeflateStream(Stream stream, bool leaveOpen)
        {
            _baseStream = stream;
            _leaveOpen = leaveOpen;
            _streamOpen = true;
            _deflateBuffer = new byte[8192];
            _deflater = new DeflateBlockWriter(stream);
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            // Length, Position, Seek, SetLength and Read are inert: they return zero or do nothing
            // rather than throw, in line with CanSeek and CanRead being false.
            get { return 0; }
        }

        public override long Position
        {
            get { return 0; }
            set { }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return 0;
        }

        public override void SetLength(long value) { }

        /// <summary>
        /// Throws InvalidOperationException for Write or Flush once Dispose has run.
        /// </summary>
        void EnsureOpen()
        {
            if (!_streamOpen)
            {
                throw new InvalidOperationException();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureOpen();
            // Pending bytes are compressed first when the new data would overflow the buffer, so
            // block order follows write order; e.g. 6000 pending plus 3000 incoming exceeds 8192,
            // so the 6000 go out as their own block.
            if (_forwardCount + count > 8192)
            {
                Queue();
            }
            // Large writes bypass the buffer and are compressed in pieces of at most 32768 bytes;
            // 70000 bytes become blocks of 32768, 32768 and 4464, none of them final.
            if (count >= 8192)
            {
                int forward = 0;
                while (count - forward > 32768)
                {
                    _deflater.WriteCompressedBlock(buffer, offset + forward, 32768, false);
                    forward += 32768;
                }
                _deflater.WriteCompressedBlock(buffer, offset + forward, count - forward, false);
                return;
            }
            // Here count is below 8192 and the buffer was emptied if it had to be, so the copy
            // fits.
            Array.Copy(buffer, offset, _deflateBuffer, _forwardCount, count);
            _forwardCount += count;
            // A full buffer is compressed at once so the next write starts empty.
            if (_forwardCount == 8192)
            {
                Queue();
            }
        }

        /// <summary>
        /// Compresses any pending bytes as a non-final block and empties the buffer.
        /// </summary>
        void Queue()
        {
            if (_forwardCount > 0)
            {
                _deflater.WriteCompressedBlock(_deflateBuffer, 0, _forwardCount, false);
                _forwardCount = 0;
            }
        }

        /// <summary>
        /// Emits pending data, then an empty stored-type sync block that byte-aligns the output, so
        /// everything written so far is decodable before the base stream is flushed; the stream
        /// stays open for more writes.
        /// </summary>
        public override void Flush()
        {
            EnsureOpen();
            if (_forwardCount > 0)
            {
                Queue();
            }
            _deflater.WriteEmptyBlock(true, false);
            BaseStream.Flush();
        }

        /// <summary>
        /// Ends the deflate data: pending bytes become the final block, or an empty final
        /// fixed-type block is written when nothing is pending.
        /// </summary>
        void close()
        {
            if (_forwardCount > 0)
            {
                _deflater.WriteCompressedBlock(_deflateBuffer, 0, _forwardCount, true);
            }
            else
            {
                _deflater.WriteEmptyBlock(false, true);
            }
        }

        // Close() and the public Dispose() end here too, so that they finish the stream
        public override void Close()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// The _streamOpen check makes repeat calls only reach base.Close; the first call finishes
        /// the deflate data, drops the buffers and closes the base stream unless leaveOpen was set.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (_streamOpen)
            {
                close();
                _deflateBuffer = null;
                _deflater = null;
                if (!_leaveOpen)
                {
                    _baseStream.Close();
                    _baseStream = null;
                }
                _streamOpen = false;
            }
            base.Close();
        }

    }


    /// <summary>
    /// Writes one deflate block per call onto a bit stream. Blocks share one LzMatchFinder, so
    /// later blocks can refer back to bytes given to earlier ones until ResetMatchFinder is called.
    /// </summary>
    public sealed class DeflateBlockWriter
    {
        private Stream _outputStream;
        private BitWriter _bitWriter;
        private LzMatchFinder _matchFinder;

        public Stream OutputStream
        {
            get { return _outputStream; }
        }

        /// <summary>
        /// The five static code properties treat -1 as unset and then return built-in values; a
        /// setter changes the value for every DeflateBlockWriter in the process.
        /// </summary>
        public static int BlockTypeBits
        {
            get
            {
                if (blockTypeBits == -1)
                {
                    return 4;
                }
                return blockTypeBits;
            }
            set { blockTypeBits = value; }
        }

        public static int StoredLengthMask
        {
            get
            {
                if (storedLengthMask == -1)
                {
                    return 33524;
                }
                return storedLengthMask;
            }
            set { storedLengthMask = value; }
        }

        public static int StoredBlockCode
        {
            get
            {
                if (storedBlockCode == -1)
                {
                    return 6;
                }
                return storedBlockCode;
            }
            set { storedBlockCode = value; }
        }

        public static int FixedBlockCode
        {
            get
            {
                if (fixedBlockCode == -1)
                {
                    return 14;
                }
                return fixedBlockCode;
            }
            set { fixedBlockCode = value; }
        }

        public static int DynamicBlockCode
        {
            get
            {
                if (dynamicBlockCode == -1)
                {
                    return 13;
                }
                return dynamicBlockCode;
            }
            set { dynamicBlockCode = value; }
        }

        public DeflateBlockWriter(Stream stream)
        {
            _outputStream = stream;
            _bitWriter = new BitWriter(stream);
            _matchFinder = new LzMatchFinder();
        }

        /// <summary>
        /// Walks the layout SymbolBlock builds: a value up to 256 is a literal or end-of-block and
        /// takes one slot, a larger value starts a match of four slots (length code, length extra
        /// value, distance code, distance extra value) with its two extra-bit counts in
        /// distanceSymbols. Frequencies go into arrays sized for the 286 literal/length and 30
        /// distance codes, and extraBits totals the extra bits of all matches.
        /// </summary>
        internal void CountSymbols(SymbolBlock block, out int[] literalCounts, out int[] distanceCounts, out int extraBits)
        {
            literalCounts = new int[286];
            distanceCounts = new int[30];
            extraBits = 0;
            int symbolIndex = 0;
            int extraIndex = 0;
            while (symbolIndex < block.literalLengthSymbols.b_)
            {
                ushort value = (ushort)block.literalLengthSymbols[symbolIndex];
                if (value <= 256)
                {
                    literalCounts[value]++;
                    symbolIndex++;
                    continue;
                }
                literalCounts[value]++;
                distanceCounts[(ushort)block.literalLengthSymbols[symbolIndex + 2]]++;
                symbolIndex += 4;
                extraBits += block.distanceSymbols[extraIndex] + block.distanceSymbols[extraIndex + 1];
                extraIndex += 2;
            }
        }

        /// <summary>
        /// With syncFlush it writes a zero-length stored block that leaves the output byte-aligned;
        /// otherwise a fixed-type block holding only symbol 256 from DeflateTables.bn. A final
        /// block is padded to a whole byte so its last bits reach the stream.
        /// </summary>
        public void WriteEmptyBlock(bool syncFlush, bool isFinal)
        {
            _bitWriter.WriteBit(isFinal);
            if (syncFlush)
            {
                _bitWriter.WriteBits(StoredBlockCode, BlockTypeBits);
                _bitWriter.FlushPartialByte();
                _bitWriter.WriteBits(0 ^ StoredLengthMask, 16);
            }
            else
            {
                _bitWriter.WriteBits(FixedBlockCode, BlockTypeBits);
                HuffmanCode endOfBlock = DeflateTables.bn[256];
                _bitWriter.WriteBitsReversed(endOfBlock.Code, endOfBlock.Length);
            }
            if (isFinal)
            {
                _bitWriter.FlushPartialByte();
            }
        }

        /// <summary>
        /// After the header bits the writer is padded to a byte boundary and the 16-bit length
        /// field keeps it aligned, which WriteRaw needs because it bypasses BitWriter.
        /// </summary>
        public void WriteStoredBlock(byte[] data, int offset, int count, bool isFinal)
        {
            _bitWriter.WriteBit(isFinal);
            _bitWriter.WriteBits(StoredBlockCode, BlockTypeBits);
            _bitWriter.FlushPartialByte();
            int lengthCheck = count ^ StoredLengthMask;
            _bitWriter.WriteBits((ushort)lengthCheck, 16);
            this.WriteRaw(data, offset, count);
        }

        public void WriteCompressedBlock(byte[] data, int offset, int count, bool isFinal)
        {
            // The match finder also appends these bytes to its window, whichever block type is
            // chosen below.
            SymbolBlock block = _matchFinder.FindMatches(data, offset, count);
            block.AddEndOfBlock();
            int[] literalCounts;
            int[] distanceCounts;
            int extraBits;
            this.CountSymbols(block, out literalCounts, out distanceCounts, out extraBits);
            int[] literalLengths = DeflateTables.guty(literalCounts);
            int[] distanceLengths = DeflateTables.guty(distanceCounts);
            // Stored cost is four header bytes plus the data, in bits, plus padding that depends
            // on the free bits in the current byte; e.g. with 4 bits held AlignmentBits is 4 and 1
            // bit is added, with none held 5 are added.
            int storedCost = (4 + count) * 8;
            if (_bitWriter.AlignmentBits < 3)
            {
                storedCost += 5 + _bitWriter.AlignmentBits;
            }
            else
            {
                storedCost += _bitWriter.AlignmentBits - 3;
            }
            // Match extra bits cost the same under fixed and dynamic coding, so both totals
            // include them.
            int dynamicCost = DeflateTables.gutn(literalLengths, literalCounts) + DeflateTables.gutn(distanceLengths, distanceCounts) + extraBits;
            int fixedCost = DeflateTables.guto(literalCounts, distanceCounts) + extraBits;
            // Dynamic coding survives only if its body alone beats both fixed and stored; then the
            // header estimate is added and the test repeated, so skipDynamic is true whenever
            // dynamic loses either comparison.
            bool skipDynamic = fixedCost <= dynamicCost || !(storedCost > dynamicCost);
            if (!skipDynamic)
            {
                int dynamicTotal = dynamicCost + EstimateDynamicHeaderBits(literalLengths, distanceLengths);
                skipDynamic = fixedCost <= dynamicTotal || !(storedCost > dynamicTotal);
            }
            // Stored is chosen only when dynamic was ruled out and stored is strictly cheaper than
            // fixed; a tie goes to fixed.
            bool storedCheaper = storedCost < fixedCost;
            _bitWriter.WriteBit(isFinal);
            if (storedCheaper && skipDynamic != false)
            {
                _bitWriter.WriteBits(StoredBlockCode, BlockTypeBits);
                // Alignment before the length field lets the raw bytes start on a byte boundary;
                // the second FlushPartialByte finds nothing held after the 16 bits.
                _bitWriter.FlushPartialByte();
                int lengthCheck = count ^ StoredLengthMask;
                _bitWriter.WriteBits(lengthCheck, 16);
                _bitWriter.FlushPartialByte();
                this.WriteRaw(data, offset, count);
            }
            else
            {
                HuffmanCode[] literalCodes, distanceCodes;
                if (skipDynamic)
                {
                    _bitWriter.WriteBits(FixedBlockCode, BlockTypeBits);
                    literalCodes = DeflateTables.bn;
                    distanceCodes = DeflateTables.bo;
                }
                else
                {
                    _bitWriter.WriteBits(DynamicBlockCode, BlockTypeBits);
                    this.WriteDynamicHeader(literalLengths, distanceLengths);
                    // Dynamic codes come from the same lengths written in the header, so the
                    // decoder rebuilds the same tables.
                    literalCodes = DeflateTables.gutp(literalLengths);
                    distanceCodes = DeflateTables.gutp(distanceLengths);
                }
                this.WriteSymbols(block, literalCodes, distanceCodes);
            }
            if (isFinal)
            {
                _bitWriter.FlushPartialByte();
            }
        }

        /// <summary>
        /// Starts a new window and hash chain, so later blocks cannot refer to bytes given before
        /// the reset.
        /// </summary>
        public void ResetMatchFinder()
        {
            _matchFinder = new LzMatchFinder();
        }

        /// <summary>
        /// Emits symbols in the layout CountSymbols reads: Huffman codes go out bit-reversed, extra
        /// values are written plainly and only when their bit count is above zero. The end-of-block
        /// symbol 256 takes the single-slot literal path.
        /// </summary>
        private void WriteSymbols(SymbolBlock block, HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes)
        {
            int symbolIndex = 0;
            int extraIndex = 0;
            while (symbolIndex < block.literalLengthSymbols.b_)
            {
                int symbol = (ushort)block.literalLengthSymbols[symbolIndex];
                if (symbol <= 256)
                {
                    HuffmanCode literal = literalCodes[symbol];
                    _bitWriter.WriteBitsReversed(literal.Code, literal.Length);
                    symbolIndex++;
                    continue;
                }
                HuffmanCode code = literalCodes[symbol];
                _bitWriter.WriteBitsReversed(code.Code, code.Length);
                if (block.distanceSymbols[extraIndex] > 0)
                {
                    _bitWriter.WriteBits((ushort)block.literalLengthSymbols[symbolIndex + 1], block.distanceSymbols[extraIndex]);
                }
                symbolIndex += 2;
                extraIndex++;
                code = distanceCodes[(ushort)block.literalLengthSymbols[symbolIndex]];
                _bitWriter.WriteBitsReversed(code.Code, code.Length);
                if (block.distanceSymbols[extraIndex] > 0)
                {
                    _bitWriter.WriteBits((ushort)block.literalLengthSymbols[symbolIndex + 1], block.distanceSymbols[extraIndex]);
                }
                symbolIndex += 2;
                extraIndex++;
            }
        }

        /// <summary>
        /// Bypasses BitWriter, so callers must leave the writer byte-aligned first.
        /// </summary>
        void WriteRaw(byte[] data, int offset, int count)
        {
            OutputStream.Write(data, offset, count);
        }

        /// <summary>
        /// Trailing zero lengths are trimmed while keeping at least 257 literal/length codes and 1
        /// distance code, both lists are run-coded as one sequence, and the code-length alphabet
        /// gets its own lengths from gutx with limit 7.
        /// </summary>
        private void WriteDynamicHeader(int[] literalLengths, int[] distanceLengths)
        {
            int[] codeLengthCounts = new int[19];
            int literalCount = 286;
            while (literalCount > 257 && literalLengths[literalCount - 1] == 0)
            {
                literalCount--;
            }
            int distanceCount = 30;
            while (distanceCount > 1 && distanceLengths[distanceCount - 1] == 0)
            {
                distanceCount--;
            }
            int[] allLengths = new int[literalCount + distanceCount];
            Array.Copy(literalLengths, 0, allLengths, 0, literalCount);
            Array.Copy(distanceLengths, 0, allLengths, literalCount, distanceCount);
            // In the sequence from guua a value of 16 or more is followed by its repeat argument,
            // so the loops below skip that next entry when counting and write it as extra bits.
            int[] runs = DeflateTables.guua(allLengths, 0, allLengths.Length);
            for (int i = 0; i < runs.Length; i++)
            {
                codeLengthCounts[runs[i]]++;
                if (runs[i] >= 16)
                {
                    i++;
                }
            }
            int[] codeLengthLengths = DeflateTables.gutx(codeLengthCounts, 7);
            int[] order = DeflateTables.bq;
            int codeLengthCodes = 19;
            // Trailing zero lengths in DeflateTables.bq order are dropped, but at least four are
            // always sent.
            while (codeLengthCodes > 4 && codeLengthLengths[order[codeLengthCodes - 1]] == 0)
            {
                codeLengthCodes--;
            }
            // Example: 270 literal/length codes, 12 distance codes and 15 code-length codes give
            // HLIT 13, HDIST 11 and HCLEN 11.
            int hlit = literalCount - 257;
            int hdist = distanceCount - 1;
            int hclen = codeLengthCodes - 4;
            HuffmanCode[] codeLengthCodesTable = DeflateTables.gutp(codeLengthLengths);
            _bitWriter.WriteBits(hlit, 5);
            _bitWriter.WriteBits(hdist, 5);
            _bitWriter.WriteBits(hclen, 4);
            for (int i = 0; i < codeLengthCodes; i++)
            {
                _bitWriter.WriteBits(codeLengthLengths[order[i]], 3);
            }
            for (int i = 0; i < runs.Length; i++)
            {
                int run = runs[i];
                HuffmanCode code = codeLengthCodesTable[run];
                _bitWriter.WriteBitsReversed(code.Code, code.Length);
                if (run >= 16)
                {
                    i++;
                    _bitWriter.WriteBits(runs[i], DeflateTables.gutz(run));
                }
            }
        }

        /// <summary>
        /// Approximates the dynamic header size without writing it; it run-codes the literal and
        /// distance lengths separately and derives code-length lengths with guty, so it is an
        /// estimate rather than an exact count of what WriteDynamicHeader emits.
        /// </summary>
        private int EstimateDynamicHeaderBits(int[] literalLengths, int[] distanceLengths)
        {
            int[] codeLengthCounts = new int[19];
            int extraBits = 0;
            int literalCount = 286;
            while (literalCount > 257 && literalLengths[literalCount - 1] == 0)
            {
                literalCount--;
            }
            int[] literalRuns = DeflateTables.guua(literalLengths, 0, literalCount);
            for (int i = 0; i < literalRuns.Length; i++)
            {
                codeLengthCounts[literalRuns[i]]++;
                if (literalRuns[i] >= 16)
                {
                    extraBits += DeflateTables.gutz(literalRuns[i]);
                    i++;
                }
            }
            int distanceCount = 30;
            while (distanceCount > 1 && distanceLengths[distanceCount - 1] == 0)
            {
                distanceCount--;
            }
            int[] distanceRuns = DeflateTables.guua(distanceLengths, 0, distanceCount);
            for (int i = 0; i < distanceRuns.Length; i++)
            {
                codeLengthCounts[distanceRuns[i]]++;
                if (distanceRuns[i] >= 16)
                {
                    extraBits += DeflateTables.gutz(distanceRuns[i]);
                    i++;
                }
            }
            int[] codeLengthLengths = DeflateTables.guty(codeLengthCounts);
            int codeLengthCost = DeflateTables.gutn(codeLengthCounts, codeLengthLengths);
            int[] order = DeflateTables.bq;
            int codeLengthCodes = 19;
            while (codeLengthCodes > 4 && codeLengthLengths[order[codeLengthCodes - 1]] == 0)
            {
                codeLengthCodes--;
            }
            int hclen = codeLengthCodes - 4;
            // 14 bits cover the HLIT, HDIST and HCLEN fields (5+5+4), each sent code-length length
            // takes 3 bits, then come the coded runs and their extra bits.
            return 14 + (hclen + 4) * 3 + codeLengthCost + extraBits;
        }

        /// <summary>
        /// -1 means unset; the properties above then return their defaults.
        /// </summary>
        private static int blockTypeBits = -1;
        private static int storedLengthMask = -1;
        private static int storedBlockCode = -1;
        private static int fixedBlockCode = -1;
        private static int dynamicBlockCode = -1;
    }

    /// <summary>
    /// Match-search tuning: MaxChain caps candidates per search, GoodLength triggers shrinking that
    /// cap, NiceLength ends a search early and, at zero or below, turns matching off, and MaxLazy
    /// bounds the one-step lazy check.
    /// </summary>
    private sealed class CompressionConfig
    {
        public static readonly CompressionConfig Default;
        public int GoodLength;
        public int MaxLazy;
        public int NiceLength;
        public int MaxChain;

        static CompressionConfig()
        {
            CompressionConfig config = new CompressionConfig();
            config.GoodLength = 8;
            config.MaxLazy = 32;
            config.NiceLength = 128;
            config.MaxChain = 256;
            Default = config;
        }
    }

    /// <summary>
    /// Turns each chunk into symbols while keeping up to 65536 bytes of history in accumBuff and
    /// indexing positions in huffDict; hashedUpTo is the window index up to which positions were
    /// inserted or skipped.
    /// </summary>
    private sealed class LzMatchFinder
    {
        private SlidingWindow accumBuff;
        private HashChain huffDict;
        private CompressionConfig compLvl;
        private int hashedUpTo;

        internal CompressionConfig Config
        {
            get { return compLvl; }
        }

        internal LzMatchFinder()
            : this(CompressionConfig.Default) { }

        internal LzMatchFinder(CompressionConfig config)
        {
            compLvl = config;
            accumBuff = new SlidingWindow(65536);
            huffDict = new HashChain(32768);
            hashedUpTo = 0;
        }

        public SymbolBlock FindMatches(byte[] data, int offset, int count)
        {
            int shift;
            // When the new chunk would not fit, the window is cut back to its last 32768 bytes;
            // e.g. 60000 held plus 8192 arriving exceeds 65536, so shift is 27232 and 32768 bytes
            // remain before the append.
            if (accumBuff.Count + count > accumBuff.Capacity)
            {
                shift = accumBuff.Count - 32768;
                accumBuff.Slide(shift);
                // hashedUpTo stays a window index; positions lost in the shift that were never
                // hashed are skipped in the chain counter so it stays in step with the data.
                if (hashedUpTo >= shift)
                {
                    hashedUpTo -= shift;
                }
                else
                {
                    huffDict.Skip(shift - hashedUpTo);
                    hashedUpTo = 0;
                }
            }
            int start = accumBuff.Count;
            accumBuff.Append(data, offset, count);
            // The last bytes of the previous chunk could not be hashed because Hash reads three
            // bytes; they are inserted now that the following bytes exist.
            if (hashedUpTo < start)
            {
                huffDict.InsertRange(accumBuff.Buffer, hashedUpTo, start - hashedUpTo);
            }
            SymbolBlock block;
            if (Config.NiceLength > 0)
            {
                block = FindLazyMatches(huffDict, accumBuff.Buffer, start, count, out hashedUpTo);
            }
            else
            {
                block = EncodeLiterals(accumBuff.Buffer, start, count);
            }
            return block;
        }

        private SymbolBlock EncodeLiterals(byte[] data, int start, int count)
        {
            SymbolBlock block = new SymbolBlock();
            for (int i = 0; i < count; i++)
            {
                block.AddLiteral(data[i]);
            }
            return block;
        }

        /// <summary>
        /// Greedy matching with a one-step lazy check: a match shorter than MaxLazy is compared
        /// with one starting a byte later that must be at least one byte longer; if that wins, the
        /// current byte becomes a literal and the later match waits in pending for the next
        /// iteration. Once fewer than three bytes remain, the rest (at most two) are emitted as
        /// literals without hashing, and hashedEnd marks where hashing stopped.
        /// </summary>
        private SymbolBlock FindLazyMatches(HashChain chain, byte[] data, int start, int count, out int hashedEnd)
        {
            SymbolBlock block = new SymbolBlock();
            object pending = null;
            int pos = 0;
            while (pos < count - 2)
            {
                HashChain.HashChainCursor cursor = chain.FindCandidate(data, start + pos);
                if (cursor != null)
                {
                    object current;
                    if (pending != null)
                    {
                        current = pending;
                        pending = null;
                    }
                    else
                    {
                        current = FindLongestMatch(data, start, count, pos, cursor, 3);
                    }
                    MatchResult match = (MatchResult)current;
                    // Fewer than three matching bytes, including a failed search with length 0,
                    // fall back to a literal.
                    bool useMatch = match.Length2 >= 3;
                    if (useMatch && pos < count - 3 && match.Length2 < compLvl.MaxLazy)
                    {
                        HashChain.HashChainCursor nextCursor = chain.FindCandidate(data, start + pos + 1);
                        if (nextCursor != null)
                        {
                            MatchResult next = FindLongestMatch(data, start, count, pos + 1, nextCursor, match.Length2 + 1);
                            if (next.Length2 > match.Length2)
                            {
                                pending = next;
                                useMatch = false;
                            }
                        }
                    }
                    if (useMatch)
                    {
                        // match.Distance holds the candidate's chunk-relative position, so pos
                        // minus it is the backward distance; e.g. pos 100 with a candidate at 60
                        // gives distance 40.
                        block.AddMatch(pos - match.Distance, match.Length2);
                        chain.Insert(data, start + pos);
                        pos += match.Length2;
                        // Only the match's first position is inserted; Skip moves the chain
                        // counter past the other covered positions so later distances stay in step
                        // with window positions.
                        chain.Skip(match.Length2 - 1);
                    }
                    else
                    {
                        block.AddLiteral(data[start + pos]);
                        chain.Insert(data, start + pos);
                        pos++;
                    }
                }
                else
                {
                    block.AddLiteral(data[start + pos]);
                    chain.Insert(data, start + pos);
                    pos++;
                }
            }
            hashedEnd = start + pos;
            while (pos < count)
            {
                block.AddLiteral(data[start + pos]);
                pos++;
            }
            return block;
        }

        /// <summary>
        /// Follows the chain from nearest to farthest candidate, up to MaxChain steps. Each
        /// candidate is first tested at checkIndex, the byte a longer match would need, before a
        /// full compare of up to 258 bytes within the chunk. Ties replace the best, so among equal
        /// lengths the farther candidate wins. Once bestLength reaches GoodLength, each later
        /// candidate passing the quick test quarters the limit, e.g. 256 to 64 to 16. With no hit
        /// the result has length 0 and distance -1.
        /// </summary>
        private MatchResult FindLongestMatch(byte[] data, int start, int count, int pos, HashChain.HashChainCursor cursor, int minLength)
        {
            int chainLimit = compLvl.MaxChain;
            int bestLength = 0;
            int bestPos = -1;
            int steps = 0;
            int checkIndex = minLength - 1;
            int current = start + pos;
            while (cursor.MoveNext())
            {
                int length = 0;
                int candidate = pos - cursor.Distance;
                // The probe byte must lie inside the current chunk, or the search ends.
                if (pos + checkIndex >= count)
                {
                    break;
                }
                int candidateIndex = start + candidate;
                if (data[candidateIndex + checkIndex] == data[current + checkIndex])
                {
                    while (length < 258 && (pos + length < count && data[candidateIndex + length] == data[current + length]))
                    {
                        length++;
                    }
                    if (length >= bestLength)
                    {
                        bestLength = length;
                        checkIndex = length;
                        bestPos = candidate;
                        if (bestLength >= compLvl.NiceLength)
                        {
                            break;
                        }
                    }
                    if (bestLength >= compLvl.GoodLength)
                    {
                        chainLimit >>= 2;
                    }
                }
                if ((steps = steps + 1) >= chainLimit)
                {
                    break;
                }
            }
            return new MatchResult() { Length2 = bestLength, Distance = bestPos };
        }

        /// <summary>
        /// Distance is a chunk-relative position, not a backward distance; FindLazyMatches converts
        /// it.
        /// </summary>
        private struct MatchResult
        {
            public int Distance;
            public int Length2;
        }
    }

    /// <summary>
    /// Indexes positions by a one-byte hash of three bytes. hashHead holds the newest absolute
    /// position for each of the 256 hashes, with 65535 as empty; listing is a ring of hashSize
    /// slots indexed by position that holds the step back to the previous position with the same
    /// hash, 0 ending the chain. nextToStore counts positions, skipped ones included.
    /// </summary>
    private sealed class HashChain
    {
        private int hashSize;
        private ushort[] listing;
        private int[] hashHead;
        private int nextToStore;

        internal HashChain(int size)
        {
            hashSize = size;
            listing = new ushort[hashSize];
            hashHead = new int[256];
            for (int i = 0; i < 256; i++)
            {
                hashHead[i] = 65535;
            }
        }

        /// <summary>
        /// Returns a cursor at the newest position with the same hash, or null when there is none
        /// or it lies more than hashSize positions back.
        /// </summary>
        internal HashChainCursor FindCandidate(byte[] data, int index)
        {
            int hash = Hash(data, index);
            if (hashHead[hash] == 65535 || nextToStore - hashHead[hash] > hashSize)
            {
                return null;
            }
            return new HashChainCursor(this, nextToStore - hashHead[hash]);
        }

        /// <summary>
        /// Links the position into its hash's chain, storing step 0 when the previous head is
        /// absent or a full window away, then makes it the head. When the counter reaches 2^24, all
        /// positions are rebased down by a multiple of hashSize so ring slots still line up; heads
        /// below the rebase point become 0.
        /// </summary>
        internal void Insert(byte[] data, int index)
        {
            int hash = Hash(data, index);
            int slot = nextToStore % hashSize;
            if (hashHead[hash] == 65535 || nextToStore - hashHead[hash] >= hashSize)
            {
                listing[slot] = 0;
            }
            else
            {
                listing[slot] = (ushort)(nextToStore - hashHead[hash]);
            }
            hashHead[hash] = nextToStore;
            int rebase, i;
            if ((nextToStore = nextToStore + 1) >= 16777216)
            {
                rebase = nextToStore - hashSize;
                rebase -= rebase % hashSize;
                for (i = 0; i < hashHead.Length; i++)
                {
                    if (hashHead[i] >= rebase)
                    {
                        hashHead[i] -= rebase;
                    }
                    else
                    {
                        hashHead[i] = 0;
                    }
                }
                nextToStore -= rebase;
            }
        }

        internal void InsertRange(byte[] data, int index, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Insert(data, index + i);
            }
        }

        /// <summary>
        /// Advances the position counter without linking anything, so those ring slots keep their
        /// older contents.
        /// </summary>
        internal void Skip(int count)
        {
            nextToStore += count;
        }

        /// <summary>
        /// Sum of three bytes truncated to a byte, so index must have two more bytes after it.
        /// </summary>
        private static int Hash(byte[] data, int index)
        {
            return (byte)(data[index] + data[index + 1] + data[index + 2]);
        }

        internal sealed class HashChainCursor
        {
            private HashChain hashAccum;
            private int pos;
            private int state;

            internal int Distance
            {
                get { return pos; }
            }

            internal HashChainCursor(HashChain chain, int distance)
            {
                hashAccum = chain;
                pos = distance;
            }

            /// <summary>
            /// The first call yields the starting distance; later calls add the stored step for the
            /// current position. Iteration ends on a 0 step or once the distance passes hashSize,
            /// and stays ended.
            /// </summary>
            internal bool MoveNext()
            {
                if (state == 0)
                {
                    state = 1;
                    return true;
                }
                if (state != 1)
                {
                    return false;
                }
                ushort step = hashAccum.listing[(hashAccum.nextToStore - pos) % hashAccum.hashSize];
                if (step == 0)
                {
                    state = 2;
                    return false;
                }
                pos += step;
                if (pos <= hashAccum.hashSize)
                {
                    return true;
                }
                state = 2;
                return false;
            }
        }
    }

    /// <summary>
    /// Fixed buffer with a fill count; Append does not check capacity, so FindMatches slides it
    /// first.
    /// </summary>
    private sealed class SlidingWindow
    {
        private int wndSize;
        private byte[] buffSeg;
        private int nextByte;

        public byte[] Buffer
        {
            get { return buffSeg; }
        }

        public int Capacity
        {
            get { return wndSize; }
        }

        public int Count
        {
            get { return nextByte; }
        }

        public SlidingWindow(int size)
        {
            wndSize = size;
            buffSeg = new byte[size];
            nextByte = 0;
        }

        public void Append(byte[] data, int offset, int count)
        {
            Array.Copy(data, offset, buffSeg, nextByte, count);
            nextByte += count;
        }

        /// <summary>
        /// Moves the last Count - shift bytes to the front; shift must lie between 0 and Count.
        /// </summary>
        public void Slide(int shift)
        {
            Array.Copy(buffSeg, shift, buffSeg, 0, Count - shift);
            nextByte -= shift;
        }
    }

    /// <summary>
    /// Holds one chunk's symbols in the layout CountSymbols and WriteSymbols read; byteCount counts
    /// the input bytes they cover.
    /// </summary>
    public sealed class SymbolBlock
    {
        internal int byteCount;
        internal SymbolList literalLengthSymbols = new SymbolList();
        internal SymbolList distanceSymbols = new SymbolList();

        public SymbolBlock() { }

        public void AddLiteral(byte value)
        {
            literalLengthSymbols.gutn(value);
            byteCount++;
        }

        /// <summary>
        /// Splits length and distance into code, extra value and extra-bit count with gutv and
        /// gutw; codes and values go to literalLengthSymbols and the two bit counts to
        /// distanceSymbols, where the readers expect them.
        /// </summary>
        public void AddMatch(int distance, int length)
        {
            int lengthCode, lengthExtra, lengthExtraBits;
            DeflateTables.gutv(length, out lengthCode, out lengthExtra, out lengthExtraBits);
            int distanceCode, distanceExtra, distanceExtraBits;
            DeflateTables.gutw(distance, out distanceCode, out distanceExtra, out distanceExtraBits);
            literalLengthSymbols.gutn((ushort)lengthCode);
            literalLengthSymbols.gutn((ushort)lengthExtra);
            distanceSymbols.gutn((byte)lengthExtraBits);
            literalLengthSymbols.gutn((ushort)distanceCode);
            literalLengthSymbols.gutn((ushort)distanceExtra);
            distanceSymbols.gutn((byte)distanceExtraBits);
            byteCount += length;
        }

        /// <summary>
        /// Symbol 256 with no extra entries; WriteCompressedBlock adds it once, after all other
        /// symbols of the block.
        /// </summary>
        internal void AddEndOfBlock()
        {
            literalLengthSymbols.gutn(256);
        }
    }

    /// <summary>
    /// Packs bits least significant first: new bits go above the held ones and each complete byte
    /// is written at once, so hold keeps fewer than 8 bits between calls.
    /// </summary>
    private sealed class BitWriter
    {
        private uint hold;
        private int _extraBits;
        private Stream _outStream;

        internal Stream Stream
        {
            get { return _outStream; }
        }

        /// <summary>
        /// Bits still free in the current byte; e.g. 3 held bits leave 5, and none held gives 0.
        /// </summary>
        internal int AlignmentBits
        {
            get { return (32 - _extraBits) % 8; }
        }

        internal BitWriter(Stream stream)
        {
            _outStream = stream;
        }

        internal void WriteBit(bool bit)
        {
            WriteBits(bit ? 1 : 0, 1);
        }

        /// <summary>
        /// value is not masked, so it must fit in bitCount bits or the excess lands in hold; a
        /// negative value throws OverflowException from the checked cast.
        /// </summary>
        internal void WriteBits(int value, int bitCount)
        {
            uint bits = hold | checked((uint)value) << _extraBits;
            int pending = _extraBits + bitCount;
            while (pending >= 8)
            {
                Stream.WriteByte((byte)bits);
                bits >>= 8;
                pending -= 8;
            }
            hold = bits;
            _extraBits = pending;
        }

        /// <summary>
        /// Reverses the low bitCount bits before writing, e.g. 0b110 over 3 bits becomes 0b011, so
        /// Huffman codes are packed from their top bit.
        /// </summary>
        internal void WriteBitsReversed(int value, int bitCount)
        {
            int reversed = 0;
            int i = bitCount - 1;
            while (i >= 0)
            {
                reversed <<= 1;
                reversed |= value & 1;
                value >>= 1;
                i--;
            }
            WriteBits(reversed, bitCount);
        }

        /// <summary>
        /// Pads with zero bits to the next byte boundary; does nothing when already aligned.
        /// </summary>
        internal void FlushPartialByte()
        {
            if (_extraBits > 0)
            {
                Stream.WriteByte((byte)hold);
                hold = 0;
                _extraBits = 0;
            }
        }
    }
}

/// <summary>
/// One Huffman code word and its bit length, written with WriteBitsReversed.
/// </summary>
internal struct HuffmanCode
{
    public int Code;
    public int Length;
}
