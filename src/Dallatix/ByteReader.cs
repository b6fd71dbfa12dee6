/*
 * Decodes little-endian binary values from a byte source. Subclasses supply only LoReadByte, and
 * every typed read is built on it, so bytes are consumed strictly in sequence. Strings are either
 * fixed-length with zero padding or prefixed by a 32-bit length, matching the layout ByteWriter
 * produces.
 */
using System;
using System.Text;

namespace Dallatix
{
    public abstract class ByteReader
    {
        protected abstract byte LoReadByte();

        public byte ReadByte()
        {
            return LoReadByte();
        }

        public bool ReadBool()
        {
            return LoReadByte() != 0;
        }

        public short ReadShort()
        {
            // C# evaluates operands left to right, so the first byte read is the low byte: the
            // bytes 0x34 then 0x12 give 0x1234.
            return (short)(LoReadByte() + (LoReadByte() << 8));
        }

        public ushort ReadUShort()
        {
            return (ushort)(LoReadByte() + (LoReadByte() << 8));
        }

        public int ReadInt()
        {
            // The second ushort is shifted into the top 16 bits of an int and can set the sign
            // bit, so 0xFFFF followed by 0xFFFF gives -1.
            return ReadUShort() + (ReadUShort() << 16);
        }

        public uint ReadUInt()
        {
            return ReadUShort() + ((uint)ReadUShort() << 16);
        }

        public byte[] ReadBytes(int ByteCount)
        {
            byte[] Bytes = new byte[ByteCount];
            for (int n = 0; n < ByteCount; n++)
            {
                Bytes[n] = LoReadByte();
            }
            return Bytes;
        }

        public int[] ReadInts(int IntCount)
        {
            int[] Ints = new int[IntCount];
            for (int n = 0; n < IntCount; n++)
            {
                Ints[n] = ReadInt();
            }
            return Ints;
        }

        public char ReadASCIIChar()
        {
            byte x = LoReadByte();
            if ((x < 32) || (x > 126))
                throw new ApplicationException("Received illegal ASCII char");
            return (char)x;
        }

        public string ReadString(int Length)
        {
            byte[] Bytes = ReadBytes(Length);
            int n;
            // n ends at the index of the first zero byte, or at Length if there is none, and only
            // the bytes before n are decoded; all Length bytes are consumed either way.
            for (n = 0; n < Bytes.Length; n++)
                if (Bytes[n] == 0x00)
                {
                    break;
                }
            Bytes = Tools.CopyBytesFrom(Bytes, 0, n);
            return Encoding.ASCII.GetString(Bytes);
        }

        public string ReadString()
        {
            return ReadString(ReadInt());
        }

        public string ReadNullableString()
        {
            // A zero flag byte means null, and no length or text follows it.
            if (!ReadBool()) return null;
            return ReadString();
        }
    }
}
