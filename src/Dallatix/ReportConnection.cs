/*
 * Wraps an HIDDevice in a connection whose report reads and writes throw by default, and adds
 * three subclasses that each open a fixed vendor and product ID and send writes as feature
 * reports. Each subclass's static DeviceThere looks for a matching USB device by driver name and
 * device-path prefix without opening it. The two keyboard classes build the same feature-report
 * commands, and the bootloader class alone reads input reports.
 */
using System;

namespace Dallatix
{
	/// <summary>
	/// HID-based connection; subclasses decide how the device is opened and which report calls
	/// work.
	/// </summary>
	public abstract class ReportConnection : Connection
    {
        /// <summary>
        /// Created in the constructor and shared by Close, IsOpen and every subclass's report
        /// calls; it is opened only in the subclasses' Open.
        /// </summary>
        internal HIDDevice Device;

        public ReportConnection() : base()
        {
            Device = new HIDDevice();
        }

        public override void Close()
        {
            Device.Close();
        }

        public override bool IsOpen
        {
            get
            {
                return Device.IsOpen;
            }
        }

        /// <summary>
        /// The base report methods throw, so a subclass supports only the calls it overrides: no
        /// class here overrides WriteReport(string), and only BootloaderConnection overrides
        /// ReadReport.
        /// </summary>
        public virtual void WriteReport(byte[] Report)
        {
            throw new ApplicationException("Not implemented!");
        }

        public virtual void WriteReport(string String)
        {
            throw new ApplicationException("Not implemented!");
        }

        public virtual byte[] ReadReport()
        {
            throw new ApplicationException("Not implemented!");
        }
    }

    public class BootloaderConnection : ReportConnection
    {
        public static bool DeviceThere()
        {
            // The vendor and product IDs in this path match the ones Open passes to Device.Open.
            return Tools.FindUSBDevice("hidusb", "USB\\VID_09D8&PID_000A\\") != null;
        }

        public override void Open()
        {
            // Opened with read access only, while reports go out as feature reports.
            Device.Open(0x09D8, 0x00A, FileIOApiDeclarations.GENERIC_READ);
        }

        public override void WriteReport(byte[] Report)
        {
            Device.OutFeatureReport(Report);
        }

        public override byte[] ReadReport()
        {
            return Device.InReport();
        }
    }

    public class KeyboardConnection : ReportConnection
    {
        public static bool DeviceThere()
        {
            return Tools.FindUSBDevice("kbdhid", "HID\\VID_09D8&PID_0410\\") != null;
        }

        public override void Open()
        {
            // Access flags of 0 are passed here, unlike the read-only open in
            // BootloaderConnection.
            Device.Open(0x09D8, 0x410, 0);
        }

        public override void WriteReport(byte[] Report)
        {
            Device.OutFeatureReport(Report);
        }

        public override void StartBootloader()
        {
            // Feature report sized by the device's reported capability. Byte 0 is report ID 0,
            // followed by eight 0xFF bytes; the buffer must hold at least 9 bytes.
            byte[] Report = new byte[Device.Capabilities.FeatureReportByteLength];
            Report[0] = 0;
            Tools.FillBytes(Report, 1, 0xff, 8);
            WriteReport(Report);
        }

        public override void AskVersion()
        {
            // A new array is zeroed, so bytes after index 8 stay 0; with a 9-byte capability the
            // report is 00 FF FF FF FF FF FF FF FE.
            byte[] Report = new byte[Device.Capabilities.FeatureReportByteLength];
            Report[0] = 0;
            Tools.FillBytes(Report, 1, 0xff, 7);
            // Same as the bootloader request except the eighth payload byte is 0xFE instead of
            // 0xFF.
            Report[8] = 0xfe;
            WriteReport(Report);
        }
    }

    public class KeyboardNTWareConnection : ReportConnection
    {
        public static bool DeviceThere()
        {
            return Tools.FindUSBDevice("kbdhid", "HID\\VID_171B&PID_2001\\") != null;
        }

        public override void Open()
        {
            Device.Open(0x171B, 0x2001, 0);
        }

        public override void WriteReport(byte[] Report)
        {
            Device.OutFeatureReport(Report);
        }

        public override void StartBootloader()
        {
            // Same command bytes as KeyboardConnection.StartBootloader; the two keyboard classes
            // differ only in the device IDs they look for and open.
            byte[] Report = new byte[Device.Capabilities.FeatureReportByteLength];
            Report[0] = 0;
            Tools.FillBytes(Report, 1, 0xff, 8);
            WriteReport(Report);
        }

        public override void AskVersion()
        {
            byte[] Report = new byte[Device.Capabilities.FeatureReportByteLength];
            Report[0] = 0;
            Tools.FillBytes(Report, 1, 0xff, 7);
            Report[8] = 0xfe;
            WriteReport(Report);
        }
    }
}
