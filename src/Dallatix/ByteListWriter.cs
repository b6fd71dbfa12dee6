/*
 * Appends each encoded byte to a caller-supplied list, keeping only the low 8 bits of the int it
 * receives; GetByteArray returns what Tools.CopyBytesFrom produces from that list.
 */
using System;
using System.Collections.Generic;

namespace Dallatix
{
    public class ByteListWriter : ByteWriter
    {
        List<byte> Bytes;

        public ByteListWriter(List<byte> Bytes)
        {
            this.Bytes = Bytes;
        }

        protected override void LoWriteByte(int Byte)
        {
            Bytes.Add((byte)Byte);
        }

        public byte[] GetByteArray()
        {
            return Tools.CopyBytesFrom(this.Bytes);
        }
    }
}
