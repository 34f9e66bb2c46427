/*
 * Compresses bytes written to a stream by LZ77-style matching followed by Huffman coding, using
 * alphabets of 286 literal/length symbols, 30 distance symbols and 19 code-length symbols.
 * Bzip2OutputStream gathers writes in an 8192-byte buffer and passes chunks to BlockEncoder.
 * BlockEncoder has MatchFinder turn each chunk into a SymbolBlock, estimates the bit cost of
 * stored, static-table and dynamic-table output, and writes the form those comparisons pick
 * through BitWriter. MatchFinder keeps recent input in a SlidingWindow and indexes three-byte
 * prefixes in a HashChain, so a chunk can refer back into earlier chunks. BitWriter packs bits
 * least-significant first, and raw stored bytes bypass it, so it must be byte-aligned before they
 * are written.
 */
using System;
using System.IO;


internal sealed class Bzip2Encoding
{
    /// <summary>
    /// A write-only Stream: reads, seeks and lengths report zero or do nothing, and every write is
    /// either buffered or compressed at once.
    /// </summary>
    public sealed class Bzip2OutputStream : Stream, IDisposable
    {
        private Stream outStream;
        /// <summary>
        /// Set from leaveOpen; when true, Dispose leaves outStream open.
        /// </summary>
        private bool isOwner;
        /// <summary>
        /// Cleared on dispose; after that, EnsureOpen makes Write and Flush throw
        /// InvalidOperationException.
        /// </summary>
        private bool open;
        private BlockEncoder outBuf;
        /// <summary>
        /// Holds small writes until 8192 bytes gather or a large write or flush forces them out;
        /// inCount is the number of valid bytes in it.
        /// </summary>
        private byte[] buf;
        private int inCount;

        /// <summary>
        /// Construct a compressing output stream.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        public Bzip2OutputStream(Stream stream)
            : this(stream, false)
        {
        }

        /// <summary>
        /// Construct a compressing output stream.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        /// <param name="leaveOpen">True to leave the inner stream open upon close, false otherwise.</param>
        public Bzip2OutputStream(Stream stream, bool leaveOpen)
        {
            this.outStream = stream;
            this.isOwner = leaveOpen;
            this.open = true;

            this.buf = new byte[8192];
            // The encoder writes to the same stream as outStream, so compressed bytes reach it
            // directly with no extra output buffer.
            this.outBuf = new BlockEncoder(stream);
        }

        /// <summary>
        /// The inner stream.
        /// </summary>
        public Stream BaseStream
        {
            get { return this.outStream; }
        }

        // Stream overrides
        #region Stream overrides
        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanRead
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Length and Position always read as zero, and the Position setter, Seek and SetLength
        /// have no effect.
        /// </summary>
        public override long Length
        {
            get
            {
                return 0;
            }
        }

        public override long Position
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return 0;
        }

        public override void SetLength(long value)
        {
        }

        private void EnsureOpen()
        {
            if (!this.open)
                throw new InvalidOperationException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        /// <summary>
        /// Small writes are copied into buf and compressed once it holds 8192 bytes; a write of
        /// 8192 bytes or more skips buf and is compressed directly in chunks of at most 32768
        /// bytes.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureOpen();

            // For a write of 8192 bytes or more, this fires whenever buf holds anything, so
            // buffered bytes reach the encoder first and byte order is kept; for a smaller write
            // it makes room in buf.
            if (inCount + count > 8192)
                InternalWrite();

            if (count >= 8192)
            {
                int offs = 0;
                // Example: a count of 70000 gives chunks of 32768, 32768 and then 4464; a count of
                // exactly 32768 skips the loop and goes out as one chunk.
                while (count - offs > 32768)
                {
                    outBuf.WriteCompressed(buffer, offset + offs, 32768, false);
                    offs += 32768;
                }

                // Blocks written here are never final; only disposing ends the stream.
                outBuf.WriteCompressed(buffer, offset + offs, count - offs, false);
            }
            else
            {
                Array.Copy(buffer, offset, this.buf, inCount, count);
                this.inCount += count;
                // A full buffer is compressed at once, so buf is never left holding 8192 bytes
                // between calls.
                if (inCount == 8192)
                    InternalWrite();
            }
        }

        /// <summary>
        /// Compresses the buffered bytes as a non-final block and empties buf; does nothing when
        /// buf is empty.
        /// </summary>
        private void InternalWrite()
        {
            if (inCount > 0)
            {
                outBuf.WriteCompressed(buf, 0, inCount, false);
                inCount = 0;
            }
        }

        /// <summary>
        /// After compressing buffered bytes, WriteTrailer(true, false) pads to a byte boundary and
        /// writes the same header WriteStored would give zero bytes; only then is the inner stream
        /// flushed. Each call adds that trailer, even when nothing new was written.
        /// </summary>
        public override void Flush()
        {
            EnsureOpen();

            if (inCount > 0)
                InternalWrite();
            outBuf.WriteTrailer(true, false);

            BaseStream.Flush();
        }

        /// <summary>
        /// Ends the stream with a final block: buffered bytes become a final compressed block, and
        /// an empty buffer gives a final StaticTableIndex block that holds only the end-of-block
        /// code. Both paths pad the last partial byte.
        /// </summary>
        private void EncodeBuffered()
        {
            if (inCount > 0)
                outBuf.WriteCompressed(buf, 0, inCount, true);
            else
                outBuf.WriteTrailer(false, true);
        }

        // Close() and the public Dispose() end here too, so that they finish the stream
        public override void Close()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// The open flag makes the finishing work run once, so a second Close or Dispose only
        /// reaches base.Close. With leaveOpen false the inner stream is closed and released; buf
        /// and outBuf are dropped either way.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (open)
            {
                // Must come before the inner stream is closed, because the final block is written
                // to it.
                EncodeBuffered();

                this.buf = null;
                this.outBuf = null;

                if (!isOwner)
                {
                    outStream.Close();
                    outStream = null;
                }

                open = false;
            }

            base.Close();
        }
        #endregion
    }

    /// <summary>
    /// Encodes one chunk per call through a single MatchFinder and BitWriter kept across calls.
    /// Matches can reach into earlier chunks, and blocks follow one another with no byte alignment
    /// unless a stored header forces it.
    /// </summary>
    public sealed class BlockEncoder
    {
        private Stream outputStream;
        private BitWriter writer;
        private MatchFinder matchFinder;

        /// <summary>
        /// Process-wide overrides: -1 means unset, and then the matching property returns its
        /// built-in default. Setting one changes every BlockEncoder.
        /// </summary>
        private static int tableCount = -1;
        private static int blockHeaderXor = -1;
        private static int finalTableIndex = -1;
        private static int staticTableIndex = -1;
        private static int dynamicTableIndex = -1;

        public BlockEncoder(Stream stream)
        {
            this.outputStream = stream;
            this.writer = new BitWriter(stream);
            this.matchFinder = new MatchFinder();
        }

        public Stream OutputStream
        {
            get { return this.outputStream; }
        }

        /// <summary>
        /// The number of bits used to write the block type (FinalTableIndex, StaticTableIndex or
        /// DynamicTableIndex) after the final bit.
        /// </summary>
        public static int TableCount
        {
            get
            {
                if (tableCount == -1)
                    return 3;
                return tableCount;
            }
            set { tableCount = value; }
        }

        /// <summary>
        /// XORed with a stored block's byte count to form its 16-bit header.
        /// </summary>
        public static int BlockHeaderXor
        {
            get
            {
                if (blockHeaderXor == -1)
                    return 64994;
                return blockHeaderXor;
            }
            set { blockHeaderXor = value; }
        }

        public static int FinalTableIndex
        {
            get
            {
                if (finalTableIndex == -1)
                    return 6;
                return finalTableIndex;
            }
            set { finalTableIndex = value; }
        }

        public static int StaticTableIndex
        {
            get
            {
                if (staticTableIndex == -1)
                    return 5;
                return staticTableIndex;
            }
            set { staticTableIndex = value; }
        }

        public static int DynamicTableIndex
        {
            get
            {
                if (dynamicTableIndex == -1)
                    return 2;
                return dynamicTableIndex;
            }
            set { dynamicTableIndex = value; }
        }

        /// <summary>
        /// Counts each literal/length and distance code and sums the extra bits of all matches. An
        /// entry of 256 or less fills one slot; a larger entry starts four slots: length code,
        /// length extra value, distance code, distance extra value. The two extra widths of a match
        /// sit in consecutive extraBits slots. Example: symbols 65, 257, 0, 3, 2 with extraBits 0,
        /// 1 count 65 once, 257 once, distance code 3 once, and add 1 extra bit.
        /// </summary>
        internal void CountSymbols(SymbolBlock block, out int[] literalCounts, out int[] distanceCounts, out int extraBitCount)
        {
            literalCounts = new int[286];
            distanceCounts = new int[30];
            extraBitCount = 0;

            int index = 0;
            int extraIndex = 0;
            while (index < block.symbols.a)
            {
                ushort symbol = (ushort)block.symbols[index];
                if (symbol <= 256)
                {
                    literalCounts[symbol]++;
                    index++;
                }
                else
                {
                    literalCounts[symbol]++;
                    distanceCounts[(ushort)block.symbols[index + 2]]++;
                    index += 4;
                    extraBitCount += block.extraBits[extraIndex] + block.extraBits[extraIndex + 1];
                    extraIndex += 2;
                }
            }
        }

        /// <summary>
        /// Writes the final bit and then one of two empty endings. With flush: the FinalTableIndex
        /// type, padding, and the zero-count 16-bit header, which leaves the writer byte-aligned.
        /// Without flush: the StaticTableIndex type and the code at HuffmanTables.fj[256].
        /// </summary>
        public void WriteTrailer(bool flush, bool isFinal)
        {
            writer.WriteBit(isFinal);

            if (flush)
            {
                writer.WriteBits(FinalTableIndex, TableCount);
                writer.FlushBits();
                writer.WriteBits(0 ^ BlockHeaderXor, 16);
            }
            else
            {
                writer.WriteBits(StaticTableIndex, TableCount);
                // Entry 256 is the value AddEndOfBlock passes, so this matches the code that ends
                // every compressed block.
                HuffmanCode endOfBlock = HuffmanTables.fj[256];
                writer.WriteReversedBits(endOfBlock.Code, endOfBlock.BitLength);
            }

            if (isFinal)
                writer.FlushBits();
        }

        /// <summary>
        /// Writes an uncompressed block: final bit, FinalTableIndex type, padding, the count XORed
        /// with BlockHeaderXor in 16 bits, then the raw bytes straight to the stream.
        /// </summary>
        public void WriteStored(byte[] buffer, int offset, int count, bool isFinal)
        {
            writer.WriteBit(isFinal);
            writer.WriteBits(FinalTableIndex, TableCount);
            writer.FlushBits();

            int header = count ^ BlockHeaderXor;
            writer.WriteBits((ushort)header, 16);

            this.WriteRaw(buffer, offset, count);
        }

        /// <summary>
        /// Tokenizes the chunk, adds end-of-block, counts symbols, then compares estimated bit
        /// costs of three forms and writes one. When isFinal is true, the block's first bit is set
        /// and the last byte is padded out.
        /// </summary>
        public void WriteCompressed(byte[] buffer, int offset, int count, bool isFinal)
        {
            SymbolBlock block = matchFinder.Tokenize(buffer, offset, count);
            block.AddEndOfBlock();

            int[] literalCounts, distanceCounts;
            int extraBitCount;
            this.CountSymbols(block, out literalCounts, out distanceCounts, out extraBitCount);

            int[] literalLengths = HuffmanTables.l(literalCounts);
            int[] distanceLengths = HuffmanTables.l(distanceCounts);

            // The stored estimate is the raw bytes plus four header bytes, adjusted by the bits
            // left to the next byte boundary. Example: count 100 with PendingBits 5 gives 104*8 +
            // 5 - 3 = 834 bits; with PendingBits 0 it gives 832 + 5 = 837.
            int storedSize = (4 + count) * 8;
            if (writer.PendingBits < 3)
                storedSize += 5 + writer.PendingBits;
            else
                storedSize += writer.PendingBits - 3;

            // Neither estimate includes a table header; the dynamic header cost is added below,
            // and only when it could change the choice.
            int dynamicSize = HuffmanTables.a(literalLengths, literalCounts) + HuffmanTables.a(distanceLengths, distanceCounts) + extraBitCount;
            int staticSize = HuffmanTables.b(literalCounts, distanceCounts) + extraBitCount;

            // skipDynamic is set without computing the header when static is no larger than the
            // dynamic data, or stored is no larger. Otherwise the header is added and the test
            // repeated. Example: static 900, dynamic 800 and stored 1000 go on to the header; a
            // header of 150 makes the total 950, so skipDynamic becomes true.
            bool skipDynamic = staticSize <= dynamicSize || !(storedSize > dynamicSize);
            if (!skipDynamic)
            {
                int dynamicTotal = dynamicSize + this.ComputeDynamicHeaderSize(literalLengths, distanceLengths);
                skipDynamic = staticSize <= dynamicTotal || !(storedSize > dynamicTotal);
            }

            // Stored is written only when it beats static and dynamic was ruled out. Otherwise
            // static is used when skipDynamic is true, and dynamic when it is false.
            bool useStored = storedSize < staticSize;

            writer.WriteBit(isFinal);

            if (useStored && skipDynamic)
            {
                writer.WriteBits(FinalTableIndex, TableCount);
                writer.FlushBits();

                int header = count ^ BlockHeaderXor;
                writer.WriteBits(header, 16);
                writer.FlushBits();

                this.WriteRaw(buffer, offset, count);
            }
            else
            {
                HuffmanCode[] literalCodes, distanceCodes;
                if (skipDynamic)
                {
                    writer.WriteBits(StaticTableIndex, TableCount);
                    literalCodes = HuffmanTables.fj;
                    distanceCodes = HuffmanTables.fk;
                }
                else
                {
                    // A dynamic block's table header follows its type bits and comes before its
                    // symbols.
                    writer.WriteBits(DynamicTableIndex, TableCount);
                    this.WriteDynamicHeader(literalLengths, distanceLengths);
                    literalCodes = HuffmanTables.c(literalLengths);
                    distanceCodes = HuffmanTables.c(distanceLengths);
                }

                this.WriteSymbols(block, literalCodes, distanceCodes);
            }

            if (isFinal)
                writer.FlushBits();
        }

        /// <summary>
        /// Drops all match history, so later blocks cannot refer back to earlier chunks.
        /// </summary>
        public void ResetMatchFinder()
        {
            this.matchFinder = new MatchFinder();
        }

        /// <summary>
        /// Writes each literal code; for a match it writes the length code, its extra bits, the
        /// distance code and its extra bits, reading the layout CountSymbols counts. Codes are
        /// bit-reversed so their most significant bit lands first under BitWriter's low-bit-first
        /// packing; extra values are written unreversed.
        /// </summary>
        private void WriteSymbols(SymbolBlock block, HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes)
        {
            int index = 0;
            int extraIndex = 0;
            while (index < block.symbols.a)
            {
                int symbol = (ushort)block.symbols[index];
                if (symbol <= 256)
                {
                    HuffmanCode literal = literalCodes[symbol];
                    writer.WriteReversedBits(literal.Code, literal.BitLength);
                    index++;
                }
                else
                {
                    HuffmanCode code = literalCodes[symbol];
                    writer.WriteReversedBits(code.Code, code.BitLength);
                    // A width of zero means the match has no extra value to write.
                    if (block.extraBits[extraIndex] > 0)
                        writer.WriteBits((ushort)block.symbols[index + 1], block.extraBits[extraIndex]);
                    index += 2;
                    extraIndex++;

                    code = distanceCodes[(ushort)block.symbols[index]];
                    writer.WriteReversedBits(code.Code, code.BitLength);
                    if (block.extraBits[extraIndex] > 0)
                        writer.WriteBits((ushort)block.symbols[index + 1], block.extraBits[extraIndex]);
                    index += 2;
                    extraIndex++;
                }
            }
        }

        private void WriteRaw(byte[] buffer, int offset, int count)
        {
            this.OutputStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Trims trailing zero lengths, keeping at least 257 literal/length and 1 distance entries.
        /// It joins the two sets and passes them through HuffmanTables.n, then writes the
        /// code-length table in 3-bit fields in HuffmanTables.fm order. Last it writes each entry
        /// with its code, and for entries of 16 or more it also writes the next value in
        /// HuffmanTables.m(symbol) bits.
        /// </summary>
        private void WriteDynamicHeader(int[] literalLengths, int[] distanceLengths)
        {
            int[] codeLengthCounts = new int[19];

            int literalCount = 286;
            // Example: if entries 260 to 285 are zero and 259 is not, literalCount stops at 260
            // and 3 goes in the 5-bit field.
            while (literalCount > 257 && literalLengths[literalCount - 1] == 0)
                literalCount--;

            int distanceCount = 30;
            while (distanceCount > 1 && distanceLengths[distanceCount - 1] == 0)
                distanceCount--;

            int[] allLengths = new int[literalCount + distanceCount];
            Array.Copy(literalLengths, 0, allLengths, 0, literalCount);
            Array.Copy(distanceLengths, 0, allLengths, literalCount, distanceCount);

            int[] runs = HuffmanTables.n(allLengths, 0, allLengths.Length);
            // An entry of 16 or more is followed by a value that is not a symbol itself, so i++
            // steps over it rather than counting it.
            for (int i = 0; i < runs.Length; i++)
            {
                codeLengthCounts[runs[i]]++;
                if (runs[i] >= 16)
                    i++;
            }

            int[] codeLengthLengths = HuffmanTables.k(codeLengthCounts, 7);
            int[] order = HuffmanTables.fm;

            int codeLengthCount = 19;
            // Trailing zero-length entries, taken in fm order, are dropped, but at least four are
            // kept.
            while (codeLengthCount > 4 && codeLengthLengths[order[codeLengthCount - 1]] == 0)
                codeLengthCount--;

            HuffmanCode[] codeLengthCodes = HuffmanTables.c(codeLengthLengths);

            // The three counts are stored less their minimums of 257, 1 and 4, in 5, 5 and 4 bits.
            writer.WriteBits(literalCount - 257, 5);
            writer.WriteBits(distanceCount - 1, 5);
            writer.WriteBits(codeLengthCount - 4, 4);

            for (int i = 0; i < codeLengthCount; i++)
                writer.WriteBits(codeLengthLengths[order[i]], 3);

            for (int i = 0; i < runs.Length; i++)
            {
                int symbol = runs[i];
                HuffmanCode code = codeLengthCodes[symbol];
                writer.WriteReversedBits(code.Code, code.BitLength);
                if (symbol >= 16)
                {
                    i++;
                    writer.WriteBits(runs[i], HuffmanTables.m(symbol));
                }
            }
        }

        /// <summary>
        /// Estimates the header's bit cost with the same trimming as WriteDynamicHeader, but runs
        /// HuffmanTables.n over the literal/length and distance lengths separately. It also adds
        /// the extra bits of each value that follows an entry of 16 or more. The 14 is the 5, 5 and
        /// 4-bit count fields, and each kept code-length entry costs 3 bits.
        /// </summary>
        private int ComputeDynamicHeaderSize(int[] literalLengths, int[] distanceLengths)
        {
            int[] codeLengthCounts = new int[19];
            int extraBitCount = 0;

            int literalCount = 286;
            while (literalCount > 257 && literalLengths[literalCount - 1] == 0)
                literalCount--;

            int[] literalRuns = HuffmanTables.n(literalLengths, 0, literalCount);
            for (int i = 0; i < literalRuns.Length; i++)
            {
                codeLengthCounts[literalRuns[i]]++;
                if (literalRuns[i] >= 16)
                {
                    extraBitCount += HuffmanTables.m(literalRuns[i]);
                    i++;
                }
            }

            int distanceCount = 30;
            while (distanceCount > 1 && distanceLengths[distanceCount - 1] == 0)
                distanceCount--;

            int[] distanceRuns = HuffmanTables.n(distanceLengths, 0, distanceCount);
            for (int i = 0; i < distanceRuns.Length; i++)
            {
                codeLengthCounts[distanceRuns[i]]++;
                if (distanceRuns[i] >= 16)
                {
                    extraBitCount += HuffmanTables.m(distanceRuns[i]);
                    i++;
                }
            }

            int[] codeLengthLengths = HuffmanTables.l(codeLengthCounts);
            int codeLengthBits = HuffmanTables.a(codeLengthCounts, codeLengthLengths);
            int[] order = HuffmanTables.fm;

            int codeLengthCount = 19;
            while (codeLengthCount > 4 && codeLengthLengths[order[codeLengthCount - 1]] == 0)
                codeLengthCount--;

            int codeLengthHeader = codeLengthCount - 4;
            // Example: 15 kept entries, 60 bits of codes and 10 extra bits give 14 + 45 + 60 + 10
            // = 129.
            return 14 + (codeLengthHeader + 4) * 3 + codeLengthBits + extraBitCount;
        }
    }

    /// <summary>
    /// Tuning for the match search. GoodLength quarters the chain budget and MaxLazyLength limits
    /// the lazy check. NiceLength ends a search early, or turns matching off entirely when it is
    /// zero or less. MaxChainLength caps the candidates examined per search.
    /// </summary>
    private sealed class SearchParameters
    {
        public static readonly SearchParameters Default;

        public int GoodLength;
        public int MaxLazyLength;
        public int NiceLength;
        public int MaxChainLength;

        static SearchParameters()
        {
            SearchParameters parameters = new SearchParameters();
            parameters.GoodLength = 8;
            parameters.MaxLazyLength = 32;
            parameters.NiceLength = 128;
            parameters.MaxChainLength = 256;
            Default = parameters;
        }
    }

    /// <summary>
    /// Keeps up to 65536 recent bytes and a hash chain over them, so a chunk can match data up to
    /// 32768 bytes back. hashedEnd is the window index the chain has reached; trailing positions of
    /// a chunk are inserted on the next call.
    /// </summary>
    private sealed class MatchFinder
    {
        private SlidingWindow window;
        private HashChain chain;
        private SearchParameters parameters;
        private int hashedEnd;

        internal MatchFinder()
            : this(SearchParameters.Default)
        {
        }

        internal MatchFinder(SearchParameters parameters)
        {
            this.parameters = parameters;
            this.window = new SlidingWindow(65536);
            this.chain = new HashChain(32768);
            this.hashedEnd = 0;
        }

        internal SearchParameters Parameters
        {
            get { return this.parameters; }
        }

        public SymbolBlock Tokenize(byte[] buffer, int offset, int count)
        {
            // If the new chunk would overflow the window, all but the last 32768 bytes are
            // dropped. hashedEnd moves down with the data, or, if it lay in the dropped part, the
            // chain skips the unhashed dropped positions. Example: length 60000 plus count 10000
            // exceeds 65536, so 27232 bytes go, and a hashedEnd of 59998 becomes 32766.
            if (window.Length3 + count > window.Capacity)
            {
                int discard = window.Length3 - 32768;
                window.Discard(discard);
                if (hashedEnd >= discard)
                {
                    hashedEnd -= discard;
                }
                else
                {
                    chain.Skip(discard - hashedEnd);
                    hashedEnd = 0;
                }
            }

            // start is where the chunk lands. Positions before it that are not yet hashed are
            // inserted first, so the chain's counter reaches start.
            int start = window.Length3;
            window.Append(buffer, offset, count);

            if (hashedEnd < start)
                chain.InsertRange(window.Buffer, hashedEnd, start - hashedEnd);

            if (Parameters.NiceLength > 0)
                return this.TokenizeWithMatches(chain, window.Buffer, start, count, out hashedEnd);
            else
                return this.TokenizeLiterals(window.Buffer, start, count);
        }

        private SymbolBlock TokenizeLiterals(byte[] buffer, int start, int count)
        {
            SymbolBlock block = new SymbolBlock();
            for (int i = 0; i < count; i++)
                block.AddLiteral(buffer[i]);
            return block;
        }

        /// <summary>
        /// Greedy matching with one step of lazy lookahead. A match shorter than MaxLazyLength is
        /// held back when pos + 1 has a longer one; a literal is written instead, and the longer
        /// match is used on the next step without searching again. Visited positions are inserted
        /// into the chain, and the rest of a match's span is skipped. Bytes left once fewer than
        /// three remain become literals.
        /// </summary>
        private SymbolBlock TokenizeWithMatches(HashChain hashChain, byte[] buffer, int start, int count, out int end)
        {
            SymbolBlock block = new SymbolBlock();
            Match? pending = null;
            int pos = 0;

            while (pos < count - 2)
            {
                HashChain.ChainCursor cursor = hashChain.Probe(buffer, start + pos);
                if (cursor != null)
                {
                    Match match;
                    if (pending != null)
                    {
                        match = pending.Value;
                        pending = null;
                    }
                    else
                    {
                        match = FindLongestMatch(buffer, start, count, pos, cursor, 3);
                    }

                    // Matches under 3 bytes are never used. The lazy probe is skipped at the last
                    // possible start and for matches already MaxLazyLength or longer.
                    bool useMatch = match.Length2 >= 3;
                    if (useMatch && pos < count - 3 && match.Length2 < parameters.MaxLazyLength)
                    {
                        HashChain.ChainCursor nextCursor = hashChain.Probe(buffer, start + pos + 1);
                        if (nextCursor != null)
                        {
                            // Asking for match.Length2 + 1 sets the check byte so that candidates
                            // not strictly longer are rejected early.
                            Match next = FindLongestMatch(buffer, start, count, pos + 1, nextCursor, match.Length2 + 1);
                            if (next.Length2 > match.Length2)
                            {
                                pending = next;
                                useMatch = false;
                            }
                        }
                    }

                    if (useMatch)
                    {
                        // match.Distance holds the candidate's position relative to start, so pos
                        // minus it is the backward distance.
                        block.AddMatch(pos - match.Distance, match.Length2);
                        hashChain.Insert(buffer, start + pos);
                        pos += match.Length2;
                        // Only the match's first position is indexed; the other Length2 - 1
                        // positions just advance the chain's counter.
                        hashChain.Skip(match.Length2 - 1);
                    }
                    else
                    {
                        block.AddLiteral(buffer[start + pos]);
                        hashChain.Insert(buffer, start + pos);
                        pos++;
                    }
                }
                else
                {
                    block.AddLiteral(buffer[start + pos]);
                    hashChain.Insert(buffer, start + pos);
                    pos++;
                }
            }

            // end tells Tokenize how far the chain was filled, so the remaining positions are
            // inserted on the next call.
            end = start + pos;
            for (; pos < count; pos++)
                block.AddLiteral(buffer[start + pos]);

            return block;
        }

        /// <summary>
        /// Walks the chain from the nearest candidate outward, comparing the byte at checkIndex
        /// first; checkIndex sits one past the best length, which rejects candidates that cannot
        /// beat it. Lengths are capped at 258 and at the chunk end. The search stops at NiceLength
        /// or after MaxChainLength candidates, and the budget is quartered each time a match of
        /// GoodLength or more is seen. Ties go to the later, more distant candidate; with no match,
        /// Length2 is 0 and Distance is -1.
        /// </summary>
        private Match FindLongestMatch(byte[] buffer, int start, int count, int pos, HashChain.ChainCursor cursor, int minLength)
        {
            int maxChain = parameters.MaxChainLength;
            int bestLength = 0;
            int bestPosition = -1;
            int steps = 0;
            int checkIndex = minLength - 1;
            int current = start + pos;

            while (cursor.Advance())
            {
                int length = 0;
                int candidate = pos - cursor.Distance;
                // Once the check byte would fall past the chunk end, no longer match can fit.
                if (pos + checkIndex >= count)
                    break;

                int candidateIndex = start + candidate;
                if (buffer[candidateIndex + checkIndex] == buffer[current + checkIndex])
                {
                    while (length < 258 && pos + length < count && buffer[candidateIndex + length] == buffer[current + length])
                        length++;

                    if (length >= bestLength)
                    {
                        bestLength = length;
                        checkIndex = length;
                        bestPosition = candidate;
                        if (bestLength >= parameters.NiceLength)
                            break;
                    }

                    if (bestLength >= parameters.GoodLength)
                        maxChain >>= 2;
                }

                if (++steps >= maxChain)
                    break;
            }

            Match result = new Match();
            result.Length2 = bestLength;
            result.Distance = bestPosition;
            return result;
        }

        /// <summary>
        /// Distance holds the candidate's start relative to the chunk (or -1), not a backward
        /// distance; Length2 is the match length.
        /// </summary>
        private struct Match
        {
            public int Distance;
            public int Length2;
        }
    }

    /// <summary>
    /// Indexes positions by an 8-bit hash of their next three bytes. heads keeps the newest
    /// position for each hash, with 65535 meaning none. links is a ring of windowSize slots, each
    /// holding the distance back to the previous position with the same hash, or 0 for none.
    /// position counts inserted and skipped positions alike.
    /// </summary>
    private sealed class HashChain
    {
        private int windowSize;
        private ushort[] links;
        private int[] heads;
        private int position;

        internal HashChain(int windowSize)
        {
            this.windowSize = windowSize;
            this.links = new ushort[this.windowSize];
            this.heads = new int[256];
            for (int i = 0; i < 256; i++)
                this.heads[i] = 65535;
        }

        internal ChainCursor Probe(byte[] data, int offset)
        {
            int hash = Hash(data, offset);
            // There is no candidate when the bucket is empty or its newest entry lies more than
            // windowSize behind.
            if (heads[hash] == 65535 || position - heads[hash] > windowSize)
                return null;
            return new ChainCursor(this, position - heads[hash]);
        }

        internal void Insert(byte[] data, int offset)
        {
            int hash = Hash(data, offset);
            int slot = position % windowSize;

            // A link of windowSize or more is stored as 0, which ends the chain, so each stored
            // link fits a ushort for the 32768 window used here.
            if (heads[hash] == 65535 || position - heads[hash] >= windowSize)
                links[slot] = 0;
            else
                links[slot] = (ushort)(position - heads[hash]);

            heads[hash] = position;

            // Once position reaches 16777216, every entry is shifted down by a multiple of
            // windowSize, so ring slots keep their indices. Example with windowSize 32768: rebase
            // = 16744448, which is already a multiple, and position drops to 32768; heads older
            // than rebase become 0.
            if (++position >= 16777216)
            {
                int rebase = position - windowSize;
                rebase -= rebase % windowSize;
                for (int i = 0; i < heads.Length; i++)
                {
                    if (heads[i] >= rebase)
                        heads[i] -= rebase;
                    else
                        heads[i] = 0;
                }
                position -= rebase;
            }
        }

        internal void InsertRange(byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++)
                this.Insert(data, offset + i);
        }

        /// <summary>
        /// Advances the counter without indexing the skipped positions.
        /// </summary>
        internal void Skip(int count)
        {
            position += count;
        }

        /// <summary>
        /// The three bytes are summed and truncated to 8 bits, so reordered bytes share a bucket;
        /// example: 200, 100 and 10 sum to 310, giving 54. Three bytes must exist from offset
        /// onward.
        /// </summary>
        private static int Hash(byte[] data, int offset)
        {
            return (byte)(data[offset] + data[offset + 1] + data[offset + 2]);
        }

        /// <summary>
        /// The first Advance returns the head distance given at construction. Each later call adds
        /// the stored link, and the cursor stops for good (state 2) on a zero link or once the
        /// distance exceeds windowSize.
        /// </summary>
        internal sealed class ChainCursor
        {
            private HashChain chain;
            private int distance;
            private int state;

            internal ChainCursor(HashChain chain, int distance)
            {
                this.chain = chain;
                this.distance = distance;
            }

            internal int Distance
            {
                get { return this.distance; }
            }

            internal bool Advance()
            {
                if (this.state == 0)
                {
                    this.state = 1;
                    return true;
                }

                if (this.state != 1)
                    return false;

                // The link is found relative to the chain's current position, so the chain must
                // not change while a cursor is in use, as holds during FindLongestMatch.
                ushort link = chain.links[(chain.position - this.distance) % chain.windowSize];
                if (link != 0)
                {
                    this.distance += link;
                    if (this.distance <= chain.windowSize)
                        return true;
                }

                this.state = 2;
                return false;
            }
        }
    }

    /// <summary>
    /// A fixed-capacity buffer filled from the front. Discard moves the kept tail to index 0, so
    /// outside indices such as hashedEnd must drop by the same count, and appending past capacity
    /// makes Array.Copy throw.
    /// </summary>
    private sealed class SlidingWindow
    {
        private int capacity;
        private byte[] buffer;
        private int length;

        public SlidingWindow(int capacity)
        {
            this.capacity = capacity;
            this.buffer = new byte[capacity];
            this.length = 0;
        }

        public byte[] Buffer
        {
            get { return this.buffer; }
        }

        public int Capacity
        {
            get { return this.capacity; }
        }

        public int Length3
        {
            get { return this.length; }
        }

        public void Append(byte[] data, int offset, int count)
        {
            Array.Copy(data, offset, this.buffer, this.length, count);
            this.length += count;
        }

        public void Discard(int count)
        {
            Array.Copy(this.buffer, count, this.buffer, 0, this.Length3 - count);
            this.length -= count;
        }
    }

    /// <summary>
    /// Holds one chunk's tokens in the flat layout CountSymbols and WriteSymbols read. bitCount
    /// adds 1 per literal and the length per match, so it counts input bytes covered, not bits.
    /// </summary>
    public sealed class SymbolBlock
    {
        internal int bitCount;
        internal SymbolList symbols = new SymbolList();
        internal SymbolList extraBits = new SymbolList();

        public void AddLiteral(byte value)
        {
            symbols.a(value);
            bitCount++;
        }

        /// <summary>
        /// Stores the HuffmanTables.i result for the length and the j result for the distance as
        /// length code, length extra value, distance code, distance extra value, the order
        /// CountSymbols and WriteSymbols expect. The two widths go to extraBits.
        /// </summary>
        public void AddMatch(int distance, int length)
        {
            int lengthCode, lengthExtra, lengthExtraBits;
            HuffmanTables.i(length, out lengthCode, out lengthExtra, out lengthExtraBits);

            int distanceCode, distanceExtra, distanceExtraBits;
            HuffmanTables.j(distance, out distanceCode, out distanceExtra, out distanceExtraBits);

            symbols.a((ushort)lengthCode);
            symbols.a((ushort)lengthExtra);
            extraBits.a((byte)lengthExtraBits);

            symbols.a((ushort)distanceCode);
            symbols.a((ushort)distanceExtra);
            extraBits.a((byte)distanceExtraBits);

            bitCount += length;
        }

        /// <summary>
        /// Being 256 rather than above it, this entry is counted and written like a single literal.
        /// </summary>
        internal void AddEndOfBlock()
        {
            symbols.a(256);
        }
    }

    /// <summary>
    /// Packs bits least-significant first and writes each byte once 8 bits are ready, so at most 7
    /// bits wait between calls. FlushBits pads them with zeros.
    /// </summary>
    private sealed class BitWriter
    {
        private uint bitBuffer;
        private int bitPosition;
        private Stream output;

        internal BitWriter(Stream stream)
        {
            this.output = stream;
        }

        internal Stream Output
        {
            get { return this.output; }
        }

        /// <summary>
        /// The bits still needed to reach a byte boundary: bitPosition 0 gives 0, and bitPosition 3
        /// gives 5.
        /// </summary>
        internal int PendingBits
        {
            get { return (32 - bitPosition) % 8; }
        }

        internal void WriteBit(bool value)
        {
            this.WriteBits(value ? 1 : 0, 1);
        }

        /// <summary>
        /// The value is shifted above the waiting bits and each full byte is written; checked
        /// throws on a negative value. value must fit in count bits, because higher bits are not
        /// masked and spill into later bytes. Example: with 5 bits waiting, 3 more fill a byte,
        /// which is written, leaving bitPosition 0.
        /// </summary>
        internal void WriteBits(int value, int count)
        {
            uint bits = bitBuffer | checked((uint)value) << bitPosition;
            int total = bitPosition + count;
            while (total >= 8)
            {
                Output.WriteByte((byte)bits);
                bits >>= 8;
                total -= 8;
            }

            bitBuffer = bits;
            bitPosition = total;
        }

        /// <summary>
        /// Reverses the low count bits; example: 6 (110) with count 3 becomes 3 (011).
        /// </summary>
        internal void WriteReversedBits(int value, int count)
        {
            int reversed = 0;
            for (int i = count - 1; i >= 0; i--)
            {
                reversed <<= 1;
                reversed |= value & 1;
                value >>= 1;
            }

            this.WriteBits(reversed, count);
        }

        /// <summary>
        /// Does nothing when already aligned, so a second call adds no padding byte.
        /// </summary>
        internal void FlushBits()
        {
            if (bitPosition > 0)
            {
                Output.WriteByte((byte)bitBuffer);
                bitBuffer = 0;
                bitPosition = 0;
            }
        }
    }
}
