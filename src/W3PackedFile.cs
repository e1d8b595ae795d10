using System;
using System.IO;
using System.IO.Compression;

namespace W3Unpacker
{
    internal class W3PackedFile : IDisposable
    {
        //the File Id for .w3X files
        private const uint ID_WAR3 = 0x57415233;

        //The ID for files created with the mission-pack
        private const uint ID_W3XP = 0x57335850;

        private char[] m_Signature = new char[28]; //The War3 Signature

        private uint m_HeaderSize; // Size of the Header
        private uint m_PackedSize; // Size of the compressed File
        private uint m_SubHeaderVersion; // Version of the Sub Header, either 0 or 1

        //Sizes always there
        private int m_UnpackedSize; // Size of the Unpacked Data
        private int m_BlocksCount; // Number of Datablocks in this Files

        private uint m_Product;
        private int m_Version;
        private ushort m_Build;
        private ushort m_Flags;
        private uint m_DurationMsec; //Duration in Miliseconds

        //Header CRC32 Checksum
        private uint m_HeaderChecksum;

        //More Internal Datas
        private BinaryReader binReader;

        #region Creation
        public W3PackedFile(string FileName)
        {
            // The stream stays open until Dispose because Unpack reads the blocks from it later.
            FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
            binReader = new BinaryReader(fs);


            // Read 3X Archive File header...
            m_Signature = binReader.ReadChars(m_Signature.Length);

            //Convert char array to string instead compareString with single chars 
            string signatureText = new string(m_Signature);
            // The 28 chars end in 0x1A and a zero char; any other text means the file is rejected
            // before the header is read.
            if (signatureText != "Warcraft III recorded game\x1A\0")
            {
                binReader.Close();
                throw new Exception("Not a valid War3 packed file");
            }


            m_HeaderSize = binReader.ReadUInt32();
            m_PackedSize = binReader.ReadUInt32();
            m_SubHeaderVersion = binReader.ReadUInt32();

            m_UnpackedSize = binReader.ReadInt32();
            m_BlocksCount = binReader.ReadInt32();

            // Version 0 headers carry a two-part version and no product, build, flags, duration or
            // checksum, so those keep their defaults.
            if (m_SubHeaderVersion == 0) // shortened Header
            {
                ushort h = binReader.ReadUInt16();
                ushort l = binReader.ReadUInt16();

                m_Product = ID_WAR3;
                // Folds the two parts into one number, e.g. 1 and 3 give 13, which GameVersion
                // shows as "1.13".
                m_Version = h * 10 + l;
            }
            else
            {
                m_Product = binReader.ReadUInt32();
                m_Version = binReader.ReadInt32();
                m_Build = binReader.ReadUInt16();
                m_Flags = binReader.ReadUInt16();

                // Duration
                m_DurationMsec = binReader.ReadUInt32();

                // Header CRC32
                m_HeaderChecksum = binReader.ReadUInt32();
            }
        }
        #endregion

        #region Properties

        public int BlocksCount 
        {
            get
            {
                return m_BlocksCount;
            }
        }

        public string GameVersion
        {
            get
            {
                return "1." + m_Version.ToString(); 
            }
        }

        public ushort GameBuild
        {
            get
            {
                return m_Build;
            }
        }

        public string ProductCode 
        {
            get
            {
                switch (m_Product)
                {
                    case ID_W3XP: return "W3XP";
                    case ID_WAR3: return "WAR3";
                }

                // Product ids other than the two known ones are shown as "????".
                return "????";
            }
        }

        public uint Duration 
        {
            get
            {
                return m_DurationMsec;
            }
        }

        public uint HeaderCrc32
        {
            get
            {
                return m_HeaderChecksum;
            }
        }

        public uint CompressedSize 
        {
            get 
            {
                return m_PackedSize;
            }
        }

        public int UncompressedSize 
        {
            get 
            {
                return m_UnpackedSize;
            }
        }
        #endregion

        #region Methods
        public void Unpack(Stream targetStream)
        {
            if (targetStream == null) throw new ArgumentNullException("targetStream", "Can´t be null");
            if (targetStream.CanWrite == false) throw new ArgumentException("Can´t write", "targetStream"); 

            //Seek Position at the begining to prevent failures! 
            targetStream.Seek(0, SeekOrigin.Begin);

            try
            {
                ushort inSize, outSize;
                byte[] inData, outData;

                MemoryStream msInput;
                int totalBytes=0, outSizeI;   

                BinaryWriter binWriter = new BinaryWriter(targetStream);

                // Block data starts right after the header, whose length comes from the file
                // rather than from the fields read above.
                binReader.BaseStream.Seek(m_HeaderSize, SeekOrigin.Begin);

                for (int i = 1; i <= m_BlocksCount; i++)
                {
                    inSize = binReader.ReadUInt16();
                    outSize = binReader.ReadUInt16();
                    // Four bytes per block are read and ignored; the stream must still advance
                    // past them.
                    binReader.ReadUInt32();
                    // Skips two bytes so the reader lands on the compressed data handed to
                    // DeflateStream.
                    binReader.BaseStream.Position += 2;

                    // The stored block size counts two bytes that are skipped before the data, so
                    // they are taken off here; a stored size below 2 wraps the ushort to a large
                    // value.
                    inSize -= 2;
                    inData = new byte[inSize];
                    binReader.BaseStream.ReadAtLeast(inData, inData.Length, false);

                    outData = new byte[outSize];

                    msInput = new MemoryStream(inData);

                    //Create the Deflate Stream binded to the MemoryStream
                    using DeflateStream strmInflated = new DeflateStream(msInput, CompressionMode.Decompress, true);

                    // Reads until the block's outSize bytes or its end, since a single Read call
                    // may return fewer bytes, e.g. for a block that zlib stored uncompressed.
                    outSizeI = strmInflated.ReadAtLeast(outData, outData.Length, false);  

                    if(i != m_BlocksCount)  
                        totalBytes += outSizeI;  

                    // Every block but the last is written in full; the last is cut so the total
                    // output equals the unpacked size from the header, e.g. 8192 + 8192 read and
                    // 20000 expected gives 3616 bytes.
                    if (i != m_BlocksCount)
                        binWriter.Write(outData, 0, outSizeI); 
                    else
                        binWriter.Write(outData, 0, (m_UnpackedSize - totalBytes )); 
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or inflating is rethrown as ArgumentException, with
                // the cause kept as the inner exception.
                throw new ArgumentException("Error while unpacking file", ex);
            }
        }

        public void Dispose()
        {
            binReader.Close();
        }
        #endregion
    }
}
