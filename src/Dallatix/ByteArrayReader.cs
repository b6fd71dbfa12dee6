/*
 * Feeds the ByteReader decoders from a fixed byte array, moving a cursor forward and throwing
 * ApplicationException once every byte has been read.
 */
using System;

namespace Dallatix
{
    public class ByteArrayReader : ByteReader
    {
        byte[] Bytes;
        int Pos;

        public ByteArrayReader(byte[] Bytes)
        {
            this.Bytes = Bytes;
            Pos = 0;
        }

        protected override byte LoReadByte()
        {
            if (Pos >= Bytes.Length)
                throw new ApplicationException("Out of data!");
            return Bytes[Pos++];
        }
    }
}
