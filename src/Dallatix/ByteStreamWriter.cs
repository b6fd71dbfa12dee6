/*
 * Sends each encoded byte to a Stream, truncated to 8 bits; the parameterless constructor leaves
 * the stream null until the protected field is assigned.
 */
using System;
using System.IO;

namespace Dallatix
{
    public class ByteStreamWriter : ByteWriter
    {
        protected Stream s;

        public ByteStreamWriter()
        {
            this.s = null;
        }

        public ByteStreamWriter(Stream s)
        {
            this.s = s;
        }

        protected override void LoWriteByte(int Byte)
        {
            s.WriteByte((byte)Byte);
        }
    }
}
