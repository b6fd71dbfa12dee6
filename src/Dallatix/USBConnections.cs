/*
 * Implements connections to several USB devices: four classes built on ReportConnection and one
 * WinUSB device. Each report class pairs a static DeviceThere check on a vendor and product ID
 * string with an Open that passes the same IDs in decimal to Device.Open. It also builds the byte
 * reports for its bootloader request, and in some classes a version request, sending them as
 * feature or output reports depending on the device. VelraBexConnection opens the WinUSB device
 * directly and tracks in InitLevel how far opening got, so Close undoes only what succeeded. It
 * writes to the bulk OUT pipe, reads the bulk IN pipe through one overlapped read that is polled
 * and then restarted, and sends vendor control requests.
 */
using System;

namespace Dallatix
{
    public class SolrenoConnection : ReportConnection
    {
        #region Global Dev

        public static bool DeviceThere()
        {
            // The ID string names VID 09D8 and PID 0424, the same pair Open passes in decimal as
            // 2520 and 1060.
            return (Tools.FindUSBDevice(@"hidusb", @"USB\VID_09D8&PID_0424\") != null);
        }

        public override void Open()
        {
            Device.Open(2520, 1060, FileIOApiDeclarations.GENERIC_READ);
        }

        public override void WriteReport(byte[] Report)
        {
            Device.OutFeatureReport(Report);
        }

        public override byte[] ReadReport()
        {
            return Device.InReport();
        }

        public override void StartBootloader()
        {
            // The array starts zeroed with index 0 as the report ID, so any bytes FillBytes does
            // not set stay zero.
            byte[] Report = new byte[Device.Capabilities.FeatureReportByteLength];
            Report[0] = 0;
            Tools.FillBytes(Report, 1, 0xff, 8);
            WriteReport(Report);
        }

        public override void AskVersion()
        {
            byte[] Report = new byte[Device.Capabilities.FeatureReportByteLength];
            Tools.FillBytes(Report, 1, 0xff, 7);
            // Differs from StartBootloader only in filling one byte fewer and putting 0xfe at
            // index 8, so the feature report must be at least 9 bytes long.
            Report[8] = 0xfe;
            WriteReport(Report);
        }
        #endregion
        #region Specifics
        public void WriteCommand(int Command, int Count, int Source, int Pitch, int Quiet)
        {
            byte[] Report = new byte[Device.Capabilities.FeatureReportByteLength];

            Report[0] = 0;
            // Each argument is cut to its low byte, so a Count of 300 is sent as 44; indexes 6 to
            // 8 stay zero and the report must be at least 9 bytes long.
            Report[1] = (byte)Command;
            Report[2] = (byte)Count;
            Report[3] = (byte)Source;
            Report[4] = (byte)Pitch;
            Report[5] = (byte)Quiet;
            Report[6] = 0;
            Report[7] = 0;
            Report[8] = 0;

            WriteReport(Report);
        }
        #endregion
    }

    public class CCIDHIDConnection : ReportConnection
    {
        #region Static
        public static bool DeviceThere()
        {
            // MI_01 restricts the check to interface 1 of the composite device with VID 09D8 and
            // PID 0425.
            return (Tools.FindUSBDevice(@"hidusb", @"USB\VID_09D8&PID_0425&MI_01\") != null);
        }

        public static string GetDeviceInterfacePath()
        {
            foreach (string InterfacePath in DeviceManagement.FindDevicesFromGuid(Guids.DevInterfaceUSBDevice))
            {
                // ToUpper makes the match case-insensitive; the first path naming both IDs is
                // returned.
                if(InterfacePath.ToUpper().Contains(@"VID_09D8") && InterfacePath.ToUpper().Contains(@"PID_0425"))
                    return InterfacePath;
            }
            return null;
        }
        #endregion

        #region Instance
        public override void Open()
        {
            // Unlike the other report classes, no access rights are requested (0).
            Device.Open(2520, 1061, 0);
        }

        public override void StartBootloader()
        {
            byte[] Report = new byte[Device.Capabilities.FeatureReportByteLength];
            Report[0] = 0;
            Tools.FillBytes(Report, 1, 0xff, 8);
            // Sends directly through Device rather than WriteReport; the bytes match the request
            // built by SolrenoConnection.StartBootloader.
            Device.OutFeatureReport(Report);
        }
        #endregion
    }

    public class DallatixReportConnection : ReportConnection
    {
        #region Global Dev
        public static bool DeviceThere()
        {
            return (Tools.FindUSBDevice(@"hidusb", @"USB\VID_09D8&PID_0426\") != null);
        }

        public override void Open()
        {
            Device.Open(2520, 1062, FileIOApiDeclarations.GENERIC_READ);
        }

        public override void WriteReport(byte[] Report)
        {
            Device.OutFeatureReport(Report);
        }

        public override byte[] ReadReport()
        {
            return Device.InReport();
        }

        public override void StartBootloader()
        {
            // A fixed 17-byte report that is not sized from Capabilities; bytes 1 to 3 stay the
            // same while index 0 alternates between 0x1 and 0x11.
            byte[] Report = new byte[17];
            Report[1] = 0x1;
            Report[2] = 0;
            Report[3] = 0x21;
            Report[0] = 0x1; 
            WriteReport(Report);
            Report[0] = 0x11; 
            WriteReport(Report);
            // The pair of writes is sent three times with 150 ms pauses, six writes in all.
            System.Threading.Thread.Sleep(150);
            Report[0] = 0x1; 
            WriteReport(Report);
            Report[0] = 0x11; 
            WriteReport(Report);
            System.Threading.Thread.Sleep(150);
            Report[0] = 0x1; 
            WriteReport(Report);
            Report[0] = 0x11; 
            WriteReport(Report);
        }
        #endregion
    }

    public class NuanceReportConnection : ReportConnection
    {
        #region Global Dev
        public static bool DeviceThere()
        {
            return (Tools.FindUSBDevice(@"hidusb", @"USB\VID_09D8&PID_0406\") != null);
        }

        public override void Open()
        {
            // 1030 is PID 0x0406; read and write access are asked for, since this reader takes
            // output reports instead of feature reports.
            Device.Open(2520, 1030, FileIOApiDeclarations.GENERIC_READ | FileIOApiDeclarations.GENERIC_WRITE);
        }

        public override void WriteReport(byte[] Report)
        {
            Device.OutReport(Report);
        }

        public override void WriteReport(string String) //Command with or without data
        {
            // Output report layout: report ID, mode byte, payload length, then the ASCII payload
            // from index 3; "?" becomes 00 00 01 3F with the rest zero.
            byte[] Report = new byte[Device.Capabilities.OutputReportByteLength];

            // Characters outside ASCII are encoded as '?'.
            byte[] StringBytes = System.Text.Encoding.ASCII.GetBytes(String);

            Report[0] = 0; //ReportID, must be zero
            Report[1] = 0; //ASCII Mode (0 or 1)
            // The length is held in one byte, and the payload must fit in OutputReportByteLength
            // minus 3 bytes.
            Report[2] = (byte)StringBytes.Length; //Payload size
            Tools.CopyBytes(Report, 3, StringBytes, 0, StringBytes.Length);

            WriteReport(Report);
        }

        public override byte[] ReadReport()
        {
            return Device.InReport();
        }

        public override void StartBootloader()
        {
            // The one-character command is sent three times, 150 ms apart, as AskVersion does with
            // "?".
            WriteReport("!");
            System.Threading.Thread.Sleep(150);
            WriteReport("!");
            System.Threading.Thread.Sleep(150);
            WriteReport("!");
        }

        public override void AskVersion()
        {
            WriteReport("?");
            System.Threading.Thread.Sleep(150);
            WriteReport("?");
            System.Threading.Thread.Sleep(150);
            WriteReport("?");
        }
        #endregion
    }

    public class VelraBexConnection : Connection
    {
        #region Local constants
        /// <summary>
        /// Sent as the second data byte of the LED request; the enum's default values give Off 0,
        /// On 1, Flash 2.
        /// </summary>
        public enum LEDState
        {
            Off,
            On,
            Flash
        };

        const byte USB_REQ_SET_AVR_LED = 0x93;
        const byte USB_REQ_START_BOOTLOADER = 0xEE;
        const byte USB_REQ_ASK_VERSION = 0xEF;
        #endregion

        #region Global variables
        public int InitLevel; //0 closed 1 handle open 2 initialized
        /// <summary>
        /// Handle from CreateFile, valid while InitLevel is at least 1.
        /// </summary>
        public IntPtr hDevice;
        /// <summary>
        /// WinUSB interface handle, valid only while InitLevel is 2.
        /// </summary>
        public IntPtr hInterface;
        public FileIOApiDeclarations.OVERLAPPED ReadOverlapped;
        public System.Runtime.InteropServices.GCHandle ReadOverlappedHandle; //Keeps ReadOverlapped in place while a read is pending
        /// <summary>
        /// The 64-byte pinned buffer that the pending read fills; it is created in Open.
        /// </summary>
        public byte[] ReadBuffer;
        #endregion

        #region Global Dev
        public VelraBexConnection()
            : base()
        {
            InitLevel = 0;
        }
        #endregion

        #region Global Dev
        public static string GetDeviceInterfacePath()
        {
            // Each path is checked for PID 1004 and then PID 1003, so the first path in
            // enumeration order carrying either one is used.
            System.Collections.Generic.List<string> InterfacePaths = DeviceManagement.FindDevicesFromGuid(Guids.DevInterfaceUSBDevice);
            foreach (string InterfacePath in InterfacePaths)
            {
                if (InterfacePath.ToUpper().Contains(@"VID_171B") && InterfacePath.ToUpper().Contains(@"PID_1004"))
                    return InterfacePath;

                if (InterfacePath.ToUpper().Contains(@"VID_171B") && InterfacePath.ToUpper().Contains(@"PID_1003"))
                    return InterfacePath;
            }
            return null;
        }

        public static bool DeviceThere()
        {
            return (GetDeviceInterfacePath() != null);
        }

        public override bool IsOpen
        {
            get
            {
                return (InitLevel != 0);
            }
        }

        private unsafe void SetPipePolicy(byte PipeID, int PolicyType, int Value)
        {
            // 4 is the byte size of Value, whose address is passed; on failure the connection is
            // closed before throwing, so the handles opened so far are released.
            if (!WinUSB.WinUsb_SetPipePolicy(hInterface, PipeID, PolicyType, 4, &Value))
            {
                Close();
                throw (new ApplicationException(@"Unable to open port 3"));
            }
        }
        public override unsafe void Open()
        {
            // Open can be called on an already open connection, because Close first releases the
            // earlier handles; Read relies on this to restart reading.
            Close(); //Release previous resources

            //***Setup device access***
            string InterfacePath = GetDeviceInterfacePath();

            if (InterfacePath == null)
                throw (new ApplicationException(@"Device not found"));

            // FILE_FLAG_OVERLAPPED is needed so WinUSB can run the overlapped read started at the
            // end of Open.
            hDevice = FileIOApiDeclarations.CreateFile
                                            (InterfacePath,
                                            FileIOApiDeclarations.GENERIC_READ | FileIOApiDeclarations.GENERIC_WRITE,
                                            FileIOApiDeclarations.FILE_SHARE_READ | FileIOApiDeclarations.FILE_SHARE_WRITE,
                                            null,
                                            FileIOApiDeclarations.OPEN_EXISTING,
                                            FileIOApiDeclarations.FILE_FLAG_OVERLAPPED,
                                            IntPtr.Zero);

            // -1 is INVALID_HANDLE_VALUE; nothing has been acquired yet, so no Close is needed
            // before throwing.
            if (hDevice == new IntPtr(-1))
                throw (new ApplicationException(@"Unable to open port 1"));

            // InitLevel is raised right after each resource is acquired, so Close after a later
            // failure frees exactly that resource.
            InitLevel = 1;

            //***Initialize USB interface***
            fixed (IntPtr* pInterface = &hInterface)
                if (!WinUSB.WinUsb_Initialize(hDevice, pInterface))
                {
                    Close();
                    throw (new ApplicationException(@"Unable to open port 2"));
                }

            InitLevel = 2;

            //***Set desired pipe behavior***
            SetPipePolicy(0x81, 1, 1); //Bulk IN endpoint, short packet terminate

            //***Prepare for asynchronous reading***
            ReadBuffer = GC.AllocateArray<byte>(64, true); //Pinned, as the pending read writes into it
            // Leaves one read pending on the bulk IN pipe for Read to collect.
            StartRead();
        }

        public override void Close()
        {
            //***Free up resources***
            if (InitLevel >= 2)
                WinUSB.WinUsb_Free(hInterface);

            // Resources are released in the reverse order of Open, guided by InitLevel, so Close
            // also works after a partial Open.
            if (InitLevel >= 1)
                FileIOApiDeclarations.CloseHandle(hDevice);
            // Frees the pin taken in StartRead so the next StartRead can allocate a new one.
            if (ReadOverlappedHandle.IsAllocated)
                ReadOverlappedHandle.Free();

            //***Set port state to Closed***
            InitLevel = 0;
        }

        //Blocking write
        public unsafe void Write(byte[] Bytes)
        {
            if (!IsOpen)
                throw (new ApplicationException(@"Port is closed"));

            int n;
            // Bytes stays pinned for the whole synchronous call; a call that fails, or that
            // transfers fewer bytes than given, throws.
            fixed (byte* p = Bytes)
                if (!WinUSB.WinUsb_WritePipe(hInterface, 0x01, p, Bytes.Length, &n, null)) //Bulk OUT endpoint
                    throw (new ApplicationException(@"WinUsb_WritePipe failed"));

            if (n < Bytes.Length)
                throw (new ApplicationException(@"Write error"));
        }

        private unsafe void StartRead()
        {
            if (!IsOpen)
                throw (new ApplicationException(@"Port is closed"));

            // Each read gets a fresh OVERLAPPED with zero offsets and no event attached.
            ReadOverlapped = new FileIOApiDeclarations.OVERLAPPED();
            ReadOverlapped.Offset = 0;
            ReadOverlapped.OffsetHigh = 0;
            ReadOverlapped.hEvent = IntPtr.Zero;
            ReadOverlappedHandle = System.Runtime.InteropServices.GCHandle.Alloc(ReadOverlapped, System.Runtime.InteropServices.GCHandleType.Pinned);

            // ERROR_IO_PENDING means the read was queued and will complete into ReadBuffer later,
            // which Read polls for.
            fixed (byte* p = ReadBuffer)
                if (!WinUSB.WinUsb_ReadPipe(hInterface, 0x81, p, ReadBuffer.Length, null, ReadOverlapped)) //Bulk IN endpoint
                    if (Win32.GetLastError() != Win32.ERROR_IO_PENDING)
                        throw (new ApplicationException(@"Read error 1, " + Win32.GetLastError().ToString()));
                    else
                        return;

            throw (new ApplicationException(@"Read error 2, " + Win32.GetLastError().ToString()));
        }

        public unsafe byte[] Read()
        {
            if (!IsOpen)
                throw (new ApplicationException(@"Port is closed"));

            int n = 0;

            // Polls without waiting (last argument false); ERROR_IO_INCOMPLETE means the read is
            // still pending, so null is returned and the caller tries again later.
            fixed (byte* p = ReadBuffer)
                if (!WinUSB.WinUsb_GetOverlappedResult(hInterface, ReadOverlapped, &n, false))
                {
                    if (Win32.GetLastError() != Win32.ERROR_IO_INCOMPLETE)
                        throw (new ApplicationException(@"Read error 3, " + Win32.GetLastError().ToString()));
                    return null; //No data yet
                }

            // n is the byte count the completed read reported, at most the 64 bytes of ReadBuffer.
            byte[] Bytes = Tools.CopyBytesFrom(ReadBuffer, 0, n);

            // After each completed read the connection sleeps one second and reopens through Open,
            // which queues the next read, so every returned chunk costs at least a second.
            System.Threading.Thread.Sleep(1000); //Wait for a while then restart the reading engine
            Open();

            return Bytes;
        }

        public unsafe void SetLEDs(bool Red, bool Yellow, bool Green, LEDState NewState)
        {
            // Byte 0 is a colour mask with red 1, yellow 2 and green 4, so red plus green gives 5;
            // byte 1 is the LEDState value.
            byte[] Report = new byte[2];
            Report[0] = 0;
            if (Red)
                Report[0] |= 1;
            if (Yellow)
                Report[0] |= 2;
            if (Green)
                Report[0] |= 4;
            Report[1] = (byte)NewState;

            // A vendor request on the control endpoint carrying the 2-byte report as its data;
            // failure throws with the last Win32 error.
            WinUSB.WINUSB_SETUP_PACKET SetupPacket = new WinUSB.WINUSB_SETUP_PACKET();
            SetupPacket.RequestType = 0x40; //USB_ENDPOINT_OUT | PP_VENDOR | TO_DEVICE
            SetupPacket.Request = USB_REQ_SET_AVR_LED;
            SetupPacket.Value = 0;
            SetupPacket.Index = 0;
            SetupPacket.Length = (ushort)Report.Length;
            int ByteDone = 0;

            fixed (byte* p = Report)
                if (!WinUSB.WinUsb_ControlTransfer(hInterface, SetupPacket, p, Report.Length, &ByteDone, null))
                    throw (new ApplicationException(@"Control error 1, " + Win32.GetLastError().ToString()));
        }

        public override unsafe void StartBootloader()
        {
            // A zero-length vendor request with no data stage, so the buffer is null and the
            // length 0.
            WinUSB.WINUSB_SETUP_PACKET SetupPacket = new WinUSB.WINUSB_SETUP_PACKET();
            SetupPacket.RequestType = 0x40; //USB_ENDPOINT_OUT | PP_VENDOR | TO_DEVICE
            SetupPacket.Request = USB_REQ_START_BOOTLOADER;
            SetupPacket.Value = 0;
            SetupPacket.Index = 0;
            SetupPacket.Length = 0;

            if (!WinUSB.WinUsb_ControlTransfer(hInterface, SetupPacket, null, 0, null, null))
                throw (new ApplicationException(@"Control error 2, " + Win32.GetLastError().ToString()));
        }
        public override unsafe void AskVersion()
        {
            // The same zero-length vendor request as StartBootloader; only the request code
            // differs.
            WinUSB.WINUSB_SETUP_PACKET SetupPacket = new WinUSB.WINUSB_SETUP_PACKET();
            SetupPacket.RequestType = 0x40; //USB_ENDPOINT_OUT | PP_VENDOR | TO_DEVICE
            SetupPacket.Request = USB_REQ_ASK_VERSION;
            SetupPacket.Value = 0;
            SetupPacket.Index = 0;
            SetupPacket.Length = 0;

            if (!WinUSB.WinUsb_ControlTransfer(hInterface, SetupPacket, null, 0, null, null))
                throw (new ApplicationException(@"Control error 3, " + Win32.GetLastError().ToString()));
        }
        #endregion
    }
}
