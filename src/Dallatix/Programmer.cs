using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallatix
{
    /// <summary>
    /// A base class of both the RS232Programmer and USBProgrammer classes, defining everything that they have in common.
    /// </summary>
    public abstract class Programmer
    {
        // Bootloader commands.
        public const byte RD_VER = 0x00;     // Read version of bootloader program
        public const byte RD_MEM = 0x01;     // Read from memory
        public const byte WR_MEM = 0x02;     // Write to memory
        public const byte ER_MEM = 0x03;     // Erase memory
        public const byte RD_EE = 0x04;     // Read EEPROM Memory
        public const byte WR_EE = 0x05;     // Write EEPROM Memory
        public const byte CRYPT_INIT = 0x08;     // Crypt write memory
        public const byte START_APP = 0x09;     // Start app
        public const byte UNLOCK = 0x0A;
        public const byte RD_PROCINFO = 0x0B;     // Read chip flash size [KByte])
        public const byte FLASH_ERASE = 0x0C;     // Erase memory flash sectors
        public const byte RD_FWINFO = 0x0D;     // Read chip firmware, and device type
        public const byte WR_APP = 0x0E;     // Write firmware
        public const byte WR_INFO_OLD = 0x0F;     // Write info block (old style)
        public const byte RD_INFO = 0x10;
        public const byte RD_DEVID = 0x11;     // Read chip specific ID
        public const byte SET_SENSE = 0x12;     // Set ATR (Reader only, this answer causes the reader to disconnect from the device controlling it.)
        public const byte WR_INFO = 0x13;     // Write info block (new style)

        private const int ERR_NONE = 0x00;
        private const int ERR_GENERAL = 0x01;
        private const int ERR_ERASE = 0x02;
        private const int ERR_PROG = 0x03;
        private const int ERR_VERIFY = 0x04;
        private const int ERR_PARA = 0x05;
        private const int ERR_FIRMWARE = 0x06;
        private const int ERR_VERSION = 0x07;
        private const int ERR_OBSOLETE = 0x08;
        private const int ERR_RANGE = 0x09;

        //---------------
        // Class Command
        //---------------
        public class Command : List<byte>
        {
            void Init()
            {
                Writer = new ByteListWriter(this);
            }

            public Command(byte Command) { Init(); Writer.WriteByte(Command, ""); }
            public Command(byte Command, uint UInt) { Init(); Writer.WriteByte(Command, ""); Writer.WriteUInt(UInt, ""); }
            public Command(byte Command, int Address, int Count) { Init(); Writer.WriteByte(Command, ""); Writer.WriteInt(Address, ""); Writer.WriteShort(Count, ""); }
            public Command(byte Command, int Address, byte[] Data) { Init(); Writer.WriteByte(Command, ""); Writer.WriteInt(Address, ""); Writer.WriteBytes(Data, ""); }
            public Command(byte Command, byte[] Data) { Init(); Writer.WriteByte(Command, ""); Writer.WriteBytes(Data, ""); }

            private ByteListWriter Writer;
        }

        //------------------------
        // Class ReadVersionResult
        //------------------------
        public class ReadVersionResult
        {
            public ReadVersionResult(byte[] Response)
            {
                // The reply starts with a status byte, so the fields start at index 1. Multi-byte
                // values are little-endian, e.g. bytes 0x05,0x01 give version 0x105, shown as
                // "1.05".
                Version = Response[1] + 256 * Response[2];
                DeviceType = new TWN4.DeviceType(Response[3]);
                FlashSize = Response[4];
            }

            public static string GetVersionString(int Version)
            {
                // The high byte is printed in hex without padding and the low byte in two hex
                // digits, e.g. 0x10A gives "1.0A".
                return String.Format("{0}.{1}", (Version/256).ToString("X"), (Version%256).ToString("X2"));
            }

            public string GetVersionString()
            {
                return GetVersionString(Version);
            }

            public int Version;
            public TWN4.DeviceType DeviceType;
            public int FlashSize;
        }

        //------------------------------
        // Class ReadFirmwareInfoResult
        //------------------------------
        public class ReadFirmwareInfoResult
        {
            /// <summary>
            /// Expects the 7-byte reply checked by ReadFirmwareInfo: a status byte, then three
            /// little-endian 16-bit values.
            /// </summary>
            public ReadFirmwareInfoResult(byte[] Response)
            {
                DeviceType = Response[1] + 256 * Response[2];
                FirmwareBranch = Response[3] + 256 * Response[4];
                FirmwareVersion = Response[5] + 256 * Response[6];
            }

            public string GetDeviceTypeString()
            {
                switch (DeviceType)
                {
                    case 0x80: return "TWN4 Core";
                    case 0x82: return "TWN4 Mini";
                    case 0x83: return "TWN4 Nano";
                }

                return "Unknown type " + DeviceType.ToString();
            }

            public string GetVersionString()
            {
                return String.Format("{0}.{1}", (FirmwareVersion / 256).ToString("X"), (FirmwareVersion % 256).ToString("X2"));
            }

            public string GetBranchString()
            {
                // The branch numbers were reassigned after version 0x109, so the same number maps
                // to different names on either side of it. For example, branch 1 is "Standard" up
                // to 1.09 and "Keyboard" above it.
                if (FirmwareVersion <= 0x109)
                {
                    switch (FirmwareBranch)
                    {
                        case 1: return "Standard";
                        case 2: return "Echo";
                        case 3: return "Delta";
                        case 4: return "Omega";
                        case 5: return "IT1";
                        case 6: return "IT2";
                        case 7: return "Keyboard";
                        case 8: return "CE";
                        case 9: return "Mk";
                        case 10: return "Xtra";

                        case 11: return "NFC";
                        case 12: return "Production";
                    }
                }
                else
                {
                    switch (FirmwareBranch)
                    {
                        case 1: return "Keyboard";
                        case 2: return "CDC";
                        case 3: return "FTDI";
                        case 4: return "Toshiba";
                        case 5: return "Delta";
                        case 6: return "Omega";
                        case 7: return "SF";
                        case 8: return "RD";
                        case 9: return "CCID+HID";
                        case 10: return "Reports";

                        case 11: return "CCID+CDC";
                        case 12: return "CCID";
                        case 13: return "BootProg";
                        case 14: return "Sigma";
                        case 15: return "Gamma";
                        case 16: return "Epsilon";
                        case 17: return "Zeta";

                        case 18: return "VelraBex";
                        case 19: return "CCID/KBD";
                    }
                }

                return "Unknown branch " + FirmwareBranch.ToString();
            }

            public int DeviceType;
            public int FirmwareBranch;
            public int FirmwareVersion;
        }

        public abstract void Open();
        public abstract void Close();
        public abstract void WriteCommand(byte[] Command);
        public abstract byte[] ReadResponse(int ReadTimeout);

        /// <summary>
        /// Method for writing a command, and reading the response.
        /// </summary>
        /// <param name="Command">Bytes to be written as a command. Will be the raw data within the USB report</param>
        /// <param name="ExpectedLength">Expected length of the response. If something else is received then an Exception is thrown.</param>
        /// <param name="ReadTimeout">Time to wait for response in milliseconds.</param>
        /// <returns>Raw data bytes contained within the response</returns>
        public byte[] WriteCommandReadResponse(byte[] Command, int ExpectedLength, int ReadTimeout)
        {
            WriteCommand(Command);

            byte[] Response = ReadResponse(ReadTimeout);

            if (Response.Length == 0)
                throw new ApplicationException("Response contains no data");

            if (Response[0] != ERR_NONE)
                throw new ApplicationException(GetErrorString(Response[0]));

            if (Response.Length != ExpectedLength)
                throw new ApplicationException("Response contains unexpected number of bytes");

            return Response;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Programmer()
        {
            Log = new Logger();
        }

        //---- Bootloader commands, used for programming ---------------------------------------------------------

    #region Bootloader command

        /// <summary>
        /// Command to read version of bootloader program.
        /// </summary>
        /// <returns>ReadVersionResult class object containing the version, device type and flash size.</returns>
        public ReadVersionResult ReadVersion()
        {
            return new ReadVersionResult(
                WriteCommandReadResponse(new byte[] {RD_VER}, 5, 500));
        }

        /// <summary>
        /// Command to read firmware information
        /// </summary>
        /// <returns>Device type, firmware branch and version.</returns>
        public ReadFirmwareInfoResult ReadFirmwareInfo()
        {
            // This does not use WriteCommandReadResponse, because a nonzero status here means the
            // bootloader lacks the command, and the caller gets null instead of an exception.
            WriteCommand(new byte[] {RD_FWINFO});
            byte[] Response = ReadResponse(5000);
            if (Response.Length == 0)
                throw new ApplicationException("Response contains no data");
            if (Response[0] != ERR_NONE)
                // Obsolete (not supported). Return null.
                return null;

            if (Response.Length != 7)
                throw new ApplicationException("Response contains unexpected number of bytes");

            return new ReadFirmwareInfoResult(Response);
        }

        /// <summary>
        /// Command to read chips device ID
        /// </summary>
        /// <returns>Byte array containing device ID</returns>
        public byte[] ReadDeviceID()
        {
            // The 13-byte reply is one status byte plus a 12-byte ID. The status byte is stripped.
            return Tools.CopyBytesFrom(
                WriteCommandReadResponse(new byte[] {RD_DEVID},
                    13, 5000),
                1, 12);
        }

        /// <summary>
        /// Command to read the info block
        /// </summary>
        /// <param name="Address">Memory address</param>
        /// <param name="Count">Number of bytes to read</param>
        /// <returns>Content of info block</returns>
        public byte[] ReadInfoBlock(int Address, int Count)
        {
            // The reply must be exactly 1 + Count bytes, and Count bytes after the status are returned.
            return Tools.CopyBytesFrom(
            WriteCommandReadResponse(
                Tools.CopyBytesFrom(new Command(RD_INFO, Address, Count)), 
                1 + Count, 5000),
            1, Count);
        }

        /// <summary>
        /// Command to write the info block
        /// </summary>
        /// <param name="Address">Memory address</param>
        /// <param name="InfoBlock">Content of info block</param>
        public void WriteInfoBlockOld(int Address, byte[] InfoBlock)
        {
            WriteCommandReadResponse(
                Tools.CopyBytesFrom(new Command(WR_INFO_OLD, Address, InfoBlock)), 
                1, 5000);
        }

        public void WriteInfoBlock(int Address, byte[] InfoBlock)
        {
            WriteCommandReadResponse(
                Tools.CopyBytesFrom(new Command(WR_INFO, Address, InfoBlock)), 
                1, 5000);
        }

        /// <summary>
        /// Command to delete flash sector
        /// </summary>
        /// <param name="Sectors">Affected memory sectors as bit flag, conforming to bootloader documentation:
        ///      Flash sector 0: 0x000001 (Users with 64 Kbyte flash memory have to select this sector only.)
        ///      Flash sector 1: 0x000002
        ///      Flash sector 2: 0x000004
        ///      Flash sector 3: 0x000008
        ///      Flash sector 4: 0x000010 (Only available for TWN4 devices.)
        ///      Flash sector 5: 0x000020 (Only available for TWN4 devices.)
        ///      Flash sector 6: 0x000040 (Only available for TWN4 devices.)
        ///      Flash sector 7: 0x000080 (Only available for TWN4 devices.)
        ///      Flash infoblock: 0x020000 (Only available for TWN4 Mini and Nano in this release. Do not use it for TWN4 card reader.)
        ///      OTP area: 0x040000 (Programmer should verify that value is 0xFF before this sector can be flashed.)
        ///      All sectors: 0xFFFFFF (New TWN4 chip types support 128k flash. In this case the full flash memory (Main flash plus NVRAM) gets erased.)</param>
        public void FlashErase(uint Sectors)
        {
            // The mask goes out as a single uint after the command byte. Only a 1-byte status
            // reply is accepted.
            WriteCommandReadResponse(
                Tools.CopyBytesFrom(new Command(FLASH_ERASE, Sectors)), 
                1, 5000);
        }

        /// <summary>
        /// Command to initialize encrypted write data to flash or EEPROM. Use encryption key read via function readInfoBlock from device.
        /// </summary>
        /// <param name="Key">Key used for AES password (16 byte)</param>
        public void CryptInit(byte[] Key)
        {
            // The key bytes are appended after the command byte with no length check.
            WriteCommandReadResponse(
                Tools.CopyBytesFrom(new Command(CRYPT_INIT, Key)), 
                1, 5000);
        }

        /// <summary>
        /// Command to start user firmware
        /// </summary>
        public void StartFirmware()
        {
            WriteCommandReadResponse(
                new byte[] {START_APP}, 1, 5000);
        }

    #endregion



        //--- Error string -------------------------------------------------------------------------------------

        string GetErrorString(int ErrorCode)
        {
            switch (ErrorCode)
            {
                case ERR_NONE: return "No error";
                case ERR_GENERAL: return "General error";
                case ERR_ERASE: return "Erase error";
                case ERR_PROG: return "Program error";
                case ERR_VERIFY: return "Verify error";
                case ERR_PARA: return "Wrong parameter";
                case ERR_FIRMWARE: return "Firmware is not valid";
                case ERR_VERSION: return "Version of firmware is not supported";
                case ERR_OBSOLETE: return "Obsolete command";
                case ERR_RANGE: return "Parameter is out of range";

                default: return "Unknown error";
            }
        }


        public Logger Log;
    }
}
