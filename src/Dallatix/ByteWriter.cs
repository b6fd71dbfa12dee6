/*
 * Encodes values as little-endian bytes through a single abstract LoWriteByte, in the layout
 * ByteReader decodes. Shorts are two bytes, ints are two shorts, strings are a 32-bit byte count
 * followed by ASCII bytes, and nullable strings carry a leading one-byte flag. The Name arguments
 * do not affect the output.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dallatix
{
    public abstract class ByteWriter
    {
        protected abstract void LoWriteByte(int Byte);

        protected void LoWriteBytes(byte[] Bytes)
        {
            foreach (byte lByte in Bytes)
            {
                LoWriteByte(lByte);
            }
        }

        public void WriteByte(int Byte, string Name = "")
        {
            LoWriteByte(Byte);
        }

        public void WriteBool(bool Bool, string Name = "")
        {
            LoWriteByte(Bool ? 1 : 0);
        }

        public void WriteShort(int Short, string Name = "")
        {
            // ByteListWriter and ByteStreamWriter keep only the low 8 bits of each call, so 0x1234
            // goes out as 0x34 then 0x12, and any bits above 16 are dropped.
            LoWriteByte(Short); Short >>= 8;
            LoWriteByte(Short);
        }

        public void WriteUShort(uint UShort, string Name = "")
        {
            LoWriteByte((byte)UShort); UShort >>= 8;
            LoWriteByte((byte)UShort);
        }

        public void WriteInt(int Int, string Name = "")
        {
            // The arithmetic shift keeps the sign, but only the next 16 bits are written, so
            // 0x12345678 is written as the bytes 78 56 34 12.
            WriteShort(Int); Int >>= 16;
            WriteShort(Int);
        }

        public void WriteUInt(uint UInt, string Name = "")
        {
            WriteUShort(UInt); UInt >>= 16;
            WriteUShort(UInt);
        }

        public void WriteBytes(byte[] Bytes, string Name = "")
        {
            for (int n = 0; n < Bytes.Length; n++)
            {
                LoWriteByte(Bytes[n]);
            }
        }

        public void WriteBytes(List<byte> Bytes, string Name = "")
        {
            WriteBytes(Bytes.ToArray());
        }

        public void WriteBytes(byte[] Bytes, int Offset, int Count, string Name = "")
        {
            WriteBytes(Tools.CopyBytesFrom(Bytes, Offset, Count));
        }

        public void WriteString(string String, string Name = "")
        {
            // Encoding.ASCII replaces characters outside 0-127 with '?', and the length prefix
            // counts bytes.
            byte[] Bytes = Encoding.ASCII.GetBytes(String);
            WriteInt(Bytes.Length);
            WriteBytes(Bytes);
        }

        public void WriteNullableString(string String, string Name = "")
        {
            WriteBool(String != null);
            if (String == null)
                return;
            WriteString(String);
        }
    }
}
