/*
 * Reads each byte from a Stream and turns its end-of-stream result of -1 into
 * ApplicationException. The parameterless constructor leaves the stream null, so it must be set
 * through the protected field before any read.
 */
using System;
using System.IO;

namespace Dallatix
{
    public class ByteStreamReader : ByteReader
    {
        protected Stream s;

        public ByteStreamReader()
        {
            this.s = null;
        }

        public ByteStreamReader(Stream s)
        {
            this.s = s;
        }

        protected override byte LoReadByte()
        {
            int x = s.ReadByte();
            if (x < 0)
                throw new ApplicationException("Out of data!");
            return (byte)x;
        }
    }
}
