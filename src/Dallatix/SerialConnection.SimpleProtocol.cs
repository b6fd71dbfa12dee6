/*
 * Presents one channel of a SimpleProtocol as a StreamConnection. Open, Close, IsOpen, NewLine and
 * both timeouts pass straight through to the protocol's shared underlying connection. Setting them
 * here therefore affects every channel using it. Reads are buffered: BytesToRead fetches up to
 * 1024 bytes for the channel only when the previous block is used up, and ReadByte hands bytes out
 * of that block one at a time. Writes go straight to the protocol, and line I/O is not supported.
 */
using System;

namespace Dallatix
{
    //========================================================================
    // Class: SerialConnectionOverSimpleProtocol
    //========================================================================

    public class SerialConnectionOverSimpleProtocol : StreamConnection
    {
        public SimpleProtocol Prot;
        public int Channel;
        public byte[] RXBuffer;
        public int RXReadPos;
        public int RXWrite;

        /// <summary>
        /// Starts with an empty buffer and read position 0, so the first BytesToRead call triggers
        /// a fetch.
        /// </summary>
        public SerialConnectionOverSimpleProtocol(SimpleProtocol Prot, int Channel)
        {
            this.Prot = Prot;
            this.Channel = Channel;
            RXBuffer = new byte[0];
            RXReadPos = 0;
        }

        public override void Open()
        {
            Prot.Connection.Open();
        }

        public override void Close()
        {
            try
            {
                Prot.Connection.Close();
            }
            catch (Exception) { }
        }

        public override bool IsOpen
        {
            get
            {
                return Prot.Connection.IsOpen;
            }
        }

        public override string NewLine
        {
            get
            {
                return Prot.Connection.NewLine;
            }
            set
            {
                Prot.Connection.NewLine = value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return Prot.Connection.WriteTimeout;
            }
            set
            {
                Prot.Connection.WriteTimeout = value;
            }
        }

        public override int ReadTimeout
        {
            get
            {
                return Prot.Connection.ReadTimeout;
            }
            set
            {
                Prot.Connection.ReadTimeout = value;
            }
        }

        public override int BytesToRead
        {
                get
                {
                    // For example, with a 5-byte block and RXReadPos at 5, the block is spent, so
                    // a new one is fetched. A fetch that returns no bytes leaves a result of 0.
                    if (RXReadPos == RXBuffer.Length)
                    {
                            RXReadPos = 0;
                            RXBuffer = Prot.ReadBytes(Channel, 1024);
                    }
                    return RXBuffer.Length - RXReadPos;
                }
        }

        public override bool TestByte()
        {
            return BytesToRead > 0;
        }

        public override byte ReadByte()
        {
            // Busy-polls the protocol, fetching a new block on each pass, until data arrives or
            // ReadTimeout (in ms) passes.
            DateTime T = DateTime.Now + new TimeSpan(ReadTimeout * TimeSpan.TicksPerMillisecond);
            while (!TestByte())
                {
                    if (DateTime.Now > T) throw new ApplicationException("Timeout occured");
                }
            byte Result = RXBuffer[RXReadPos];
            RXReadPos++;
            return Result;
        }

        public override  void WriteByte(byte Byte)
        {
            Prot.WriteByte(Channel, Byte);
        }

        public override void WriteBytes(byte[] Bytes)
        {
            Prot.WriteBytes(Channel, Bytes);
        }

        /// <summary>
        /// Each byte gets its own ReadTimeout window, so the whole call can take longer than one
        /// timeout.
        /// </summary>
        public override void ReadBytes(byte[] Bytes)
        {
            for (int i = 0; i < Bytes.Length; i++)
            {
                Bytes[i] = ReadByte();
            }
        }

        public override void WriteLine(string Line)
        {
            throw new System.ApplicationException("not supported");
        }

        public override string ReadLine()
        {
            throw new System.ApplicationException("not supported");
        }
    }
}
