/*
 * Builds replay files in temporary files and runs Program.Main on them with the console captured,
 * then checks the printed header, the unpacked bytes and the errors. WriteReplay lays out the
 * file, TextData or seeded random bytes give the payload, and Run swaps standard output and error
 * around one call to Main.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace W3Unpacker.Tests
{
    // One class, so the tests that swap the console never run at the same time.
    public class W3PackedFileTests
    {
        /// <summary>
        /// ShowsTheHeader expects this product value to be printed as W3XP.
        /// </summary>
        private const uint ID_W3XP = 0x57335850;

        #region Helpers
        // Writes a replay the way W3PackedFile reads it: signature, header, sub-header, then per
        // block its sizes, four unused bytes and the zlib data of 8192 bytes, the last padded.
        private static string WriteReplay(byte[] data, uint subHeaderVersion, uint product, CompressionLevel level)
        {
            MemoryStream blocks = new MemoryStream();
            BinaryWriter blockWriter = new BinaryWriter(blocks);
            int blocksCount = 0;
            // Data is cut into 8192-byte blocks: 20000 bytes give offsets 0, 8192 and 16384, so
            // three blocks, the last holding 3616 bytes plus zero padding.
            for (int offset = 0; offset < data.Length; offset += 8192)
            {
                byte[] block = new byte[8192];
                Array.Copy(data, offset, block, 0, Math.Min(8192, data.Length - offset));
                MemoryStream zlib = new MemoryStream();
                // Disposing the ZLibStream writes the final deflate data and the checksum, so
                // ToArray must come after the using.
                using (ZLibStream compressor = new ZLibStream(zlib, level))
                    compressor.Write(block, 0, block.Length);
                byte[] packed = zlib.ToArray();
                // Each block header is the packed size, the unpacked size 8192 and four zero
                // bytes, eight bytes in all.
                blockWriter.Write((ushort)packed.Length);
                blockWriter.Write((ushort)8192);
                blockWriter.Write(0u);
                blockWriter.Write(packed);
                blocksCount++;
            }

            // The 28-byte signature plus five uints gives 48; version 0 adds two ushorts for 52,
            // and version 1 adds four uints and two ushorts for 68.
            uint headerSize = subHeaderVersion == 0 ? 52u : 68u;
            string path = Path.GetTempFileName();
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("Warcraft III recorded game\x1A\0"));
                writer.Write(headerSize);
                // Header size plus all block bytes equals the file length, which ShowsTheHeader
                // expects as the compressed size.
                writer.Write(headerSize + (uint)blocks.Length);
                writer.Write(subHeaderVersion);
                // This is the true data length, not blocks times 8192, so the tests expect
                // unpacked output to end here and not at the padded end of the last block.
                writer.Write(data.Length);
                writer.Write(blocksCount);
                if (subHeaderVersion == 0)
                {
                    writer.Write((ushort)1);
                    writer.Write((ushort)3);
                }
                else
                {
                    writer.Write(product);
                    // The test expects 26 to be shown as version 1.26 and the following 6059 as
                    // the build.
                    writer.Write(26);
                    writer.Write((ushort)6059);
                    writer.Write((ushort)0x8000);
                    writer.Write(754321u);
                    writer.Write(0xCAFEBABEu);
                }
                writer.Write(blocks.ToArray());
            }
            return path;
        }

        /// <summary>
        /// The writers are restored in finally, so a throwing Main cannot leave later tests writing
        /// into this call's StringWriters; the out values are set there too, so they are filled on
        /// every return path.
        /// </summary>
        private static int Run(out string output, out string errors, params string[] args)
        {
            StringWriter outWriter = new StringWriter(), errorWriter = new StringWriter();
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            Console.SetOut(outWriter);
            Console.SetError(errorWriter);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = outWriter.ToString();
                errors = errorWriter.ToString();
            }
        }

        /// <summary>
        /// Repeats a to z, which compresses well in the default tests.
        /// </summary>
        private static byte[] TextData(int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)('a' + i % 26);
            return data;
        }
        #endregion

        #region Jobs
        [Fact]
        public void ShowsTheHeader()
        {
            string replay = WriteReplay(TextData(100), 1, ID_W3XP, CompressionLevel.Optimal);

            int exitCode = Run(out string output, out _, replay);

            Assert.Equal(0, exitCode);
            Assert.Equal(string.Join(Environment.NewLine, "Product: W3XP", "Version: 1.26", "Build: 6059",
                "Duration: 754321 ms", "Header CRC32: CAFEBABE", "Compressed size: " + new FileInfo(replay).Length,
                "Uncompressed size: 100", "Blocks: 1", ""), output);
        }

        [Fact]
        public void UnpacksTheBlocksIntoTheOutputFile()
        {
            byte[] data = TextData(20000);
            string replay = WriteReplay(data, 1, ID_W3XP, CompressionLevel.Optimal);
            string target = Path.GetTempFileName();

            int exitCode = Run(out string output, out _, replay, target);

            Assert.Equal(0, exitCode);
            // Three blocks, as traced in WriteReplay, yet the written file holds exactly the 20000
            // data bytes.
            Assert.Contains("Blocks: 3", output);
            Assert.Contains("Wrote 20000 bytes", output);
            Assert.Equal(data, File.ReadAllBytes(target));
        }

        [Fact]
        public void UnpacksStoredBlocksOfRandomBytes()
        {
            byte[] data = new byte[20000];
            // A fixed seed keeps the random data, and so the stored block sizes, the same on every
            // run.
            new Random(7).NextBytes(data);
            W3PackedFile replay = new W3PackedFile(WriteReplay(data, 1, ID_W3XP, CompressionLevel.NoCompression));
            MemoryStream target = new MemoryStream();

            replay.Unpack(target);

            Assert.Equal(data, target.ToArray());
        }
        #endregion

        #region Rules
        [Fact]
        public void ReadsVersionZeroAndUnknownProductHeaders()
        {
            // Version 0 carries no product, build, duration or CRC fields, so the test expects
            // these values for them.
            W3PackedFile shortened = new W3PackedFile(WriteReplay(TextData(100), 0, 0, CompressionLevel.Optimal));
            Assert.Equal("WAR3", shortened.ProductCode);
            Assert.Equal("1.13", shortened.GameVersion);
            Assert.Equal(0, shortened.GameBuild);
            Assert.Equal(0u, shortened.Duration);
            Assert.Equal(0u, shortened.HeaderCrc32);

            W3PackedFile unknown = new W3PackedFile(WriteReplay(TextData(100), 1, 0x12345678, CompressionLevel.Optimal));
            Assert.Equal("????", unknown.ProductCode);
        }

        [Fact]
        public void RejectsAFileThatIsNotAReplay()
        {
            string notReplay = Path.GetTempFileName();
            // Shares the signature's first 22 characters, then differs.
            File.WriteAllText(notReplay, "Warcraft III recorded notes, not a game");

            int exitCode = Run(out string output, out string errors, notReplay);

            Assert.Equal(1, exitCode);
            Assert.Equal("", output);
            Assert.Contains("Not a valid War3 packed file", errors);
        }

        [Fact]
        public void UnpackRefusesBadTargetsAndCorruptBlocks()
        {
            string path = WriteReplay(TextData(100), 1, ID_W3XP, CompressionLevel.Optimal);
            W3PackedFile replay = new W3PackedFile(path);
            Assert.Throws<ArgumentNullException>(() => replay.Unpack(null));
            Assert.Throws<ArgumentException>(() => replay.Unpack(new MemoryStream(new byte[10], false)));

            // 0xFF as the first deflate byte names the reserved block type.
            byte[] bytes = File.ReadAllBytes(path);
            // Offset 68 skips the version 1 header, 8 the block header and 2 the zlib header,
            // landing on the first deflate byte of the first block.
            bytes[68 + 8 + 2] = 0xFF;
            File.WriteAllBytes(path, bytes);
            ArgumentException error = Assert.Throws<ArgumentException>(() => new W3PackedFile(path).Unpack(new MemoryStream()));
            // Program prints the inner exception's message as well, so this cause reaches the
            // user.
            Assert.IsType<InvalidDataException>(error.InnerException);
        }
        #endregion
    }
}
