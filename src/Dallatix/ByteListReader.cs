/*
 * Feeds ByteReader from a List<byte>, starting at index 0. The count is checked on each read, so
 * bytes appended to the same list after construction can still be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallatix
{
    public class ByteListReader : ByteReader
    {
        List<byte> Bytes;
        
        int Pos;

        public ByteListReader(List<byte> Bytes)
        {
            this.Bytes = Bytes;
            Pos = 0;
        }

        protected override byte LoReadByte()
        {
            if (Pos >= Bytes.Count)
                throw new ApplicationException("Out of data!");
            return Bytes[Pos++];
        }
    }
}
