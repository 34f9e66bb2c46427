/*
 * Compresses bytes written to a stream into a bit stream of blocks. Each block is written raw,
 * with the fixed tables c.ag and c.ah, or with tables built from that block's own symbol counts
 * and described in a header. DeflateOutputStream gathers writes and passes chunks to BlockEncoder.
 * BlockEncoder has Lz77Matcher turn each chunk into literal and match symbols in a SymbolBlock,
 * compares estimated bit costs of the three forms, and writes one through BitWriter. Lz77Matcher
 * keeps a SlidingWindow and HashChain across calls, so matches can reach into earlier chunks.
 * Disposing ends the output with a final block.
 */
using System;
using System.IO;

internal sealed class Deflate
{
    public Deflate()
    {
    }

    /// <summary>
    /// Write-only stream. Read, Seek, Length, Position and SetLength report zero or do nothing;
    /// only Write, Flush, Close and Dispose produce output.
    /// </summary>
    public sealed class DeflateOutputStream : Stream, IDisposable
    {
        /// <summary>
        /// Writes smaller than this are gathered in blockBuffer, so several small writes share one
        /// compressed block.
        /// </summary>
        private const int BufferSize = 8192;
        /// <summary>
        /// Large writes are cut into chunks of at most this size. Lz77Matcher.Compress relies on
        /// that: after it keeps only the last 32768 bytes, its 65536-byte window has room for the
        /// chunk.
        /// </summary>
        private const int MaxBlockSize = 32768;

        private Stream baseStream;
        /// <summary>
        /// When true, disposing still writes the final block but leaves baseStream open.
        /// </summary>
        private bool leaveOpen;
        /// <summary>
        /// Cleared by Dispose. EnsureOpen then makes Write and Flush throw
        /// InvalidOperationException.
        /// </summary>
        private bool isOpen;
        private BlockEncoder encoder;
        private byte[] blockBuffer;
        /// <summary>
        /// Count of valid bytes at the front of blockBuffer. It stays below BufferSize between
        /// calls, because reaching it triggers FlushBuffer.
        /// </summary>
        private int bufferCount;

        public Stream BaseStream
        {
            get { return baseStream; }
        }

        public DeflateOutputStream(Stream stream) : this(stream, false)
        {
        }

        public DeflateOutputStream(Stream stream, bool leaveOpen)
        {
            baseStream = stream;
            this.leaveOpen = leaveOpen;
            isOpen = true;
            blockBuffer = new byte[BufferSize];
            // The encoder writes straight to the base stream. blockBuffer sits only in front of
            // the encoder, not in front of the stream.
            encoder = new BlockEncoder(stream);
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
            get { return 0L; }
        }

        public override long Position
        {
            get { return 0L; }
            set
            {
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return 0L;
        }

        public override void SetLength(long value)
        {
        }

        private void EnsureOpen()
        {
            if (!isOpen)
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
            // Buffered bytes are compressed first, so output keeps input order and the buffer has
            // room. Example: 5000 buffered plus a 4000-byte write gives 9000 > 8192, so the 5000
            // become one block and the 4000 are buffered.
            if (bufferCount + count > BufferSize)
            {
                FlushBuffer();
            }
            // Large writes bypass the buffer. When count is at least 8192, any buffered bytes were
            // already flushed above, so order holds. Example: 70000 bytes become chunks of 32768,
            // 32768 and 4464.
            if (count >= BufferSize)
            {
                int written = 0;
                // The strict > leaves the last chunk between 1 and 32768 bytes. A write of exactly
                // 65536 gives two full chunks.
                for (; count - written > MaxBlockSize; written += MaxBlockSize)
                {
                    encoder.WriteCompressed(buffer, offset + written, MaxBlockSize, false);
                }
                encoder.WriteCompressed(buffer, offset + written, count - written, false);
                return;
            }
            Array.Copy(buffer, offset, blockBuffer, bufferCount, count);
            bufferCount += count;
            // A buffer filled exactly is compressed right away rather than waiting for the next
            // write.
            if (bufferCount == BufferSize)
            {
                FlushBuffer();
            }
        }

        /// <summary>
        /// Writes the buffered bytes as one non-final block and empties the buffer. Does nothing
        /// when the buffer is empty.
        /// </summary>
        private void FlushBuffer()
        {
            if (bufferCount > 0)
            {
                encoder.WriteCompressed(blockBuffer, 0, bufferCount, false);
                bufferCount = 0;
            }
        }

        public override void Flush()
        {
            EnsureOpen();
            if (bufferCount > 0)
            {
                FlushBuffer();
            }
            // Writes an empty non-final block: its header, byte-alignment padding and a 16-bit
            // value. All bits written so far therefore leave BitWriter before the base stream is
            // flushed.
            encoder.WriteBlockEnd(true, false);
            BaseStream.Flush();
        }

        /// <summary>
        /// Ends the output with the only block whose final bit is set. Leftover buffered bytes
        /// become that block; otherwise an empty block is written.
        /// </summary>
        private void Finish()
        {
            if (bufferCount > 0)
            {
                encoder.WriteCompressed(blockBuffer, 0, bufferCount, true);
                return;
            }
            // With nothing buffered, the final block holds only the code at c.ag[256], and the bit
            // buffer is padded out to the stream.
            encoder.WriteBlockEnd(false, true);
        }

        // Close() and the public Dispose() end here too, so that they finish the stream
        public override void Close()
        {
            ((IDisposable)this).Dispose();
        }

        void IDisposable.Dispose()
        {
            // A second Close or Dispose skips finishing and only reaches base.Close.
            if (isOpen)
            {
                Finish();
                blockBuffer = null;
                encoder = null;
                if (!leaveOpen)
                {
                    // The base stream is closed after Finish, because Finish writes the last bytes
                    // into it.
                    baseStream.Close();
                    baseStream = null;
                }
                isOpen = false;
            }
            base.Close();
        }
    }

    public sealed class BlockEncoder
    {
        private Stream outputStream;
        private BitWriter writer;
        private Lz77Matcher matcher;

        /// <summary>
        /// The five header fields are static and shared by every encoder. -1 means unset: the
        /// getter then returns its built-in value, and assigning -1 restores that value.
        /// </summary>
        private static int headerBits = -1;
        private static int headerCheck = -1;
        private static int staticBlockType = -1;
        private static int dynamicBlockType = -1;
        private static int storedBlockType = -1;

        public Stream OutputStream
        {
            get { return outputStream; }
        }

        public static int HeaderBits
        {
            get
            {
                if (headerBits == -1)
                {
                    return 3;
                }
                return headerBits;
            }
            set { headerBits = value; }
        }

        public static int HeaderCheck
        {
            get
            {
                if (headerCheck == -1)
                {
                    return 60892;
                }
                return headerCheck;
            }
            set { headerCheck = value; }
        }

        public static int StaticBlockType
        {
            get
            {
                if (staticBlockType == -1)
                {
                    return 1;
                }
                return staticBlockType;
            }
            set { staticBlockType = value; }
        }

        public static int DynamicBlockType
        {
            get
            {
                if (dynamicBlockType == -1)
                {
                    return 4;
                }
                return dynamicBlockType;
            }
            set { dynamicBlockType = value; }
        }

        public static int StoredBlockType
        {
            get
            {
                if (storedBlockType == -1)
                {
                    return 2;
                }
                return storedBlockType;
            }
            set { storedBlockType = value; }
        }

        /// <summary>
        /// Each encoder owns one BitWriter and one matcher on the same stream. Matcher history
        /// carries across WriteCompressed calls until ResetMatcher.
        /// </summary>
        public BlockEncoder(Stream stream)
        {
            outputStream = stream;
            writer = new BitWriter(stream);
            matcher = new Lz77Matcher();
        }

        /// <summary>
        /// Symbols hold one entry per literal or end marker (value ≤ 256). A match takes four
        /// entries: length code, length extra value, distance code and distance extra value.
        /// extraBits holds two entries per match. Example: [65, 257, 0, 3, 1, 256] counts literal
        /// 65, code 257, distance code 3 and the end marker, and adds both extra-bit widths of the
        /// match.
        /// </summary>
        internal void CountFrequencies(SymbolBlock block, out int[] literalFrequencies, out int[] distanceFrequencies, out int extraBitCount)
        {
            literalFrequencies = new int[286];
            distanceFrequencies = new int[30];
            extraBitCount = 0;
            int index = 0;
            int extraIndex = 0;
            while (index < block.symbols.a_)
            {
                ushort symbol = (ushort)block.symbols[index];
                if (symbol <= 256)
                {
                    literalFrequencies[symbol]++;
                    index++;
                }
                else
                {
                    literalFrequencies[symbol]++;
                    distanceFrequencies[(ushort)block.symbols[index + 2]]++;
                    index += 4;
                    extraBitCount = extraBitCount + (block.extraBits[extraIndex] + block.extraBits[extraIndex + 1]);
                    extraIndex += 2;
                }
            }
        }

        /// <summary>
        /// Writes a block with no data. stored picks the header with a 16-bit value; otherwise the
        /// header is followed by the code at c.ag[256].
        /// </summary>
        public void WriteBlockEnd(bool stored, bool final)
        {
            writer.WriteBit(final);
            if (stored)
            {
                writer.WriteBits(StaticBlockType, HeaderBits);
                writer.FlushBits();
                // This is the value WriteStored writes for a count of zero; no data bytes follow.
                writer.WriteBits(0 ^ HeaderCheck, 16);
            }
            else
            {
                writer.WriteBits(DynamicBlockType, HeaderBits);
                HuffmanCode endCode = global::c.ag[256];
                writer.WriteReversed(endCode.Code, endCode.Length);
            }
            // Only the final block pads to a byte boundary here, so a non-final block's trailing
            // bits wait in the bit buffer for the next block.
            if (final)
            {
                writer.FlushBits();
            }
        }

        /// <summary>
        /// FlushBits puts the 16-bit value on a byte boundary. A 16-bit write from a boundary
        /// leaves the bit buffer empty, so WriteRaw's direct stream write follows it with no bits
        /// lost.
        /// </summary>
        public void WriteStored(byte[] data, int offset, int count, bool final)
        {
            writer.WriteBit(final);
            writer.WriteBits(StaticBlockType, HeaderBits);
            writer.FlushBits();
            int check = count ^ HeaderCheck;
            writer.WriteBits((ushort)check, 16);
            WriteRaw(data, offset, count);
        }

        /// <summary>
        /// Compresses the chunk into symbols, counts them, and estimates bit costs for the raw,
        /// fixed-table and own-table forms. It then writes one form, with the final bit first.
        /// </summary>
        public void WriteCompressed(byte[] data, int offset, int count, bool final)
        {
            SymbolBlock block = matcher.Compress(data, offset, count);
            block.AddEndOfBlock();
            int[] literalFrequencies;
            int[] distanceFrequencies;
            int extraBitCount;
            CountFrequencies(block, out literalFrequencies, out distanceFrequencies, out extraBitCount);
            int[] literalLengths = global::c.l(literalFrequencies);
            int[] distanceLengths = global::c.l(distanceFrequencies);
            // Raw cost is the data bytes plus four more bytes, in bits. Example: count 100 gives
            // 832 before padding.
            int storedCost = (4 + count) * 8;
            // FreeBits is the number of unused bits in the partly filled byte. Three more header
            // bits either fit, leaving FreeBits - 3 padding bits, or spill into a new byte,
            // leaving 5 + FreeBits. Example: FreeBits 1 gives 6 padding bits; FreeBits 5 gives 2.
            if (writer.FreeBits < 3)
            {
                storedCost += 5 + writer.FreeBits;
            }
            else
            {
                storedCost += writer.FreeBits - 3;
            }
            // Both estimates add extraBitCount, the match extra bits counted above. The header of
            // the own-table form is left out here.
            int dynamicCost = global::c.a(literalLengths, literalFrequencies) + global::c.a(distanceLengths, distanceFrequencies) + extraBitCount;
            int staticCost = global::c.b(literalFrequencies, distanceFrequencies) + extraBitCount;
            // The own-table form is ruled out when the fixed form or the raw form already costs no
            // more than its body alone.
            bool skipDynamic = staticCost <= dynamicCost || !(storedCost > dynamicCost);
            if (!skipDynamic)
            {
                // The header cost is computed only when the own-table form beats both others
                // without it.
                int fullDynamicCost = dynamicCost + DynamicHeaderCost(literalLengths, distanceLengths);
                skipDynamic = staticCost <= fullDynamicCost || !(storedCost > fullDynamicCost);
            }
            bool storedIsSmaller = storedCost < staticCost;
            writer.WriteBit(final);
            // The raw form is chosen only when it is cheaper than the fixed form and the own-table
            // form was ruled out. Otherwise the fixed form wins if the own-table form was ruled
            // out, and the own-table form wins if it was not.
            if (storedIsSmaller && skipDynamic)
            {
                writer.WriteBits(StaticBlockType, HeaderBits);
                writer.FlushBits();
                int check = count ^ HeaderCheck;
                writer.WriteBits(check, 16);
                // Already aligned after the 16-bit write, so this adds nothing; WriteRaw then
                // follows directly.
                writer.FlushBits();
                WriteRaw(data, offset, count);
            }
            else
            {
                HuffmanCode[] literalCodes;
                HuffmanCode[] distanceCodes;
                if (skipDynamic)
                {
                    writer.WriteBits(DynamicBlockType, HeaderBits);
                    literalCodes = global::c.ag;
                    distanceCodes = global::c.ah;
                }
                else
                {
                    writer.WriteBits(StoredBlockType, HeaderBits);
                    WriteDynamicHeader(literalLengths, distanceLengths);
                    literalCodes = global::c.ao(literalLengths);
                    distanceCodes = global::c.ao(distanceLengths);
                }
                WriteSymbols(block, literalCodes, distanceCodes);
            }
            if (final)
            {
                writer.FlushBits();
            }
        }

        public void ResetMatcher()
        {
            matcher = new Lz77Matcher();
        }

        /// <summary>
        /// Emits each symbol with its code from the given tables. A match emits its length code,
        /// optional extra bits, distance code and optional extra bits, keeping the four-entry and
        /// two-entry layout that AddMatch writes.
        /// </summary>
        private void WriteSymbols(SymbolBlock block, HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes)
        {
            int index = 0;
            int extraIndex = 0;
            while (index < block.symbols.a_)
            {
                int symbol = (ushort)block.symbols[index];
                if (symbol <= 256)
                {
                    HuffmanCode literal = literalCodes[symbol];
                    writer.WriteReversed(literal.Code, literal.Length);
                    index++;
                }
                else
                {
                    HuffmanCode code = literalCodes[symbol];
                    writer.WriteReversed(code.Code, code.Length);
                    // An extra value is written only when its bit width is above zero; a zero
                    // width writes nothing.
                    if (block.extraBits[extraIndex] > 0)
                    {
                        writer.WriteBits((ushort)block.symbols[index + 1], block.extraBits[extraIndex]);
                    }
                    index += 2;
                    extraIndex++;
                    code = distanceCodes[(ushort)block.symbols[index]];
                    writer.WriteReversed(code.Code, code.Length);
                    if (block.extraBits[extraIndex] > 0)
                    {
                        writer.WriteBits((ushort)block.symbols[index + 1], block.extraBits[extraIndex]);
                    }
                    index += 2;
                    extraIndex++;
                }
            }
        }

        /// <summary>
        /// Bypasses BitWriter, so callers must leave the bit buffer empty first, or the buffered
        /// bits would land after these bytes.
        /// </summary>
        private void WriteRaw(byte[] data, int offset, int count)
        {
            OutputStream.Write(data, offset, count);
        }

        /// <summary>
        /// Writes the header that describes the block's own tables. Both length arrays are trimmed
        /// of trailing zeros and joined into one array, which c.n encodes.
        /// </summary>
        private void WriteDynamicHeader(int[] literalLengths, int[] distanceLengths)
        {
            int[] lengthFrequencies = new int[19];
            int literalCount = 286;
            // At least 257 literal lengths and 1 distance length are kept. Example: nonzero
            // lengths up to index 259 leave literalCount 260.
            for (; literalCount > 257 && literalLengths[literalCount - 1] == 0; literalCount--)
            {
            }
            int distanceCount = 30;
            for (; distanceCount > 1 && distanceLengths[distanceCount - 1] == 0; distanceCount--)
            {
            }
            int[] allLengths = new int[literalCount + distanceCount];
            Array.Copy(literalLengths, 0, allLengths, 0, literalCount);
            Array.Copy(distanceLengths, 0, allLengths, literalCount, distanceCount);
            int[] encodedLengths = global::c.n(allLengths, 0, allLengths.Length);
            // Entries of 16 or more are followed by an extra value, which the index skip keeps out
            // of the frequency count.
            for (int index = 0; index < encodedLengths.Length; index++)
            {
                lengthFrequencies[encodedLengths[index]]++;
                if (encodedLengths[index] >= 16)
                {
                    index++;
                }
            }
            int[] codeLengthLengths = global::c.k(lengthFrequencies, 7);
            int[] codeLengthOrder = global::c.aj;
            int codeLengthCount = 19;
            // Trailing zero entries are dropped in c.aj order, keeping at least 4.
            for (; codeLengthCount > 4 && codeLengthLengths[codeLengthOrder[codeLengthCount - 1]] == 0; codeLengthCount--)
            {
            }
            // Each count is stored minus its minimum. Example: literalCount 260, distanceCount 30
            // and codeLengthCount 15 write 3, 29 and 11.
            int literalHeader = literalCount - 257;
            int distanceHeader = distanceCount - 1;
            int codeLengthHeader = codeLengthCount - 4;
            HuffmanCode[] codeLengthCodes = global::c.ao(codeLengthLengths);
            writer.WriteBits(literalHeader, 5);
            writer.WriteBits(distanceHeader, 5);
            writer.WriteBits(codeLengthHeader, 4);
            for (int index = 0; index < codeLengthCount; index++)
            {
                writer.WriteBits(codeLengthLengths[codeLengthOrder[index]], 3);
            }
            for (int index = 0; index < encodedLengths.Length; index++)
            {
                int symbol = encodedLengths[index];
                HuffmanCode code = codeLengthCodes[symbol];
                writer.WriteReversed(code.Code, code.Length);
                if (symbol >= 16)
                {
                    index++;
                    // The entry after a symbol of 16 or more is its extra value; c.m(symbol) gives
                    // its bit width.
                    writer.WriteBits(encodedLengths[index], global::c.m(symbol));
                }
            }
        }

        /// <summary>
        /// Estimates the bit size of WriteDynamicHeader's output, for WriteCompressed's choice
        /// only. It encodes the literal and distance arrays separately and builds the lengths with
        /// c.l, so the estimate can differ from what is written.
        /// </summary>
        private int DynamicHeaderCost(int[] literalLengths, int[] distanceLengths)
        {
            int[] lengthFrequencies = new int[19];
            int extraBitCount = 0;
            int literalCount = 286;
            for (; literalCount > 257 && literalLengths[literalCount - 1] == 0; literalCount--)
            {
            }
            int[] encodedLiterals = global::c.n(literalLengths, 0, literalCount);
            for (int index = 0; index < encodedLiterals.Length; index++)
            {
                lengthFrequencies[encodedLiterals[index]]++;
                if (encodedLiterals[index] >= 16)
                {
                    extraBitCount += global::c.m(encodedLiterals[index]);
                    index++;
                }
            }
            int distanceCount = 30;
            for (; distanceCount > 1 && distanceLengths[distanceCount - 1] == 0; distanceCount--)
            {
            }
            int[] encodedDistances = global::c.n(distanceLengths, 0, distanceCount);
            for (int index = 0; index < encodedDistances.Length; index++)
            {
                lengthFrequencies[encodedDistances[index]]++;
                if (encodedDistances[index] >= 16)
                {
                    extraBitCount += global::c.m(encodedDistances[index]);
                    index++;
                }
            }
            int[] codeLengthLengths = global::c.l(lengthFrequencies);
            int codeLengthCost = global::c.a(lengthFrequencies, codeLengthLengths);
            int[] codeLengthOrder = global::c.aj;
            int codeLengthCount = 19;
            for (; codeLengthCount > 4 && codeLengthLengths[codeLengthOrder[codeLengthCount - 1]] == 0; codeLengthCount--)
            {
            }
            int codeLengthHeader = codeLengthCount - 4;
            // 14 is the 5 + 5 + 4 bits of the three count fields, and 3 bits go to each kept
            // code-length entry. Example: codeLengthCount 15 gives 59 bits before codeLengthCost
            // and extra bits.
            return 14 + (codeLengthHeader + 4) * 3 + codeLengthCost + extraBitCount;
        }
    }

    /// <summary>
    /// Search limits for Lz77Matcher. GoodLength quarters the remaining chain budget once a match
    /// reaches it. MaxLazy bounds when the next position is tried. NiceLength ends the search
    /// early, and zero turns matching off. MaxChain caps the candidates examined.
    /// </summary>
    private sealed class CompressionSettings
    {
        public static readonly CompressionSettings Default;

        public int GoodLength;
        public int MaxLazy;
        public int NiceLength;
        public int MaxChain;

        static CompressionSettings()
        {
            CompressionSettings settings = new CompressionSettings();
            settings.GoodLength = 8;
            settings.MaxLazy = 32;
            settings.NiceLength = 128;
            settings.MaxChain = 256;
            Default = settings;
        }

        public CompressionSettings()
        {
        }
    }

    /// <summary>
    /// Finds earlier repeats of each chunk within the last 32768 bytes of input seen since
    /// construction.
    /// </summary>
    private sealed class Lz77Matcher
    {
        private const int MinMatch = 3;
        private const int MaxMatch = 258;
        private const int WindowSize = 32768;

        private SlidingWindow window;
        private HashChain hashChain;
        private CompressionSettings settings;
        /// <summary>
        /// Window index up to which positions were inserted into hashChain. Bytes beyond it were
        /// emitted as literals without hashing.
        /// </summary>
        private int hashedUpTo;

        internal CompressionSettings Configuration
        {
            get { return settings; }
        }

        internal Lz77Matcher() : this(CompressionSettings.Default)
        {
        }

        internal Lz77Matcher(CompressionSettings settings)
        {
            this.settings = settings;
            // The window holds 65536 bytes: 32768 of history plus up to 32768 new bytes per call.
            window = new SlidingWindow(65536);
            hashChain = new HashChain(WindowSize);
            hashedUpTo = 0;
        }

        public SymbolBlock Compress(byte[] data, int offset, int count)
        {
            if (window.Filled + count > window.Capacity)
            {
                // Keeps only the last 32768 bytes. Example: 60000 filled and 8192 incoming gives
                // 68192 > 65536, so 27232 bytes are dropped.
                int discard = window.Filled - WindowSize;
                window.Discard(discard);
                // hashedUpTo moves with the window. Discarded positions that were never hashed are
                // skipped in the chain, so its position counter keeps pace with the data.
                if (hashedUpTo >= discard)
                {
                    hashedUpTo -= discard;
                }
                else
                {
                    hashChain.Skip(discard - hashedUpTo);
                    hashedUpTo = 0;
                }
            }
            int start = window.Filled;
            window.Append(data, offset, count);
            if (hashedUpTo < start)
            {
                // Bytes left unhashed at the end of the previous chunk are inserted only now.
                // Their hash reads two bytes ahead, which exist only after Append.
                hashChain.InsertRange(window.Storage, hashedUpTo, start - hashedUpTo);
            }
            if (Configuration.NiceLength > 0)
            {
                return CompressLazy(hashChain, window.Storage, start, count, out hashedUpTo);
            }
            else
            {
                return CompressLiterals(window.Storage, start, count);
            }
        }

        /// <summary>
        /// Used when NiceLength is 0: every byte becomes a literal and the chain is left untouched.
        /// </summary>
        private SymbolBlock CompressLiterals(byte[] data, int start, int count)
        {
            SymbolBlock block = new SymbolBlock();
            for (int index = 0; index < count; index++)
            {
                block.AddLiteral(data[start + index]);
            }
            return block;
        }

        /// <summary>
        /// Greedy matching with one step of lookahead. chain.position must equal start + position
        /// at each Find, so every consumed byte is either inserted or skipped.
        /// </summary>
        private SymbolBlock CompressLazy(HashChain chain, byte[] data, int start, int count, out int hashedEnd)
        {
            SymbolBlock block = new SymbolBlock();
            Match? pendingMatch = null;
            int position = 0;
            // Hashing reads three bytes, so the last two bytes of the chunk are never looked up.
            while (position < count - 2)
            {
                HashChain.Candidate candidate = chain.Find(data, start + position);
                if (candidate != null)
                {
                    Match match;
                    // A match found by lookahead at the previous position is reused, not searched
                    // again.
                    if (pendingMatch != null)
                    {
                        match = pendingMatch.Value;
                        pendingMatch = null;
                    }
                    else
                    {
                        match = FindMatch(data, start, count, position, candidate, MinMatch);
                    }
                    bool useMatch = match.Length2 >= MinMatch;
                    // A match shorter than MaxLazy is deferred if the next position has a longer
                    // one. The current byte then becomes a literal, and the longer match is taken
                    // on the next pass.
                    if (useMatch && position < count - 3 && match.Length2 < settings.MaxLazy)
                    {
                        HashChain.Candidate nextCandidate = chain.Find(data, start + position + 1);
                        if (nextCandidate != null)
                        {
                            Match nextMatch = FindMatch(data, start, count, position + 1, nextCandidate, match.Length2 + 1);
                            if (nextMatch.Length2 > match.Length2)
                            {
                                pendingMatch = nextMatch;
                                useMatch = false;
                            }
                        }
                    }
                    if (useMatch)
                    {
                        // match.Distance is a matched position, so the difference is the backward
                        // gap. Example: position 100 matching 40 gives distance 60.
                        block.AddMatch(position - match.Distance, match.Length2);
                        chain.Insert(data, start + position);
                        position += match.Length2;
                        // Only the match's first position is hashed. Skipping the rest keeps the
                        // chain counter aligned, though those positions cannot be found later.
                        chain.Skip(match.Length2 - 1);
                    }
                    else
                    {
                        block.AddLiteral(data[start + position]);
                        chain.Insert(data, start + position);
                        position++;
                    }
                }
                else
                {
                    block.AddLiteral(data[start + position]);
                    chain.Insert(data, start + position);
                    position++;
                }
            }
            // Bytes from here to the end are literals not yet in the chain; the next Compress
            // inserts them.
            hashedEnd = start + position;
            for (; position < count; position++)
            {
                block.AddLiteral(data[start + position]);
            }
            return block;
        }

        /// <summary>
        /// Walks the chain from the nearest candidate outward and keeps the longest match. The
        /// returned length can be below MinMatch, which callers treat as no match.
        /// </summary>
        private Match FindMatch(byte[] data, int start, int count, int position, HashChain.Candidate candidate, int minLength)
        {
            int maxChain = settings.MaxChain;
            int bestLength = 0;
            int bestPosition = -1;
            int chainCount = 0;
            // A candidate must first match at checkIndex, the byte just past the best length so
            // far, before a full comparison. Example: minLength 3 checks byte 2 first.
            int checkIndex = minLength - 1;
            int current = start + position;
            while (candidate.MoveNext())
            {
                int length = 0;
                int matchPosition = position - candidate.Distance;
                // If that byte lies past the chunk, no candidate can beat the current best.
                if (position + checkIndex >= count)
                {
                    break;
                }
                int previous = start + matchPosition;
                if (data[previous + checkIndex] == data[current + checkIndex])
                {
                    // Match length is capped at 258 and at the end of the chunk, so it never reads
                    // new data beyond count.
                    for (; length < MaxMatch && (position + length < count && data[previous + length] == data[current + length]); length++)
                    {
                    }
                    if (length >= bestLength)
                    {
                        bestLength = length;
                        checkIndex = length;
                        bestPosition = matchPosition;
                        if (bestLength >= settings.NiceLength)
                        {
                            break;
                        }
                    }
                    if (bestLength >= settings.GoodLength)
                    {
                        // The shift applies again at each later matching candidate. Example: 256
                        // becomes 64 and then 16.
                        maxChain >>= 2;
                    }
                }
                if (++chainCount >= maxChain)
                {
                    break;
                }
            }
            // Distance is -1 when nothing matched, with Length2 0.
            return new Match { Length2 = bestLength, Distance = bestPosition };
        }

        private struct Match
        {
            public int Distance;
            public int Length2;
        }
    }

    /// <summary>
    /// Maps three-byte hashes to recent positions. Each position's slot stores the gap back to the
    /// previous position with the same hash, giving a chain through the last windowSize positions.
    /// </summary>
    private sealed class HashChain
    {
        /// <summary>
        /// Marks a hash bucket with no recorded position.
        /// </summary>
        private const int EmptyHead = 65535;

        private int windowSize;
        /// <summary>
        /// Ring buffer indexed by position % windowSize. 0 ends a chain.
        /// </summary>
        private ushort[] links;
        private int[] heads;
        /// <summary>
        /// Counts inserted and skipped positions; Find and Insert measure gaps from it.
        /// </summary>
        private int position;

        internal HashChain(int size)
        {
            windowSize = size;
            links = new ushort[windowSize];
            heads = new int[256];
            for (int index = 0; index < 256; index++)
            {
                heads[index] = EmptyHead;
            }
        }

        /// <summary>
        /// Returns null when the bucket is empty or its newest position is more than windowSize
        /// back.
        /// </summary>
        internal Candidate Find(byte[] data, int offset)
        {
            int hash = Hash(data, offset);
            if (heads[hash] == EmptyHead || position - heads[hash] > windowSize)
            {
                return null;
            }
            return new Candidate(this, position - heads[hash]);
        }

        internal void Insert(byte[] data, int offset)
        {
            int hash = Hash(data, offset);
            int slot = position % windowSize;
            // A link is recorded only when the previous same-hash position is less than windowSize
            // back. Older positions would share a reused ring slot.
            if (heads[hash] == EmptyHead || position - heads[hash] >= windowSize)
            {
                links[slot] = 0;
            }
            else
            {
                links[slot] = (ushort)(position - heads[hash]);
            }
            heads[hash] = position;
            // Rebases positions before they grow large, by a multiple of windowSize so each slot
            // index stays the same. Example: at 16777216 with size 32768, the shift is 16744448
            // and position becomes 32768. Older heads drop to 0.
            if (++position >= 16777216)
            {
                int shift = position - windowSize;
                shift -= shift % windowSize;
                for (int index = 0; index < heads.Length; index++)
                {
                    if (heads[index] >= shift)
                    {
                        heads[index] -= shift;
                    }
                    else
                    {
                        heads[index] = 0;
                    }
                }
                position -= shift;
            }
        }

        internal void InsertRange(byte[] data, int offset, int count)
        {
            for (int index = 0; index < count; index++)
            {
                Insert(data, offset + index);
            }
        }

        /// <summary>
        /// Advances without writing links. Skipped positions cannot be found, but gaps to later
        /// positions stay correct.
        /// </summary>
        internal void Skip(int count)
        {
            position += count;
        }

        /// <summary>
        /// Sum of three bytes truncated to a byte, giving 256 buckets to match heads. offset + 2
        /// must lie inside data.
        /// </summary>
        private static int Hash(byte[] data, int offset)
        {
            return (byte)(data[offset] + data[offset + 1] + data[offset + 2]);
        }

        internal sealed class Candidate
        {
            private HashChain owner;
            private int distance;
            private int state;

            internal int Distance
            {
                get { return distance; }
            }

            internal Candidate(HashChain owner, int distance)
            {
                this.owner = owner;
                this.distance = distance;
            }

            /// <summary>
            /// The first call yields the head distance. Later calls add the link stored at that
            /// position's slot, until a zero link or a distance past windowSize sets state 2 for
            /// good. Example: position 1000 and distance 10 read slot 990; a link of 25 gives
            /// distance 35.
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
                ushort link = owner.links[(owner.position - distance) % owner.windowSize];
                if (link != 0)
                {
                    distance += link;
                    if (distance <= owner.windowSize)
                    {
                        return true;
                    }
                }
                state = 2;
                return false;
            }
        }
    }

    /// <summary>
    /// Fixed-size byte store filled from the front. Discarding shifts the kept tail to index 0.
    /// </summary>
    private sealed class SlidingWindow
    {
        private int capacity;
        private byte[] storage;
        private int filled;

        public byte[] Storage
        {
            get { return storage; }
        }

        public int Capacity
        {
            get { return capacity; }
        }

        public int Filled
        {
            get { return filled; }
        }

        public SlidingWindow(int size)
        {
            capacity = size;
            storage = new byte[size];
            filled = 0;
        }

        public void Append(byte[] data, int offset, int count)
        {
            // No room check; Compress discards first so filled + count stays within capacity.
            Array.Copy(data, offset, storage, filled, count);
            filled += count;
        }

        public void Discard(int count)
        {
            // Keeps the last Filled - count bytes, moved to index 0.
            Array.Copy(storage, count, storage, 0, Filled - count);
            filled -= count;
        }
    }

    public sealed class SymbolBlock
    {
        /// <summary>
        /// Counts input bytes covered: one per literal and the full length per match.
        /// </summary>
        internal int symbolCount;
        internal global::d symbols = new global::d();
        internal global::d extraBits = new global::d();

        public SymbolBlock()
        {
        }

        public void AddLiteral(byte value)
        {
            symbols.a(value);
            symbolCount++;
        }

        /// <summary>
        /// Appends four symbol entries (length code, length extra value, distance code, distance
        /// extra value) and two bit widths. CountFrequencies and WriteSymbols read this layout.
        /// </summary>
        public void AddMatch(int distance, int length)
        {
            int lengthCode, lengthExtra, lengthExtraBits;
            global::c.i(length, out lengthCode, out lengthExtra, out lengthExtraBits);
            int distanceCode, distanceExtra, distanceExtraBits;
            global::c.j(distance, out distanceCode, out distanceExtra, out distanceExtraBits);
            symbols.a((ushort)lengthCode);
            symbols.a((ushort)lengthExtra);
            extraBits.a((byte)lengthExtraBits);
            symbols.a((ushort)distanceCode);
            symbols.a((ushort)distanceExtra);
            extraBits.a((byte)distanceExtraBits);
            symbolCount += length;
        }

        /// <summary>
        /// Value 256 takes one entry with no extra bits, so the readers treat it like a literal.
        /// </summary>
        internal void AddEndOfBlock()
        {
            symbols.a(256);
        }
    }

    /// <summary>
    /// Packs bits least significant first into bytes and writes each completed byte to the stream.
    /// Fewer than 8 bits remain buffered between calls.
    /// </summary>
    private sealed class BitWriter
    {
        private uint bitBuffer;
        private int bitCount;
        private Stream stream;

        internal Stream OutputStream
        {
            get { return stream; }
        }

        internal int FreeBits
        {
            // Unused bits in the partly filled byte. Example: 3 buffered bits give (32 - 3) % 8 =
            // 5; an empty buffer gives 0.
            get { return (32 - bitCount) % 8; }
        }

        internal BitWriter(Stream stream)
        {
            this.stream = stream;
        }

        internal void WriteBit(bool value)
        {
            WriteBits(value ? 1 : 0, 1);
        }

        internal void WriteBits(int value, int length)
        {
            // The checked cast throws OverflowException for a negative value. value must fit in
            // length bits, because higher bits are not masked and would enter later output.
            uint bits = bitBuffer | checked((uint)value) << bitCount;
            int count = bitCount + length;
            for (; count >= 8; count -= 8)
            {
                OutputStream.WriteByte((byte)bits);
                bits >>= 8;
            }
            bitBuffer = bits;
            bitCount = count;
        }

        /// <summary>
        /// Reverses the low length bits before writing. Example: value 6 (110) with length 3
        /// becomes 3 (011).
        /// </summary>
        internal void WriteReversed(int value, int length)
        {
            int reversed = 0;
            for (int index = length - 1; index >= 0; index--)
            {
                reversed <<= 1;
                reversed |= value & 1;
                value >>= 1;
            }
            WriteBits(reversed, length);
        }

        /// <summary>
        /// Writes the partial byte with zero padding above the used bits, leaving the writer
        /// byte-aligned.
        /// </summary>
        internal void FlushBits()
        {
            if (bitCount > 0)
            {
                OutputStream.WriteByte((byte)bitBuffer);
                bitBuffer = 0u;
                bitCount = 0;
            }
        }
    }
}
