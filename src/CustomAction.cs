/*
 * Runs as a Windows Installer custom action that walks every present device through SetupAPI,
 * reads each device's hardware-ID property, and sets the CANINSTALL session property to "yes" when
 * an ID contains one of three USB vendor and product strings. IsDeviceConnected owns the
 * device-list handle and frees it in a finally block, and GetStringPropertyForDevice does the same
 * for its temporary unmanaged buffer. The shared property key is a static field filled at the
 * start of each run, so it has to be set before the loop reads it. The action returns Success
 * whether or not a device matched.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;

#pragma warning disable CS1591
namespace SeldeVo
{
    public class CustomAction
    {
        /// <summary>
        /// These flags are combined in the enumeration call so it lists only present devices across
        /// all setup classes.
        /// </summary>
        const UInt32 DIGCF_ALLCLASSES = 0x00000004;
        const UInt32 DIGCF_PRESENT = 0x00000002;
        const UInt32 ERROR_NO_MORE_ITEMS = 259;
        const UInt32 ERROR_ELEMENT_NOT_FOUND = 1168;
        const UInt32 ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// The key is shared between the action and the property reader, and it is only valid once
        /// IsDeviceConnected has filled it.
        /// </summary>
        static DEVPROPKEY DEVPKEY_Device_HardwareIds;

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevsW([In] ref Guid ClassGuid,
                                                  [MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
                                                  IntPtr parent,
                                                  uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet,
                                                 uint memberIndex,
                                                 out SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDevicePropertyW(
                IntPtr deviceInfoSet,
                [In] ref SP_DEVINFO_DATA DeviceInfoData,
                [In] ref DEVPROPKEY propertyKey,
                out UInt64 propertyType,
                IntPtr propertyBuffer,
                uint propertyBufferSize,
                out uint requiredSize,
                uint flags);

        [CustomAction]
        public static ActionResult IsDeviceConnected(Session session)
        {
            session.Log("IsDeviceConnected method begin......");

            IntPtr hardwareDeviceInfo = IntPtr.Zero;
            Guid deviceClassId = Guid.Empty;
            // The GUID and the pid together name the property that is read for each device below.
            DEVPKEY_Device_HardwareIds = new DEVPROPKEY();
            DEVPKEY_Device_HardwareIds.fmtid = new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0);
            DEVPKEY_Device_HardwareIds.pid = 3;

            try
            {
                // Obtain a list of devices in the system
                hardwareDeviceInfo = SetupDiGetClassDevsW(ref deviceClassId, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);

                // Get data on each device
                SP_DEVINFO_DATA deviceData = new SP_DEVINFO_DATA();
                // SetupAPI checks that cbSize equals the structure's marshaled size. That size
                // depends on pointer width: 32 bytes on 64-bit and 28 on 32-bit.
                deviceData.cbSize = (UInt32)Marshal.SizeOf(deviceData);
                UInt32 deviceIndex = 0;

                while (true)
                {
                    // Obtain info on next device
                    bool found = SetupDiEnumDeviceInfo(hardwareDeviceInfo, deviceIndex, out deviceData);
                    // The loop stops when the enumeration call fails, past the last device or
                    // on any other error.
                    Int32 lastError = Marshal.GetLastWin32Error(); // check for error

                    // A false return ends the loop even when the error is not ERROR_NO_MORE_ITEMS.
                    if (!found || lastError == ERROR_NO_MORE_ITEMS)       // no more items to obtain
                        break;

                    string devHardwareId = GetStringPropertyForDevice(hardwareDeviceInfo, deviceData, DEVPKEY_Device_HardwareIds);
                    if (devHardwareId != null)
                    {
                        // The decoded string keeps the null separators between the IDs, so
                        // Contains finds the substring inside any of them. The loop goes on after
                        // a match.
                        if (devHardwareId.Contains("USB\\VID_138A&PID_0091") || 
                            devHardwareId.Contains("USB\\VID_138A&PID_0090") ||
                            devHardwareId.Contains("USB\\VID_138A&PID_0080"))
                        {
                            session.Log("Welberex Metallica sensor is connected.");
                            // The property is only ever set to "yes" here. It is never cleared, so
                            // it keeps its earlier value when no device matches.
                            session["CANINSTALL"] = "yes";
                        }
                    }

                    deviceIndex++;
                }
            }
            finally
            {
                // Freeing happens in finally so the list is released even when a property read
                // throws.
                if (hardwareDeviceInfo != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(hardwareDeviceInfo);
            }

            session.Log("IsDeviceConnected method end......");
            return ActionResult.Success;
        }

        /// <summary>
        /// Reads a device property into a 512-byte buffer and decodes the bytes as UTF-16. It
        /// returns null only when the last Win32 error is ERROR_ELEMENT_NOT_FOUND.
        /// </summary>
        static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, DEVPROPKEY key)
        {
            uint requiredSize;

            // SetupDiGetDeviceProperty wants the type in 64 bit format...
            UInt64 type64;

            IntPtr propertyBuffer = IntPtr.Zero;
            // 512 bytes holds 256 UTF-16 characters. A longer value is read again into a buffer of
            // its required size.
            uint propertyBufferSize = 512;

            try
            {
                propertyBuffer = Marshal.AllocHGlobal((int)propertyBufferSize);

                // Obtain the information
                if (!SetupDiGetDevicePropertyW(info, ref devdata, ref key, out type64, propertyBuffer, propertyBufferSize, out requiredSize, 0)
                    && Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    // The buffer is resized to exactly the size reported by the failed call, and
                    // the property is read a second time.
                    propertyBufferSize = requiredSize;
                    propertyBuffer = Marshal.ReAllocHGlobal(propertyBuffer, (IntPtr)propertyBufferSize);
                    SetupDiGetDevicePropertyW(info, ref devdata, ref key, out type64, propertyBuffer, propertyBufferSize, out requiredSize, 0);
                }
                // If a property needs 300 bytes, the first read fits, requiredSize is 300, and 300
                // bytes are copied. If it needs 600, the buffer is grown to 600 and 600 bytes are
                // copied.
                uint copySize = Math.Min(requiredSize, propertyBufferSize);
                byte[] desBuff = new byte[copySize];
                Marshal.Copy(propertyBuffer, desBuff, 0, (int)copySize);

                // do error checking
                Int32 lastError = Marshal.GetLastWin32Error(); // check for error first
                return lastError == ERROR_ELEMENT_NOT_FOUND ? null : Encoding.Unicode.GetString(desBuff);
            }
            finally 
            {
                if (propertyBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(propertyBuffer);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// The caller sets cbSize before each enumeration call.
            /// </summary>
            public UInt32 cbSize;
            public Guid classGuid;
            public UInt32 devInst;
            public IntPtr reserved;
        };

        [StructLayout(LayoutKind.Sequential)]
        struct SP_CLASSINSTALL_HEADER {
            public UInt32 cbSize;
            public UInt32 InstallFunction;
        };

        /// <summary>
        /// A property key is this GUID paired with a property id.
        /// </summary>
        struct DEVPROPKEY {
            public Guid fmtid;
            public UInt32 pid;
        };
    }

#pragma warning restore CS1591
}
