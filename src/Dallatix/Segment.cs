using System;
using System.Collections.Generic;
using System.IO;

namespace Dallatix
{
    /// <summary>
    /// Order of the bytes of a word in an Intel HEX file.
    /// </summary>
    public enum ByteOrder
    {
        LITTLEENDIAN
    }

    /// <summary>
    /// A named, sparse memory from StartAddress to EndAddress. The stored words are kept in Blocks,
    /// ordered by address, and adjacent words always share one block.
    /// </summary>
    public class Segment
    {
        public string Name;
        public uint StartAddress;
        public uint EndAddress;
        public int BitsPerWord;
        public List<Block> Blocks;

        public Segment(string Name, uint StartAddress, uint EndAddress, int BitsPerWord)
        {
            this.Name = Name;
            this.StartAddress = StartAddress;
            this.EndAddress = EndAddress;
            this.BitsPerWord = BitsPerWord;
            Blocks = new List<Block>();
        }

        private void CheckAddress(uint Address)
        {
            if ((Address < StartAddress) || (Address > EndAddress))
                throw new MemoryException(String.Format("Address {0:X8} is outside of segment {1}", Address, Name));
        }

        /// <summary>
        /// Index of the block holding Address, or -1.
        /// </summary>
        private int FindBlock(uint Address)
        {
            for (int i = 0; i < Blocks.Count; i++)
                if ((Address >= Blocks[i].StartAddress) && (Address - Blocks[i].StartAddress < Blocks[i].Data.Count))
                    return i;
            return -1;
        }

        public bool ValueExists(uint Address)
        {
            return FindBlock(Address) >= 0;
        }

        public void SetValue(uint Address, uint Value)
        {
            CheckAddress(Address);
            int Index = FindBlock(Address);
            if (Index >= 0)
            {
                Blocks[Index].Data[(int)(Address - Blocks[Index].StartAddress)] = Value;
                return;
            }
            // The word goes behind the block that ends just before it, or into a new block, which
            // is then joined with the block that starts just after it.
            Index = 0;
            while ((Index < Blocks.Count) && (Blocks[Index].StartAddress < Address))
                Index++;
            Block Block;
            if ((Index > 0) && (Blocks[Index - 1].StartAddress + Blocks[Index - 1].Data.Count == Address))
                Block = Blocks[Index - 1];
            else
            {
                Block = new Block(Address);
                Blocks.Insert(Index++, Block);
            }
            Block.Data.Add(Value);
            if ((Index < Blocks.Count) && (Blocks[Index].StartAddress == Address + 1))
            {
                Block.Data.AddRange(Blocks[Index].Data);
                Blocks.RemoveAt(Index);
            }
        }

        public uint GetValue(uint Address)
        {
            int Index = FindBlock(Address);
            if (Index < 0)
                throw new MemoryException(String.Format("No value at address {0:X8} in segment {1}", Address, Name));
            return Blocks[Index].Data[(int)(Address - Blocks[Index].StartAddress)];
        }

        public uint GetValueDefault(uint Address, uint Default)
        {
            return ValueExists(Address) ? GetValue(Address) : Default;
        }

        /// <summary>
        /// True when any word from Address to Address + Count - 1 is stored.
        /// </summary>
        public bool RangeUsed(uint Address, int Count)
        {
            for (uint i = 0; i < Count; i++)
                if (ValueExists(Address + i))
                    return true;
            return false;
        }

        public uint[] GetValuesDefault(uint Address, int Count, uint Default)
        {
            uint[] Values = new uint[Count];
            for (uint i = 0; i < Count; i++)
                Values[i] = GetValueDefault(Address + i, Default);
            return Values;
        }

        public void AddValues(uint Address, uint[] Values)
        {
            for (uint i = 0; i < Values.Length; i++)
                SetValue(Address + i, Values[i]);
        }

        public void SetBytes(uint Address, byte[] Bytes)
        {
            for (uint i = 0; i < Bytes.Length; i++)
                SetValue(Address + i, Bytes[i]);
        }

        public byte[] GetBytes(uint Address, int Count)
        {
            byte[] Bytes = new byte[Count];
            for (uint i = 0; i < Count; i++)
                Bytes[i] = (byte)GetValue(Address + i);
            return Bytes;
        }

        public byte[] GetBytesDefault(uint Address, int Count, byte Default)
        {
            byte[] Bytes = new byte[Count];
            for (uint i = 0; i < Count; i++)
                Bytes[i] = (byte)GetValueDefault(Address + i, Default);
            return Bytes;
        }

        /// <summary>
        /// The stored bytes from Address on, at most Count of them; null when none is stored there.
        /// </summary>
        public byte[] GetBytesOpt(uint Address, int Count)
        {
            int n = 0;
            while ((n < Count) && ValueExists(Address + (uint)n))
                n++;
            return (n == 0) ? null : GetBytes(Address, n);
        }

        /// <summary>
        /// Stores the text one char per word, followed by a zero word.
        /// </summary>
        public void SetString(uint Address, string String)
        {
            for (int i = 0; i < String.Length; i++)
                SetValue(Address + (uint)i, String[i]);
            SetValue(Address + (uint)String.Length, 0);
        }

        public string GetString(uint Address)
        {
            string String = "";
            for (uint Value = GetValue(Address); Value != 0; Value = GetValue(++Address))
                String += (char)Value;
            return String;
        }

        /// <summary>
        /// Reads data (00), end of file (01), extended segment address (02) and extended linear
        /// address (04) records, one byte a word; start address records (03, 05) are skipped.
        /// Every line's checksum is checked.
        /// </summary>
        public void LoadIntelHex(string FileName, ByteOrder ByteOrder)
        {
            uint BaseAddress = 0;
            string[] Lines = File.ReadAllLines(FileName);
            for (int LineNo = 1; LineNo <= Lines.Length; LineNo++)
            {
                string Line = Lines[LineNo - 1].Trim();
                if (Line == "")
                    continue;
                byte[] Record = (Line[0] == ':') ? Tools.ConvTwoHexCharsPerByteToBytes(Line.Substring(1)) : null;
                if ((Record == null) || (Record.Length < 5) || (Record.Length != Record[0] + 5))
                    throw new ApplicationException(String.Format("Syntax error in line {0} of {1}", LineNo, FileName));
                byte CheckSum = 0;
                foreach (byte Byte in Record)
                    CheckSum += Byte;
                if (CheckSum != 0)
                    throw new ApplicationException(String.Format("Checksum error in line {0} of {1}", LineNo, FileName));
                uint Offset = (uint)(Record[1] * 256 + Record[2]);
                switch (Record[3])
                {
                    case 0x00:
                        SetBytes(BaseAddress + Offset, Tools.CopyBytesFrom(Record, 4, Record[0]));
                        break;
                    case 0x01:
                        return;
                    case 0x02:
                        BaseAddress = (uint)(Record[4] * 256 + Record[5]) << 4;
                        break;
                    case 0x04:
                        BaseAddress = (uint)(Record[4] * 256 + Record[5]) << 16;
                        break;
                }
            }
        }
    }
}
