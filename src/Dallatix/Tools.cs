using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace Dallatix
{
    /// <summary>
    /// Byte array helpers, hex conversion and the registry lookups for USB devices.
    /// </summary>
    public static class Tools
    {
        public static byte[] CopyBytesFrom(byte[] Bytes, int Offset, int Count)
        {
            byte[] Result = new byte[Count];
            Array.Copy(Bytes, Offset, Result, 0, Count);
            return Result;
        }

        public static byte[] CopyBytesFrom(byte[] Bytes, int Offset)
        {
            return CopyBytesFrom(Bytes, Offset, Bytes.Length - Offset);
        }

        public static byte[] CopyBytesFrom(List<byte> Bytes, int Offset, int Count)
        {
            return Bytes.GetRange(Offset, Count).ToArray();
        }

        public static byte[] CopyBytesFrom(List<byte> Bytes)
        {
            return Bytes.ToArray();
        }

        public static void CopyBytes(byte[] Dest, int DestOffset, byte[] Source, int SourceOffset, int Count)
        {
            Array.Copy(Source, SourceOffset, Dest, DestOffset, Count);
        }

        public static void FillBytes(byte[] Bytes, int Offset, byte Value, int Count)
        {
            for (int i = 0; i < Count; i++)
                Bytes[Offset + i] = Value;
        }

        public static byte[] FillBytes(byte Value, int Count)
        {
            byte[] Bytes = new byte[Count];
            FillBytes(Bytes, 0, Value, Count);
            return Bytes;
        }

        public static bool CompBytes(byte[] Bytes1, int Offset1, byte[] Bytes2, int Offset2, int Count)
        {
            for (int i = 0; i < Count; i++)
                if (Bytes1[Offset1 + i] != Bytes2[Offset2 + i])
                    return false;
            return true;
        }

        public static bool CompBytes(byte[] Bytes1, byte[] Bytes2)
        {
            return (Bytes1.Length == Bytes2.Length) && CompBytes(Bytes1, 0, Bytes2, 0, Bytes1.Length);
        }

        /// <summary>
        /// Index of the first byte with this value, or -1 when there is none.
        /// </summary>
        public static int FindByte(byte[] Bytes, byte Value)
        {
            return Array.IndexOf(Bytes, Value);
        }

        public static string ConvBytesToHexStringNoSpace(byte[] Bytes)
        {
            return Convert.ToHexString(Bytes);
        }

        public static string ConvBytesToHexString(byte[] Bytes)
        {
            return ConvBytesToHexStringNoSpace(Bytes);
        }

        public static string ConvBytesToHexStringWithSpace(byte[] Bytes, int Offset, int Count)
        {
            return BitConverter.ToString(Bytes, Offset, Count).Replace('-', ' ');
        }

        public static string ConvBytesToHexStringWithSpace(byte[] Bytes)
        {
            return ConvBytesToHexStringWithSpace(Bytes, 0, Bytes.Length);
        }

        /// <summary>
        /// Two hex characters per byte, e.g. "0A1B" gives 0x0A, 0x1B; null when the text is not
        /// made of hex pairs.
        /// </summary>
        public static byte[] ConvTwoHexCharsPerByteToBytes(string HexString)
        {
            if ((HexString.Length % 2) != 0)
                return null;
            byte[] Bytes = new byte[HexString.Length / 2];
            for (int i = 0; i < Bytes.Length; i++)
                if (!byte.TryParse(HexString.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, null, out Bytes[i]))
                    return null;
            return Bytes;
        }

        /// <summary>
        /// The first device instance id that the driver's service lists in the registry and that
        /// starts with DevicePathPrefix, or null. Windows only.
        /// </summary>
        public static string FindUSBDevice(string Driver, string DevicePathPrefix)
        {
            using (RegistryKey Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Driver + @"\Enum"))
            {
                if (Key == null)
                    return null;
                int Count = (int)Key.GetValue("Count", 0);
                for (int i = 0; i < Count; i++)
                {
                    string InstanceId = Key.GetValue(i.ToString()) as string;
                    if ((InstanceId != null) && InstanceId.StartsWith(DevicePathPrefix, StringComparison.OrdinalIgnoreCase))
                        return InstanceId;
                }
            }
            return null;
        }

        /// <summary>
        /// The COM port name (e.g. "COM3") from the device's Device Parameters, or null. Windows
        /// only.
        /// </summary>
        public static string ReadPortName(string InstanceId)
        {
            using (RegistryKey Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + InstanceId + @"\Device Parameters"))
                return (Key == null) ? null : Key.GetValue("PortName") as string;
        }
    }
}
