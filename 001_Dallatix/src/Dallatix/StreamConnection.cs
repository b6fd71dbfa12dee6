using System;

namespace Dallatix {
  /// <summary>
  /// ReadBytes(int) allocates the buffer and relies on the abstract ReadBytes(byte[]) to fill it
  /// completely.
  /// </summary>
  public abstract class StreamConnection : Connection {

    public abstract string NewLine { get; set; }
    public abstract int WriteTimeout { get; set; }
    public abstract int ReadTimeout { get; set; }

    public byte[] ReadBytes(int ByteCount) {
      byte[] Bytes = new byte[ByteCount];
      ReadBytes(Bytes);
      return Bytes;
    }

    public abstract bool TestByte();
    public abstract byte ReadByte();
    public abstract void WriteByte(byte Byte);
    public abstract void WriteBytes(byte[] Bytes);
    public abstract void ReadBytes(byte[] Bytes);
    public abstract void WriteLine(string Line);
    public abstract string ReadLine();

    public bool TestChar() {
      return TestByte();
    }

    /// <summary>
    /// One byte per char; bytes above 0x7F become the matching Latin-1 code points.
    /// </summary>
    public char ReadChar() {
      return (char)ReadByte();
    }

    public void WriteChar(char Char) {
      WriteByte((byte)Char);
    }

  }
}
