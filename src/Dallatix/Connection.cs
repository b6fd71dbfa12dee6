/*
 * Defines the base connection types and a console log destination. Connection gives every
 * connection a Logger created in its constructor, along with open/close state. Its bootloader and
 * version requests throw unless a subclass overrides them. StreamConnection adds byte and line I/O
 * on top of that. Its char and byte-array helpers are built entirely from the abstract byte
 * methods, so subclasses implement only those.
 */
using System;

namespace Dallatix
{
    public abstract class Connection
    {
        public Logger Log;

        public Connection()
        {
            Log = new Logger();
        }

        public abstract void Open();

        public abstract void Close();

        public abstract bool IsOpen { get; }

        /// <summary>
        /// Throws unless a subclass overrides it.
        /// </summary>
        public virtual void StartBootloader()
        {
            throw new ApplicationException("Not implemented!");
        }

        public virtual void AskVersion()
        {
            throw new ApplicationException("Not implemented!");
        }
    }

    public abstract class StreamConnection : Connection
    {
        public abstract string NewLine { get; set; }
        public abstract int WriteTimeout { get; set; }
        public abstract int ReadTimeout { get; set; }

        public abstract int BytesToRead { get; }

        public abstract bool TestByte();
        public abstract byte ReadByte();
        public abstract void WriteByte(byte Byte);
        public abstract void WriteBytes(byte[] Bytes);
        public abstract void ReadBytes(byte[] Bytes);

        public abstract void WriteLine(string Line);
        public abstract string ReadLine();

        public bool TestChar()
        {
            return TestByte();
        }

        /// <summary>
        /// Each byte becomes a char code of 0 to 255, with no text decoding.
        /// </summary>
        public char ReadChar()
        {
            return (char)ReadByte();
        }

        /// <summary>
        /// The (byte) cast keeps only the low 8 bits, so a char above 255 is sent truncated.
        /// </summary>
        public void WriteChar(char Char)
        {
            WriteByte((byte)Char);
        }

        /// <summary>
        /// Allocates a buffer of ByteCount bytes and fills it through the abstract ReadBytes
        /// overload.
        /// </summary>
        public byte[] ReadBytes(int ByteCount)
        {
            byte[] Bytes = new byte[ByteCount];
            ReadBytes(Bytes);
            return Bytes;
        }
    }

    public class ConsoleLogger : LogDest
    {
        public ConsoleLogger()
        {
            NewLine = "\r\n";
        }

        public override void Write(string Text)
        {
            Console.Write(Text);
        }
    }
}
