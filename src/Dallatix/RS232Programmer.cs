using System;
using System.Collections.Generic;
using System.Threading;

namespace Dallatix
{
    /// <summary>
    /// TWN4 programmer over RS232 (SmartBridge). TWN4 devices are usually programmed with a
    /// USBProgrammer, but this developer board allows to add RS232 programming support in
    /// production.
    /// </summary>
    public class RS232Programmer : Programmer
    {
        const byte STX = 0x0F;
        const byte ETX = 0x04;
        const byte DLE = 0x05;

        public RS232Connection Conn;

        List<byte> TXData;
        byte TXCheckSum;

        public RS232Programmer(RS232Connection Conn)
        {
            this.Conn = Conn;

            // The RS232 timeout also applies to each byte read in ReadResponse, so a gap longer
            // than this between bytes of a frame fails the read.
            Conn.ReadTimeout = 3000;	// From a telnet term program you have to input three characters in 3 seconds for the 3-byte command!
            Conn.WriteTimeout = 2000;

        }

        public override void Open()
        {
            Conn.Open();
        }

        public override void Close()
        {
            Conn.Close();
        }

        /// <summary>
        /// Any payload byte equal to STX, ETX or DLE is preceded by DLE so the receiver does not
        /// take it as framing. The checksum covers only the unescaped byte.
        /// </summary>
        void AddByte(Byte Byte)
        {
            if (Byte == STX || Byte == ETX || Byte == DLE)
                TXData.Add(DLE);

            TXData.Add(Byte);
            TXCheckSum += Byte;
        }

        /// <summary>
        /// Frame layout: STX STX, a 16-bit little-endian length, the command, a checksum, then ETX.
        /// The checksum is the negated byte sum, so all unescaped bytes after STX add to zero
        /// modulo 256. For example, length 1,0 and command 0x00 give a sum of 1 and a checksum of
        /// 0xFF.
        /// </summary>
        public override void WriteCommand(byte[] Command)
        {
            TXData = new List<byte>();
            TXData.Add(STX);
            TXData.Add(STX);

            TXCheckSum = 0;

            AddByte((byte)Command.Length);
            AddByte((byte)(Command.Length >> 8));
            foreach (byte Byte in Command)
                AddByte(Byte);

            // The checksum byte passes through AddByte, so it is escaped if needed and also added
            // to TXCheckSum. After this TXCheckSum is zero, and nothing later reads it.
            AddByte((byte)-TXCheckSum);

            TXData.Add(ETX);

            // Leaves a short gap before each frame is sent.
            Thread.Sleep(5);

            Conn.WriteBytes(Tools.CopyBytesFrom(TXData));
        }

        public override byte[] ReadResponse(int Timeout)
        {
            byte Byte;
            List<byte> Response;
            byte CheckSum;
            bool Restart;

            do
            {
                Restart = false;

                // Collect response bytes
                Response = new List<byte>();
                CheckSum = 0;
                for (; ;)
                {
                    Byte = Conn.ReadByte(Timeout);

                    // An unescaped STX restarts collection. This discards partial data and skips
                    // the doubled STX that opens each frame.
                    if (Byte == STX)
                    {
                        Restart = true;	// Start of a new response
                        break;
                    }

                    if (Byte == ETX)
                        break;

                    // The byte after DLE is always taken literally, even when it equals STX or
                    // ETX.
                    if (Byte == DLE)
                        Byte = Conn.ReadByte(Timeout);

                    CheckSum += Byte;
                    Response.Add(Byte);
                }
            } while (Restart);

            // Check checksum
            if (CheckSum != 0)
                throw new ApplicationException("Received wrong checksum (" + CheckSum.ToString() + " instead of zero)");

            // Return just the raw data from within the report
            return Tools.CopyBytesFrom(Response, 2, Response.Count - 3);
        }
    }
}
