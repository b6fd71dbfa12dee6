using System;
using System.IO.Ports;
using System.Threading;

namespace Dallatix
{
    /// <summary>
    /// Wraps a SerialPort as a StreamConnection. The port uses 8 data bits, no parity and one stop
    /// bit, with CR as the line ending and 5000 ms read and write timeouts. Most members pass
    /// directly to the port, so its timeouts and line handling apply. The timeouts are set after
    /// the SerialPort is created in Init, so the property setters have a port to forward to.
    /// </summary>
    public class SerialConnection : StreamConnection
    {
        public SerialPort Port;


        void Init(string PortName, int BaudRate)
        {
            Port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One);
            NewLine = "\r";
            WriteTimeout = 5000;
            ReadTimeout = 5000;
        }

        public SerialConnection(string PortName, int BaudRate)
        {
            if (PortName == null) throw new ApplicationException("No port name given");
            Init(PortName, BaudRate);
        }

        /// <summary>
        /// Uses 9600 baud; unlike the two-argument constructor, it does not check for a null port
        /// name first.
        /// </summary>
        public SerialConnection(string PortName)
        {
            Init(PortName, 9600);
        }

        public override void Open(  )
        {
            Port.Open();
        }

        /// <summary>
        /// Sends three '?' characters 150 ms apart. The call returns without reading any reply.
        /// </summary>
        public override void AskVersion()
        {
            WriteChar('?');
            Thread.Sleep(150);
            WriteChar('?');
            Thread.Sleep(150);
            WriteChar('?');
        }

        public override void Close()
        {
            try
            {
                Port.Close();
            }
            catch (Exception)
            {
            }
        }

        public override bool IsOpen { get { return Port.IsOpen; } }
        public override string NewLine { get { return Port.NewLine; } set { Port.NewLine = value; } }
        public override int WriteTimeout { get { return Port.WriteTimeout; } set { Port.WriteTimeout = value; } }
        public override int ReadTimeout { get { return Port.ReadTimeout; } set { Port.ReadTimeout = value; } }

        public override int BytesToRead
        {
            get
            {
                return Port.BytesToRead;
            }
        }

        public override bool TestByte()
        {
            return Port.BytesToRead > 0;
        }

        public override byte ReadByte()
        {
            return (byte)Port.ReadByte();
        }

        /// <summary>
        /// The new timeout is stored on the port, so it stays in effect for later reads too.
        /// </summary>
        public byte ReadByte(int Timeout)
        {
            ReadTimeout = Timeout;
            return ReadByte();
        }

        public override void WriteByte(byte Byte)
        {
            WriteBytes(new byte[] { Byte });
        }

        public override void WriteBytes(byte[] Bytes)
        {
            Port.Write(Bytes, 0, Bytes.Length);
        }

        /// <summary>
        /// Port.Read may return fewer bytes than requested, so the loop repeats until the buffer is
        /// full. It depends on ReadTimeout to throw if the data never arrives.
        /// </summary>
        public override void ReadBytes(byte[] Bytes)
        {
            int Pos = 0;
            int Len = Bytes.Length;
            while (Len > 0)
            {
                int N = Port.Read(Bytes, Pos, Len);
                Pos += N;
                Len -= N;
            }
        }

        public override void WriteLine(string Line)
        {
            Port.WriteLine(Line);
        }

        public override string ReadLine()
        {
            return Port.ReadLine();
        }
    }
}
