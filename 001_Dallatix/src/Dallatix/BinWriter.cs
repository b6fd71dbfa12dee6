using System;
using System.IO;

namespace Dallatix {
  public class BinWriter : BinaryWriter {

    public const int BinFileVersion3 = 0x00000300;
    public const int BinFileVersion4 = 0x00000400;

    public int Version;

    public BinWriter(Stream stream, int Version)
      : base(stream) {
      this.Version = Version;
    }

    public void Write32(uint Value) {
      Write(Value);
    }

    public void Write16(uint Value) {
      Write((UInt16)Value);
    }

    public void Write8(uint Value) {
      Write((byte)Value);
    }

    /// <summary>
    /// Writes the low byte of each char and then a zero terminator, the format BinReader.ReadString
    /// expects.
    /// </summary>
    public void WriteString(string String) {
      for (int i = 0; i < String.Length; i++)
        Write((byte)String[i]);
      Write((byte)0x00);
    }

  }
}
