/*
 * Turns fixed-size reports exchanged through DallatixReportConnection into a byte stream. Writes
 * go into USBOutQueue, and SendReports packs them into reports until the queue drains or
 * WriteTimeout passes. Reads pull reports through ReceiveReports into USBInQueue until enough
 * bytes are buffered or ReadTimeout passes. Each report has an ID byte, a two-byte little-endian
 * payload length and padded payload. Open clears both queues, so bytes left over from an earlier
 * session are discarded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Dallatix
{
    public class DallatixReportStreamConnection : StreamConnection
    {
        public DallatixReportConnection Conn;
        private Queue<byte> USBOutQueue;
        private Queue<byte> USBInQueue;

        public int WriteTimeoutValue;
        public int ReadTimeoutValue;
        public string NewLineValue;

        /// <summary>
        /// Both timeouts default to 5000 ms, and the line ending defaults to CR LF.
        /// </summary>
        public DallatixReportStreamConnection()
        {
            Conn = new DallatixReportConnection();
            USBOutQueue = new Queue<byte>();
            USBInQueue = new Queue<byte>();
            WriteTimeoutValue = 5000;
            ReadTimeoutValue = 5000;
            NewLineValue = "\r\n";
        }

        public override void Open()
        {
            Conn.Open();
            USBOutQueue.Clear();
            USBInQueue.Clear();
        }

        /// <summary>
        /// Exceptions from closing the report connection are swallowed.
        /// </summary>
        public override void Close()
        {
            try
            {
                Conn.Close();
            }
            catch (Exception)
            {
            }
        }

        public override bool IsOpen { get { return Conn.IsOpen; } }
        public override string NewLine { get { return NewLineValue; } set { NewLineValue = value; } }
        public override int WriteTimeout { get { return WriteTimeoutValue; } set { WriteTimeoutValue = value; } }
        public override int ReadTimeout { get { return ReadTimeoutValue; } set { ReadTimeoutValue = value; } }

        /// <summary>
        /// Already-buffered bytes are returned without touching the device; only an empty queue
        /// triggers one ReceiveReports attempt.
        /// </summary>
        public override int BytesToRead
        {
            get
            {
                if (USBInQueue.Count > 0) return USBInQueue.Count;
                ReceiveReports();
                return USBInQueue.Count;
            }
        }

        public override bool TestByte()
        {
            return BytesToRead > 0;
        }

        public override byte ReadByte()
        {
            byte[] Bytes = new byte[1];
            ReadBytes(Bytes);
            return Bytes[0];
        }

        public override void WriteByte(byte Byte)
        {
            WriteBytes(new byte[] { Byte });
        }

        public override void WriteBytes(byte[] Bytes)
        {
            // The deadline is fixed before any report is sent. A large write is sent as several
            // reports, and it fails once the total time, not the time per report, exceeds
            // WriteTimeout.
            DateTime T = DateTime.Now + new TimeSpan(WriteTimeoutValue * TimeSpan.TicksPerMillisecond);
            for (int Pos = 0; Pos < Bytes.Length; Pos++)
            {
                USBOutQueue.Enqueue(Bytes[Pos]);
            }
            // Each SendReports call moves at most one report's worth of bytes. For example, 2000
            // queued bytes need two passes: 1038 bytes, then 962.
            while (USBOutQueue.Count > 0)
            {
                SendReports();
                if (DateTime.Now > T) throw new ApplicationException("Timeout occured");
            }
        }

        public override void ReadBytes(byte[] Bytes)
        {
            DateTime T = DateTime.Now + new TimeSpan(ReadTimeoutValue * TimeSpan.TicksPerMillisecond);
            // Polls one report at a time until the queue holds the whole request. Bytes beyond the
            // request stay queued for the next read.
            while (USBInQueue.Count < Bytes.Length)
            {
                ReceiveReports();
                if (DateTime.Now > T) throw new ApplicationException(String.Format("Timeout occured ({0} of {1} bytes)", USBInQueue.Count, Bytes.Length));
            }

            for (int Pos = 0; Pos < Bytes.Length; Pos++)
            {
                Bytes[Pos] = USBInQueue.Dequeue();
            }
        }

        public override void WriteLine(string Line)
        {
            ASCIIEncoding e = new ASCIIEncoding();
            WriteBytes(e.GetBytes(Line + NewLine));
        }

        /// <summary>
        /// Matches the NewLine bytes one by one as they arrive. With CR LF, a CR advances the match
        /// and the following LF completes it. Bytes matched as part of NewLine are not added to the
        /// returned line, and a byte that breaks the match resets it and is added.
        /// </summary>
        public override string ReadLine()
        {
            List<byte> Line = new List<byte>();
            ASCIIEncoding a = new ASCIIEncoding();
            byte[] NewLineBytes = a.GetBytes(NewLine);
            int NewLinePos = 0;
            while (NewLinePos < NewLineBytes.Length)
            {
                byte b = ReadByte();
                if (b == NewLineBytes[NewLinePos])
                {
                    NewLinePos++;
                }
                else
                {
                    NewLinePos = 0;
                    Line.Add(b);
                }
            }
            byte[] Bytes = Tools.CopyBytesFrom(Line);
            return a.GetString(Bytes, 0, Bytes.Length);
        }

        /// <summary>
        /// Picks the smallest report that fits the queued bytes plus the 3 header bytes. For
        /// example, 10 bytes gives 13, which is at most 17, so ID 0x01 with a 17-byte report. 100
        /// bytes gives 103, so ID 0x03 with 273 bytes. Anything above 270 bytes uses ID 0x04 with
        /// 1041 bytes, carrying at most 1038 of them.
        /// </summary>
        private void SendReports()
        {
            long Count = USBOutQueue.Count;
            if (Count == 0) return;

            byte ReportID;
            int ReportLen;
            if (Count + 3 <= 17)
            {
                ReportID = 0x01;
                ReportLen = 17;
            }
            else if (Count + 3 <= 81)
            {
                ReportID = 0x02;
                ReportLen = 81;
            }
            else if (Count + 3 <= 273)
            {
                ReportID = 0x03;
                ReportLen = 273;
            }
            else
            {
                ReportID = 0x04;
                ReportLen = 1041;
            }
            byte[] Report = new byte[ReportLen];

            long N = Count;
            // Caps the payload at the report's capacity; the rest stays queued for the next call.
            if (N > ReportLen - 3) N = ReportLen - 3;

            Report[0] = ReportID;
            // Length is stored low byte first in bytes 1 and 2.
            Report[1] = (byte)(N);
            Report[2] = (byte)(N >> 8);

            for (long Pos = 0; Pos < N; Pos++)
            {
                Report[Pos + 3] = USBOutQueue.Dequeue();
            }
            // Unused payload space is filled with 0xaa, so a report always has its full fixed
            // length.
            for (long Pos = 3 + N; Pos < ReportLen; Pos++)
            {
                Report[Pos] = 0xaa;
            }

            Log.WriteLine(ReportToString("TX", Report));
            Conn.WriteReport(Report);
        }

        private void ReceiveReports()
        {
            // A null report means nothing was received, and the queue is left unchanged.
            byte[] Report = Conn.ReadReport();
            if (Report == null) return;

            Log.WriteLine(ReportToString("RX", Report));

            int Len = 0;
            // Only the low nibble selects the size class; the high nibble is decoded separately in
            // ReportToString.
            int ReportID = Report[0] & 0xf;
            switch (ReportID)
            {
                case 0x01:
                    Len = 17;
                    break;
                case 0x02:
                    Len = 81;
                    break;
                case 0x03:
                    Len = 273;
                    break;
                case 0x04:
                    Len = 1041;
                    break;
            }
            if (Len == 0)
            {
                // An unknown size class is treated as a protocol error and thrown, not skipped.
                throw new ApplicationException("Invalid report ID " + Tools.ConvBytesToHexStringWithSpace(Report, 0, 1));
            }

            int N = Report[1] + (Report[2] << 8);
            // The declared length must fit inside the received buffer, or indexing the payload
            // would run past its end.
            if (N > Report.Length - 3)
            {
                throw new ApplicationException("Invalid data length " + N.ToString());
            }

            for (int Pos = 0; Pos < N; Pos++)
            {
                USBInQueue.Enqueue(Report[Pos + 3]);
            }
        }

        /// <summary>
        /// Builds a log line such as "RX: S(0A) ..." with the direction, the high-nibble letter,
        /// the hex length and the payload in hex. It reports malformed reports as text instead of
        /// throwing, so logging never stops the transfer.
        /// </summary>
        private string ReportToString(string Dir, byte[] Report)
        {
            Dir += ": ";

            switch (Report[0] & 0xf0)
            {
                case 0x00:
                    Dir += "S";
                    break;
                case 0x10:
                    Dir += "C";
                    break;
                default:
                    Dir += "Invalid report ID " + Tools.ConvBytesToHexStringWithSpace(Report, 0, 1);
                    return Dir;
            }

            int Len = 0;
            int ReportID = Report[0] & 0xf;
            switch (ReportID)
            {
                case 0x01:
                    Len = 17;
                    break;
                case 0x02:
                    Len = 81;
                    break;
                case 0x03:
                    Len = 273;
                    break;
                case 0x04:
                    Len = 1041;
                    break;
            }
            if (Len == 0)
            {
                return Dir + "Invalid report ID " + Tools.ConvBytesToHexStringWithSpace(Report, 0, 1);
            }

            int N = Report[1] + (Report[2] << 8);
            if (N > Report.Length - 3)
            {
                return Dir + ": Invalid data length " + N.ToString();
            }

            return Dir + "(" + N.ToString("X2") + ") " + Tools.ConvBytesToHexStringWithSpace(Report, 3, N);
        }
    }
}
