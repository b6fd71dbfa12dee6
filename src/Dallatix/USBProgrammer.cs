/*
 * Carries bootloader commands over a BootloaderConnection as fixed-size reports. WriteCommand
 * wraps each command in the smallest of four report sizes. ReadResponse polls the connection until
 * a report arrives or the timeout passes, checks its ID and length, and returns only the payload.
 * Both directions log a one-line dump built by DumpReport.
 */
using System;

namespace Dallatix
{
    /// <summary>
    /// Programmer class for use with a BootloaderConnection.
    /// </summary>
    public class USBProgrammer : Programmer
    {
        private BootloaderConnection Conn;

        public USBProgrammer(BootloaderConnection Conn)
        {
            this.Conn = Conn;
        }

        public override void Open()
        {
            Conn.Open();
        }

        public override void Close()
        {
            Conn.Close();
        }

        public override void WriteCommand(byte[] Command)
        {
            if (Command.Length == 0)
                return;

            byte ReportID = 0;
            int ReportLength = 0;

            // Each report has three header bytes (report ID plus a 16-bit little-endian length)
            // before the command. For example, a 20-byte command needs 23 bytes, which exceeds 17,
            // so report ID 2 with 81 bytes is chosen.
            if (Command.Length + 3 <= 17) { ReportID = 1; ReportLength = 17; }
            else if (Command.Length + 3 <= 81) { ReportID = 2; ReportLength = 81; }
            else if (Command.Length + 3 <= 273) { ReportID = 3; ReportLength = 273; }
            else if (Command.Length + 3 <= 1041) { ReportID = 4; ReportLength = 1041; }
            else throw new ApplicationException("Report exceeds maximum size.");

            byte[] Bytes = new byte[ReportLength];
            Bytes[0] = ReportID;
            Bytes[1] = (byte)Command.Length;
            Bytes[2] = (byte)(Command.Length >> 8);

            Tools.CopyBytes(Bytes, 3, Command, 0, Command.Length);
            // The unused tail is padded so the report is always sent at its full fixed length.
            Tools.FillBytes(Bytes, 3 + Command.Length, 0xAA /* basically random */, ReportLength - Command.Length - 3);

            Log.WriteLine(DumpReport("TX", Bytes));

            Conn.WriteReport(Bytes);
        }

        public override byte[] ReadResponse(int Timeout)
        {
            // The timeout is turned into an absolute deadline by converting milliseconds to ticks.
            DateTime TimeOut = DateTime.Now + new TimeSpan(Timeout * TimeSpan.TicksPerMillisecond);
            byte[] ReceiveBuffer = null;
            // ReadReport returning null means no report is available yet, so this busy-polls until
            // a report arrives or the deadline passes.
            while ((ReceiveBuffer = Conn.ReadReport()) == null && DateTime.Now <= TimeOut)
                continue;
            if (ReceiveBuffer == null)
                throw new ApplicationException("Read timeout occured.");

            Log.WriteLine(DumpReport("RX", ReceiveBuffer));

            int ExpectedLength = 0;
            // Only the low nibble selects the size; DumpReport interprets the high nibble. The
            // expected length here serves only to reject unknown IDs and is not compared with the
            // buffer length.
            switch (ReceiveBuffer[0] & 0x0f)
            {
                case 1: ExpectedLength = 17; break;
                case 2: ExpectedLength = 81; break;
                case 3: ExpectedLength = 273; break;
                case 4: ExpectedLength = 1041; break;
            }
            if (ExpectedLength == 0)
                throw new ApplicationException("Invalid report ID " + Tools.ConvBytesToHexStringWithSpace(ReceiveBuffer, 0, 1));

            // The length is little-endian: bytes 0x05 and 0x01 give 261. It must fit in the buffer
            // after the three header bytes.
            int DataLength = ReceiveBuffer[1] + (ReceiveBuffer[2] << 8);
            if (DataLength > ReceiveBuffer.Length - 3)
                throw new ApplicationException("Invalid data length " + DataLength.ToString());

            // Report just the raw data bytes within the report
            byte[] Data = new byte[DataLength];
            for (int i = 0; i < DataLength; i++)
                Data[i] = ReceiveBuffer[3 + i];
            return Data;
        }

        private string DumpReport(string Dir, byte[] Report)
        {
            Dir += ": ";

            // A high nibble of 0x00 marks a standard report and 0x10 a custom one. Because this
            // only builds log text, bad IDs produce a message rather than an exception.
            switch (Report[0] & 0xf0)
            {
                case 0x00:
                    Dir += "Standard, ";
                    break;
                case 0x10:
                    Dir += "Custom, ";
                    break;
                default:
                    return Dir + "Invalid report ID " + Tools.ConvBytesToHexStringWithSpace(Report, 0, 1);
            }

            int ExpectedLength = 0;
            switch (Report[0] & 0x0f)
            {
                case 1: ExpectedLength = 17; break;
                case 2: ExpectedLength = 81; break;
                case 3: ExpectedLength = 273; break;
                case 4: ExpectedLength = 1041; break;
            }
            if (ExpectedLength == 0)
                return Dir + "Invalid report ID " + Tools.ConvBytesToHexStringWithSpace(Report, 0, 1);

            int DataLength = Report[1] + (Report[2] << 8);
            if (DataLength > Report.Length - 3)
                return Dir + ": Invalid data length " + DataLength.ToString();

            return Dir + DataLength.ToString() + " bytes, " + Tools.ConvBytesToHexStringWithSpace(Report, 3, DataLength);
        }
    }
}
