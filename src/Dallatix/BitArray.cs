using System.Collections.Generic;

namespace Dallatix
{
    /// <summary>
    /// Bits kept in whole bytes, with the exact number of bits that count. The class is itself the
    /// byte list, so it is written as bytes wherever a List&lt;byte&gt; is taken.
    /// </summary>
    public class BitArray : List<byte>
    {
        public int BitCount;

        public BitArray(byte[] Bytes, int BitCount) : base(Bytes)
        {
            this.BitCount = BitCount;
        }
    }
}
