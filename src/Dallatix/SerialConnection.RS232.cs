/*
 * Defines serial-port and USB-device connections and how each one starts a device's bootloader.
 * RS232Connection opens a temporary port under the same name and sends a fixed byte pattern at
 * three baud rates, while USBSerialConnection writes on its own port, and its subclasses get their
 * port name from a USB device path at construction. CCIDConnection instead opens the device path
 * with CreateFile and sends overlapped DeviceIoControl requests, closing the handle after each
 * request, so Open must be called again before the next one.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;


namespace Dallatix
{
    public class RS232Connection : SerialConnection
    {
        /// <summary>
        /// Defaults to 115200 baud, the first rate StartBootloader uses.
        /// </summary>
        public RS232Connection(string PortName)
            : base(PortName, 115200)
        {
        }

        public RS232Connection(string PortName, int BaudRate)
            : base(PortName, BaudRate)
        {
        }

        /// <summary>
        /// The temporary port is a separate SerialPort, so this object's Port keeps its own baud
        /// rate and settings through the sequence.
        /// </summary>
        public override void StartBootloader()
        {
            // The port is closed during the sequence so the temporary port can use the same name,
            // then reopened only if it was open before.
            bool WasOpen = IsOpen;
            if (IsOpen) Close();

            // Sends "!" three times at 115200 baud, then 0xFF three times at 19200 and at 1200
            // baud, so one of them matches the reader's current speed. The pauses space the bytes
            // apart.
            SerialPort Port = new SerialPort();
            try
            {
                // The local Port hides the inherited field, so base.Port is needed here; only its
                // name is reused, not its other settings.
                Port.PortName = base.Port.PortName;
                Port.BaudRate = 115200;
                Port.Open();
                Thread.Sleep(150);
                Port.Write("!");
                Thread.Sleep(150);
                Port.Write("!");
                Thread.Sleep(150);
                Port.Write("!");
                Thread.Sleep(50);
                Port.Close();

                // The same SerialPort object is reopened at each rate, and BaudRate is changed
                // only while it is closed.
                byte[] Byte = new byte[] { 0xff };
                Port.BaudRate = 19200;
                Port.Open();
                Thread.Sleep(150);
                Port.Write(Byte, 0, 1);
                Thread.Sleep(150);
                Port.Write(Byte, 0, 1);
                Thread.Sleep(150);
                Port.Write(Byte, 0, 1);
                Thread.Sleep(50);
                Port.Close();

                // Last and slowest rate; each rate sends three bytes with a 150 ms pause before
                // each and 50 ms before closing.
                Port.BaudRate = 1200;
                Port.Open();
                Thread.Sleep(150);
                Port.Write(Byte, 0, 1);
                Thread.Sleep(150);
                Port.Write(Byte, 0, 1);
                Thread.Sleep(150);
                Port.Write(Byte, 0, 1);
                Thread.Sleep(50);
                Port.Close();
            }
            catch (Exception e)
            {
                Port.Close();
                // `throw e` resets the stack trace; the temporary port is closed first either way.
                throw e;
            }


            // Not reached when an exception is thrown, so a port that was open before stays closed
            // in that case.
            if (WasOpen) Open();
        }
    }

    /// <summary>
    /// Adds only a bootloader sequence that writes on this object's own port rather than opening a
    /// temporary one.
    /// </summary>
    public class USBSerialConnection : SerialConnection
    {
        public USBSerialConnection(string PortName)
            : base(PortName)
        {
        }

        /// <summary>
        /// Unlike RS232Connection, this writes on the already-open port at its current baud rate.
        /// </summary>
        public override void StartBootloader()
        {
            // Three '!' characters 150 ms apart, with no change of rate and none of the 0xFF
            // bytes.
            WriteChar('!');
            Thread.Sleep(150);
            WriteChar('!');
            Thread.Sleep(150);
            WriteChar('!');
        }
    }

    public class CDCConnection : USBSerialConnection
    {
        /// <summary>
        /// Used both to find the port name in the constructor and by DeviceThere.
        /// </summary>
        const string USBDriver = "usbser";
        const string USBDevicePath = "USB\\VID_09D8&PID_0420\\";

        /// <summary>
        /// The port name is looked up once, when the object is constructed.
        /// </summary>
        public CDCConnection()
            : base(Dallatix.Tools.ReadPortName(Dallatix.Tools.FindUSBDevice(USBDriver, USBDevicePath)))
        {
        }

        /// <summary>
        /// Repeats the lookup on every call, while the constructor resolves the port name only
        /// once.
        /// </summary>
        public static bool DeviceThere()
        {
            return Tools.FindUSBDevice(USBDriver, USBDevicePath) != null;
        }
    }

    public class CCIDCDCConnection : USBSerialConnection
    {
        const string USBDriver = "usbser";
        /// <summary>
        /// MI_01 selects interface 1 of a composite device; this class and CCIDKBDConnection differ
        /// only in product ID.
        /// </summary>
        const string USBDevicePath = "USB\\VID_09D8&PID_0427&MI_01\\";

        public CCIDCDCConnection()
            : base(Dallatix.Tools.ReadPortName(Dallatix.Tools.FindUSBDevice(USBDriver, USBDevicePath)))
        {
        }

        public static bool DeviceThere()
        {
            return Tools.FindUSBDevice(USBDriver, USBDevicePath) != null;
        }
    }

    public class CCIDKBDConnection : USBSerialConnection
    {
        const string USBDriver = "usbser";
        /// <summary>
        /// Same pattern as CCIDCDCConnection with a different product ID.
        /// </summary>
        const string USBDevicePath = "USB\\VID_09D8&PID_042A&MI_01\\";

        public CCIDKBDConnection()
            : base(Dallatix.Tools.ReadPortName(Dallatix.Tools.FindUSBDevice(USBDriver, USBDevicePath)))
        {
        }

        public static bool DeviceThere()
        {
            return Tools.FindUSBDevice(USBDriver, USBDevicePath) != null;
        }
    }

    /// <summary>
    /// StartBootloader and ReadVersion use hDevice as it is, so Open must come before each of them.
    /// </summary>
    public class CCIDConnection : Connection
    {
        /// <summary>
        /// Win32 device handle; -1 means closed, and Open, Close, IsOpen and both request methods
        /// set it or test it against that value.
        /// </summary>
        IntPtr hDevice;

        public CCIDConnection() : base()
        {
            // -1 is the invalid-handle value; IsOpen compares against it.
            hDevice = new IntPtr(-1);
        }

        public static string FindUSBDevice()
        {
            const string USBDevicePath = "usb#vid_09d8&pid_0428#";

            // Enumerates the device paths registered under the given class GUID; they are searched
            // in the order returned.
            string[] Devices = DeviceManagement.FindDevicesFromGuid(Guids.DeviceSetupClassUnknownCCID).ToArray();
            foreach (string Device in Devices)
            {
                // The \\?\ prefix is added before comparing, case is ignored, the first matching
                // path is returned, and null is returned when none match.
                if (Device.StartsWith("\\\\?\\"+USBDevicePath, StringComparison.OrdinalIgnoreCase)) return(Device);
            }
            return null;
        }

        public static bool DeviceThere()
        {
            return FindUSBDevice() != null;
        }

        /// <summary>
        /// FindUSBDevice runs again here, so the path is looked up at each Open, which must follow
        /// every StartBootloader or ReadVersion before another request.
        /// </summary>
        public override void Open()
        {
            // The overlapped DeviceIoControl calls rely on FILE_FLAG_OVERLAPPED.
            hDevice = FileIOApiDeclarations.CreateFile(
                                    FindUSBDevice(),    // file name
                                    FileIOApiDeclarations.GENERIC_READ | FileIOApiDeclarations.GENERIC_WRITE,
                                    FileIOApiDeclarations.FILE_SHARE_READ | FileIOApiDeclarations.FILE_SHARE_WRITE,
                                    null,               // security attributes
                                    FileIOApiDeclarations.OPEN_EXISTING,
                                    FileIOApiDeclarations.FILE_FLAG_OVERLAPPED,
                                    System.IntPtr.Zero  // template file
                                    );
            if (hDevice == new IntPtr(-1))
            {
                throw new ApplicationException("Unable to open port");
            }
        }

        public override void Close()
        {
            // Returns early when already closed, so a second Close does not pass -1 to
            // CloseHandle.
            if (!IsOpen) return;
            FileIOApiDeclarations.CloseHandle(hDevice);
            hDevice = new IntPtr(-1);
        }

        public override bool IsOpen
        {
            get
            {
                return (hDevice != new IntPtr(-1));
            }
        }

        public unsafe override void StartBootloader()
        {
            // Manual-reset event, created unsignalled, which the overlapped request signals when
            // it finishes.
            IntPtr hEvent = FileIOApiDeclarations.CreateEvent(null, true, false, null);
            if (hEvent == new IntPtr(-1))
            {
                FileIOApiDeclarations.CloseHandle(hDevice);
                hDevice = new IntPtr(-1);
                throw new ApplicationException("Unable to create event");
            }

            FileIOApiDeclarations.OVERLAPPED ovrlp = new FileIOApiDeclarations.OVERLAPPED();
            ovrlp.hEvent = hEvent;
            GCHandle OverlappedHandle = GCHandle.Alloc(ovrlp, GCHandleType.Pinned); //The request writes into ovrlp until it completes

            // Only the control code is sent, with no input or output buffer; the call succeeds at
            // once, fails, or reports ERROR_IO_PENDING and finishes later.
            if ( ! FileIOApiDeclarations.DeviceIoControl(
                                    hDevice,
                                    WinSCard.SCARD_CTL_CODE(2049),
                                    null, 0,
                                    null, 0, null,
                                    ovrlp
                                )
                )
            {
                // The wait is 2 seconds before the request is cancelled.
                if (Win32.GetLastError() == Win32.ERROR_IO_PENDING)
                {
                    // WaitForSingleObject returns 0 when the event is signalled; any other result,
                    // a 2000 ms timeout or a failure, cancels pending I/O on the handle.
                    if (FileIOApiDeclarations.WaitForSingleObject(ovrlp.hEvent, 2000) != 0)
                    {
                        FileIOApiDeclarations.CancelIo(hDevice);
                    }
                }
            }

            // The device handle is always closed after the request, so the connection must be
            // reopened before further use.
            FileIOApiDeclarations.CloseHandle(hDevice);
            hDevice = new IntPtr(-1);
            FileIOApiDeclarations.CloseHandle(hEvent);
            OverlappedHandle.Free();
        }

        public unsafe string ReadVersion()
        {
            IntPtr hEvent = FileIOApiDeclarations.CreateEvent(null, true, false, null);
            if (hEvent == new IntPtr(-1))
            {
                FileIOApiDeclarations.CloseHandle(hDevice);
                hDevice = new IntPtr(-1);
                throw new ApplicationException("Unable to create event");
            }

            FileIOApiDeclarations.OVERLAPPED ovrlp = new FileIOApiDeclarations.OVERLAPPED();
            ovrlp.hEvent = hEvent;
            GCHandle OverlappedHandle = GCHandle.Alloc(ovrlp, GCHandleType.Pinned); //The request writes into ovrlp until it completes

            UInt32 ReturnedBytes = 0;
            // 200-byte output buffer; ReturnedBytes limits how much of it is decoded.
            byte[] Bytes = new byte[200];

            // Pins Bytes so its address stays fixed while the driver writes into it.
            fixed (byte* b = Bytes)
            {
                if ( ! FileIOApiDeclarations.DeviceIoControl(
                                        hDevice,
                                        WinSCard.SCARD_CTL_CODE(2050),
                                        null, 0,
                                        b, (UInt32) Bytes.Length, &ReturnedBytes,
                                        ovrlp
                                    )
                    )
                {
                    if (Win32.GetLastError() == Win32.ERROR_IO_PENDING)
                    {
                        if (FileIOApiDeclarations.WaitForSingleObject(ovrlp.hEvent, 2000) != 0)
                        {
                            FileIOApiDeclarations.CancelIo(hDevice);
                        }
                        else
                        {
                            // After a signalled wait, stores the transferred byte count in
                            // ReturnedBytes; with the last argument false it does not wait.
                            FileIOApiDeclarations.GetOverlappedResult(hDevice, ovrlp, &ReturnedBytes, false);
                        }
                    }
                }
            }

            // As in StartBootloader, the handle is closed whether the request succeeded, timed out
            // or failed.
            FileIOApiDeclarations.CloseHandle(hDevice);
            hDevice = new IntPtr(-1);
            FileIOApiDeclarations.CloseHandle(hEvent);
            OverlappedHandle.Free();

            // Only the bytes the driver reported as returned are decoded; ReturnedBytes stays 0 if
            // the call did not fill it.
            return System.Text.Encoding.ASCII.GetString(Tools.CopyBytesFrom(Bytes, 0, (int)ReturnedBytes));
        }

    }

    public class USBToshibaConnection : USBSerialConnection
    {
        const string USBDriver = "silabser";
        const string USBDevicePath = "USB\\VID_09D8&PID_0423\\";

        /// <summary>
        /// The port name is resolved once at construction, as in CDCConnection.
        /// </summary>
        public USBToshibaConnection()
            : base(Dallatix.Tools.ReadPortName(Dallatix.Tools.FindUSBDevice(USBDriver, USBDevicePath)))
        {
        }

        public static bool DeviceThere()
        {
            return Tools.FindUSBDevice(USBDriver, USBDevicePath) != null;
        }
    }
}
