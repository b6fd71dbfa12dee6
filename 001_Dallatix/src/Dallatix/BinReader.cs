using System;
using System.IO;

namespace Dallatix {
  public class BinReader : BinaryReader {

    public const int BinFileVersion3 = 0x00000300;
    public const int BinFileVersion4 = 0x00000400;

    public int Version;

    public BinReader(Stream stream)
      : base(stream) {
      Version = 0;
    }

    public uint Read32() {
      return ReadUInt32();
    }

    public uint Read16() {
      return ReadUInt16();
    }

    public uint Read8() {
      return ReadByte();
    }

    /// <summary>
    /// Reads bytes up to a zero terminator, one char per byte. Hides BinaryReader.ReadString, which
    /// uses a length prefix instead.
    /// </summary>
    public string ReadString() {
      string Result = "";
      while (true) {
        byte Val = ReadByte();
        if (Val == 0)
          return Result;
        Result += ((char)Val).ToString();
      }
    }

  }
}
