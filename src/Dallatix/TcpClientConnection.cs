/*
 * Wraps a TcpClient as a StreamConnection, with byte and ASCII line reads and writes over its
 * NetworkStream. The constructor only stores the host, the port and the defaults, so Open must run
 * before any read, write or BytesToRead, because Client and Stream stay null until then. Timeouts
 * set before Open are stored and applied when Open gets the stream. Close clears both references,
 * so IsOpen turns false and a later Open builds a new client.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace Dallatix
{
    /// <summary>
    /// Stream connection to a TCP server, with CR LF line endings and 5 s timeouts.
    /// </summary>
    public class TcpClientConnection : StreamConnection
    {
        private string Host;
        private int Port;
        private TcpClient Client;
        private NetworkStream Stream;
        private int WriteTimeoutValue;
        private int ReadTimeoutValue;
        private string NewLineValue;

        public TcpClientConnection(string Host, int Port)
        {
            this.Host = Host;
            this.Port = Port;
            WriteTimeoutValue = 5000;
            ReadTimeoutValue = 5000;
            NewLineValue = "\r\n";
        }

        public override void Open()
        {
            Client = new TcpClient();
            Client.Connect(Host, Port);
            Stream = Client.GetStream();
            Stream.WriteTimeout = WriteTimeoutValue;
            Stream.ReadTimeout = ReadTimeoutValue;
        }

        public override void Close()
        {
            if (Client != null)
                Client.Close();
            Client = null;
            Stream = null;
        }

        /// <summary>
        /// TcpClient.Connected reports the state as of the last I/O, so this can stay true after
        /// the host has gone until a read or write fails.
        /// </summary>
        public override bool IsOpen { get { return (Client != null) && Client.Connected; } }
        public override string NewLine { get { return NewLineValue; } set { NewLineValue = value; } }

        public override int WriteTimeout
        {
            get { return WriteTimeoutValue; }
            // Setting this on an open connection also updates the live stream.
            set { WriteTimeoutValue = value; if (Stream != null) Stream.WriteTimeout = value; }
        }

        public override int ReadTimeout
        {
            get { return ReadTimeoutValue; }
            set { ReadTimeoutValue = value; if (Stream != null) Stream.ReadTimeout = value; }
        }

        public override int BytesToRead { get { return Client.Available; } }

        public override bool TestByte()
        {
            return BytesToRead > 0;
        }

        public override byte ReadByte()
        {
            // NetworkStream.ReadByte gives -1 when the host has closed the connection, and that
            // case becomes this exception.
            int Byte = Stream.ReadByte();
            if (Byte < 0)
                throw new ApplicationException("Connection closed by host");
            return (byte)Byte;
        }

        public override void WriteByte(byte Byte)
        {
            Stream.WriteByte(Byte);
        }

        public override void WriteBytes(byte[] Bytes)
        {
            Stream.Write(Bytes, 0, Bytes.Length);
        }

        public override void ReadBytes(byte[] Bytes)
        {
            // Blocks until the whole array is filled, and throws if the connection ends first.
            Stream.ReadExactly(Bytes, 0, Bytes.Length);
        }

        public override void WriteLine(string Line)
        {
            // ASCII encoding turns any non-ASCII character into '?'.
            WriteBytes(Encoding.ASCII.GetBytes(Line + NewLine));
        }

        public override string ReadLine()
        {
            string Line = "";
            // Reads one character at a time until the text ends with NewLine, then strips NewLine.
            // For example, with "\r\n", receiving "OK\r\n" gives "OK".
            while (!Line.EndsWith(NewLine))
                Line += ReadChar();
            return Line.Substring(0, Line.Length - NewLine.Length);
        }
    }
}
