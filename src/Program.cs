/*
 * Opens the replay named by the first argument, prints its header fields to standard output and,
 * given a second argument, unpacks it into that file. Any failure goes to standard error as exit
 * code 1, and success returns 0.
 */
using System;
using System.IO;

namespace W3Unpacker
{
    internal static class Program
    {
        #region Start
        // W3Unpacker <replay.w3g> [<output file>]: shows the replay's header and, when an output
        // file is named, unpacks the replay's blocks into it.
        internal static int Main(string[] args)
        {
            // Without a replay path nothing can be opened, so the usage line is printed and the
            // exit code is 1.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: W3Unpacker <replay.w3g> [<output file>]");
                return 1;
            }

            // The replay is opened before any header line is printed, so a file that fails to open
            // leaves standard output empty and ends in exit code 1.
            try
            {
                using W3PackedFile replay = new W3PackedFile(args[0]);

                Console.WriteLine("Product: " + replay.ProductCode);
                Console.WriteLine("Version: " + replay.GameVersion);
                Console.WriteLine("Build: " + replay.GameBuild);
                Console.WriteLine("Duration: " + replay.Duration + " ms");
                Console.WriteLine("Header CRC32: " + replay.HeaderCrc32.ToString("X8"));
                Console.WriteLine("Compressed size: " + replay.CompressedSize);
                Console.WriteLine("Uncompressed size: " + replay.UncompressedSize);
                Console.WriteLine("Blocks: " + replay.BlocksCount);

                if (args.Length > 1)
                {
                    // FileMode.Create truncates an existing target, so no old bytes remain past
                    // the unpacked data.
                    using (FileStream output = new FileStream(args[1], FileMode.Create, FileAccess.Write))
                    {
                        replay.Unpack(output);
                        // Length is read before the using block disposes the stream.
                        Console.WriteLine("Wrote " + output.Length + " bytes to " + args[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                // The unpacking error keeps its cause as the inner exception, so both are shown.
                Console.Error.WriteLine(ex.Message);
                if (ex.InnerException != null)
                    Console.Error.WriteLine(ex.InnerException.Message);
                return 1;
            }

            return 0;
        }
        #endregion
    }
}
