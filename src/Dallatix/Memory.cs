/*
 * Reads and writes a binary image format made of address-tagged blocks of words. BinReader and
 * BinWriter add fixed-width little-endian integers and zero-terminated byte strings to the
 * framework's binary streams. They also carry a format Version that Block.Load and Block.Save
 * consult to choose how many bytes each word takes. The reader's Version starts at 0 and is set by
 * the caller, while the writer receives it in its constructor.
 */
using System;
using System.Collections.Generic;

namespace Dallatix
{
    public class MemoryException : ApplicationException
    {
        public MemoryException(string Message) : base(Message)
        {
        }
    }

    public class BinReader : System.IO.BinaryReader
    {
        //***BIN file versions***
        public const int BinFileVersion3 = 0x300;
        public const int BinFileVersion4 = 0x400;

        /// <summary>
        /// Set by the caller; Block.Load treats only BinFileVersion3 specially.
        /// </summary>
        public int Version;

        //***Header***
        //No header before version 0x300

        public BinReader(System.IO.Stream stream) : base(stream)
        {
            Version = 0;
        }

        //***BIN file atomics***
        public UInt32 Read32()
        {
            return ReadUInt32();
        }

        /// <summary>
        /// Returns the 16-bit value widened to UInt32, as Read8 does for a byte, so callers handle
        /// one integer type.
        /// </summary>
        public UInt32 Read16()
        {
            return ReadUInt16();
        }

        public UInt32 Read8()
        {
            return ReadByte();
        }

        public string ReadString()
        {
            // Each byte becomes the char with the same code, up to the zero terminator, which is
            // consumed but not returned; a stream that ends before the zero throws
            // EndOfStreamException.
            string str = "";
            while (true)
            {
                byte b = ReadByte();
                if (b == 0)
                    break;
                str = str + ((char)b).ToString();
            }
            return str;
        }
    }

    public class BinWriter : System.IO.BinaryWriter
    {
        //***BIN file versions***
        public const int BinFileVersion3 = 0x300;
        public const int BinFileVersion4 = 0x400;

        public int Version;

        //***Header***
        public BinWriter(System.IO.Stream stream, int Version) : base(stream)
        {
            this.Version = Version;
        }

        //***BIN file atomics***
        public void Write32(UInt32 Value)
        {
            Write(Value);
        }

        public void Write16(UInt32 Value)
        {
            // Only the low 16 bits are written: 0x12345 is stored as 0x2345.
            Write((UInt16)Value);
        }

        public void Write8(UInt32 Value)
        {
            Write((Byte)Value);
        }

        public void WriteString(string String)
        {
            // Each char is cut to its low byte, so characters above 255 lose data; the trailing
            // zero byte is what ReadString stops at.
            for (int i = 0; i < String.Length; i++)
                Write((Byte)(String[i]));

            Write((Byte)0);
        }
    }

    public class Block
    {
        public UInt32 StartAddress;
        /// <summary>
        /// Words as read, each zero-extended to 32 bits whatever width was stored.
        /// </summary>
        public List<UInt32> Data;

        public Block(UInt32 StartAddress)
        {
            this.StartAddress = StartAddress;
            Data = new List<UInt32>();
        }

        public Block(BinReader br, int BytesPerWord)
        {
            Load(br, BytesPerWord);
        }

        public void Load(BinReader br, int BytesPerWord)
        {
            //2 lines changes from BIN file version 0x300 to 0x400
            StartAddress = br.Read32();
            // This count is in words, not bytes; Save writes Data.Count here.
            int NumBytesWords = (int)br.Read32();
            // For BinFileVersion3 the BytesPerWord argument is overridden with 4; other versions
            // use the caller's value.
            if (br.Version == BinReader.BinFileVersion3)
                BytesPerWord = 4; //Fixed: always 4 bytes per Word

            Data = new List<uint>();

            for (int i = 0; i < NumBytesWords; i++)
            {
                //ATMinstr: Store as Little Indian
                //ARMDataWord: Store as Little Indian
                UInt32 Word = 0;
                int shft = 0;
                for (int j = 0; j < BytesPerWord; j++)
                {
                    // Bytes are assembled low first: with BytesPerWord 2 and bytes 0x34, 0x12 the
                    // word is 0x1234.
                    Word = (Word + (br.Read8() << shft));
                    shft = shft + 8;
                }
                Data.Add(Word);
            }
        }

        public void Save(BinWriter bw, int BytesPerWord)
        {
            //2 lines changes from BIN file version 0x300 to 0x400
            bw.Write32(StartAddress);
            bw.Write32((UInt32)Data.Count);
            if (bw.Version == BinWriter.BinFileVersion3)
                BytesPerWord = 4; //Fixed: always 4 bytes per Word

            for (int i = 0; i < Data.Count; i++)
            {
                //ATMinstr: Store as Little Indian
                //ARMDataWord: Store as Little Indian
                uint Word = Data[i];
                for (int j = 0; j < BytesPerWord; j++)
                {
                    // Write8 keeps only the low byte, then the word shifts right, so 0x1234 at 2
                    // bytes per word is written as 0x34, 0x12 and any higher bytes are dropped.
                    bw.Write8(Word);
                    Word >>= 8;
                }
            }
        }

    }
}
