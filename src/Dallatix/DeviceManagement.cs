/*
 * Queries Windows SetupAPI for devices present on the machine. It either lists the interface path
 * of every device exposing a given interface class, or reads chosen string properties of
 * USB-enumerated devices. Each public query opens a device information set, walks it by index
 * until the enumeration call fails, and destroys the set before returning, so no SetupAPI set
 * outlives a call. ReadDevicesProps gathers one list of strings per device through
 * GetDeviceProperty. SearchDevice scans those lists for a hardware ID prefix and returns the
 * matching device's bus-reported description.
 */
using System;
using System.Runtime.InteropServices;

namespace Dallatix
{
    public class DeviceManagement
    {
        /// <summary>
        /// Bit flags for the int overload of ReadDevicesProps; they can be or-ed, so 3 requests
        /// both properties.
        /// </summary>
        public const int PROP_HARDWAREID = 1;
        public const int PROP_BUSREPORTEDDEVICEDESC = 2;
        //****************************************************************************
        public static System.Collections.Generic.List<string>
                FindDevicesFromGuid(System.Guid MyGuid)
        {
            System.Collections.Generic.List<string> FoundPaths = new System.Collections.Generic.List<string>();

            // DIGCF_DEVICEINTERFACE makes MyGuid an interface class and DIGCF_PRESENT limits the
            // set to devices attached now; if the set cannot be created the empty list is
            // returned.
            IntPtr DeviceInfoSet = DeviceManagementApiDeclarations.SetupDiGetClassDevs
                                    (ref MyGuid, null, IntPtr.Zero, DeviceManagementApiDeclarations.DIGCF_PRESENT | DeviceManagementApiDeclarations.DIGCF_DEVICEINTERFACE);
            if (DeviceInfoSet == new IntPtr(DeviceManagementApiDeclarations.INVALID_HANDLE_VALUE))
                return FoundPaths;

            // The index grows until SetupDiEnumDeviceInterfaces finds no interface at it, which is
            // the only way this loop ends.
            for (int i = 0; ; i++)
            {
                DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DATA DeviceInterfaceData = new DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DATA();
                // The API checks cbSize against the struct's own size before filling it, so it
                // must be set on every fresh instance.
                DeviceInterfaceData.cbSize = Marshal.SizeOf(DeviceInterfaceData);

                if (!DeviceManagementApiDeclarations.SetupDiEnumDeviceInterfaces(DeviceInfoSet, IntPtr.Zero, ref MyGuid, i, ref DeviceInterfaceData))
                    break; //No more devices

                int RequiredSize = 0;
                // This first call passes no buffer only to learn the byte size the detail data
                // needs; its failure return is expected and ignored.
                DeviceManagementApiDeclarations.SetupDiGetDeviceInterfaceDetail
                                    (DeviceInfoSet, ref DeviceInterfaceData, IntPtr.Zero, 0, ref RequiredSize, IntPtr.Zero);

                //Data buffer as: DWORD cbSize, then String
                IntPtr DetailData = Marshal.AllocHGlobal(RequiredSize);
                // cbSize here is the size of the fixed detail header, not of the allocated buffer:
                // 6 bytes in a 32-bit process (a DWORD plus one character) and 8 in a 64-bit one
                // because of padding; a wrong value makes the next call fail and the device is
                // skipped.
                Marshal.WriteInt32(DetailData, IntPtr.Size == 4 ? 6 : 8); //semi-hardcoded

                if (DeviceManagementApiDeclarations.SetupDiGetDeviceInterfaceDetail
                                    (DeviceInfoSet, ref DeviceInterfaceData, DetailData, RequiredSize, ref RequiredSize, IntPtr.Zero))
                {
                    // The path begins right after the 4-byte cbSize in both process sizes;
                    // PtrToStringAuto copies it into a managed string, so the buffer can be freed
                    // afterwards.
                    IntPtr Path = new IntPtr(DetailData.ToInt64() + 4); //Skip DWORD cbSize
                    FoundPaths.Add(Marshal.PtrToStringAuto(Path));
                }

                // Freed on every iteration, whether or not the detail call succeeded.
                Marshal.FreeHGlobal(DetailData);
            }
            DeviceManagementApiDeclarations.SetupDiDestroyDeviceInfoList(DeviceInfoSet);

            return FoundPaths;
        }
        //****************************************************************************
        private static string
                GetDeviceProperty(IntPtr hDevInfo,
                                DeviceManagementApiDeclarations.SP_DEVINFO_DATA InfoData,
                                DeviceManagementApiDeclarations.DEVPROPKEY PropKey)
        {
            // Two-call pattern: the sizing call is expected to fail with
            // ERROR_INSUFFICIENT_BUFFER; any other failure means the property could not be read,
            // and null is returned. DevProperty receives the property type but is not checked, so
            // every value is read as a string.
            uint DevProperty;
            int RequiredSize;

            //Get required buffer size
            if (!DeviceManagementApiDeclarations.SetupDiGetDeviceProperty(hDevInfo, ref InfoData, ref PropKey, out DevProperty,
                                                            IntPtr.Zero, 0, out RequiredSize, 0))
                if (Win32.GetLastError() != Win32.ERROR_INSUFFICIENT_BUFFER)
                    return null;

            // The buffer exists only inside this block; PtrToStringAuto copies the text out before
            // it is released.
            using (GlobalBuffer Buffer = new GlobalBuffer(RequiredSize))
            {
                if (!DeviceManagementApiDeclarations.SetupDiGetDeviceProperty(hDevInfo, ref InfoData, ref PropKey, out DevProperty,
                                                                Buffer.Handle, RequiredSize, out RequiredSize, 0))
                    return null;

                // The string stops at the first null character, so for a string-list property only
                // its first entry comes back.
                return Marshal.PtrToStringAuto(Buffer.Handle);
            }
        }
        //****************************************************************************
        public static System.Collections.Generic.List<System.Collections.Generic.List<string>>
                ReadDevicesProps(System.Guid ClassGuid,
                                System.Collections.Generic.List<DeviceManagementApiDeclarations.DEVPROPKEY> DevicePropKeys,
                                int Flags)

        {
            System.Collections.Generic.List<System.Collections.Generic.List<string>> ListOfPropLists
                                                        = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();

            // The "USB" enumerator limits the set to devices enumerated by the USB bus; Flags is
            // passed through unchanged, so the caller picks the DIGCF_ flags.
            IntPtr DeviceInfoSet = DeviceManagementApiDeclarations.SetupDiGetClassDevs
                                                            (ref ClassGuid, @"USB", IntPtr.Zero, Flags);
            if (DeviceInfoSet == new IntPtr(DeviceManagementApiDeclarations.INVALID_HANDLE_VALUE))
                return ListOfPropLists;

            for (int i = 0;; i++)
            {
                DeviceManagementApiDeclarations.SP_DEVINFO_DATA DeviceInfoData = new DeviceManagementApiDeclarations.SP_DEVINFO_DATA();
                DeviceInfoData.cbSize = Marshal.SizeOf(DeviceInfoData);

                // SetupDiEnumDeviceInfo fails at the first index past the last device, which ends
                // the loop.
                if (!DeviceManagementApiDeclarations.SetupDiEnumDeviceInfo(DeviceInfoSet, i, ref DeviceInfoData))
                    break; //No more devices

                System.Collections.Generic.List<string> PropList = new System.Collections.Generic.List<string>();

                // A property that cannot be read is left out rather than stored as null, so a list
                // can be shorter than DevicePropKeys and later entries move up; with keys
                // [hardware ID, description] and no readable description, the list holds only the
                // hardware ID.
                foreach (DeviceManagementApiDeclarations.DEVPROPKEY PropKey in DevicePropKeys)
                {
                    string Prop = GetDeviceProperty(DeviceInfoSet, DeviceInfoData, PropKey);
                    if (Prop != null)
                        PropList.Add(Prop);
                }

                // One list is added per device even when it is empty, keeping the outer list in
                // enumeration order.
                ListOfPropLists.Add(PropList);
            }
            DeviceManagementApiDeclarations.SetupDiDestroyDeviceInfoList(DeviceInfoSet);

            return ListOfPropLists;
        }
        //****************************************************************************
        public static System.Collections.Generic.List<System.Collections.Generic.List<string>>
                ReadDevicesProps(System.Guid ClassGuid, int Props, int Flags)
        {
            System.Collections.Generic.List<DeviceManagementApiDeclarations.DEVPROPKEY> DevicePropKeys = new System.Collections.Generic.List<DeviceManagementApiDeclarations.DEVPROPKEY>();

            // Keys are added in a fixed order, hardware ID (property id 3) before description (id
            // 4), which SearchDevice relies on; Props = 2 yields only the description key.
            if ((Props & PROP_HARDWAREID) != 0)
                DevicePropKeys.Add(new DeviceManagementApiDeclarations.DEVPROPKEY(Guids.PropKeyHardwareID, 3));
            if ((Props & PROP_BUSREPORTEDDEVICEDESC) != 0)
                DevicePropKeys.Add(new DeviceManagementApiDeclarations.DEVPROPKEY(Guids.PropKeyBusReportedDeviceDesc, 4));

            return ReadDevicesProps(ClassGuid, DevicePropKeys, Flags);
        }
        //****************************************************************************
        public static string
                SearchDevice(System.Guid ClassGuid, string SearchPattern)
        {
            // Devices are checked in enumeration order and the first match wins, null if none.
            // Count == 2 ensures both properties were read, so index 0 is the hardware ID and
            // index 1 the description; a device missing either is skipped.
            foreach (System.Collections.Generic.List<string> PropList in ReadDevicesProps(ClassGuid, PROP_HARDWAREID | PROP_BUSREPORTEDDEVICEDESC, 0x06)) //DIGCF_PRESENT | DIGCF_ALLCLASSES
                if (PropList.Count == 2 && PropList[0].StartsWith(SearchPattern)) //Hardware ID starts with search pattern like "USB\..."
                    return PropList[1]; //Bus Reported Device Description like 'Device name'
            return null;
        }
        //****************************************************************************
        public static string
                SearchHIDDevice(string SearchPattern)
        {
            return SearchDevice(Guids.DeviceSetupClassHIDDevice, SearchPattern);
        }
        //****************************************************************************
        public static string
                SearchUSBDevice(string SearchPattern)
        {
            return SearchDevice(Guids.DevInterfaceUSBDevice, SearchPattern);
        }
        //****************************************************************************
    }
}
