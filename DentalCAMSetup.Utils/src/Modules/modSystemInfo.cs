/*
 * Reads machine data through kernel32 P/Invoke: the volume serial number of drive C: and the
 * processor architecture of the operating system. GetOsArchitecture first asks GetVersionEx for
 * the platform and version. Only on the NT platform at or above the version threshold does it call
 * GetNativeSystemInfo, whose architecture code is mapped onto the private OSArchitecture enum.
 * Is64Bit then reduces that enum to a 0 or 1 byte. The structs are passed by reference for the
 * Win32 calls to fill in, and the constants are the codes their fields are compared against.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.InteropServices;


namespace DentalCAMSetup.Utils.Modules
{
    /// <summary>
    /// Needed to set the serial number 
    /// </summary>
    public static class modSystemInfo
    {
        /// <summary>
        /// Internal result of GetOsArchitecture; Is64Bit is its only consumer here.
        /// </summary>
        private enum OSArchitecture
        {
            OSA_Unknown = 0,
            OSA_x86 = 1,
            OSA_x64 = 2,
            OSA_Itanium = 3
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFO
        {
            public Int32 dwOSVersionInfoSize;
            public Int32 dwMajorVersion;
            public Int32 dwMinorVersion;
            public Int32 dwBuildNumber;
            public Int32 dwPlatformId;

            /// <summary>
            /// Marshalled inline as 128 chars so the struct size matches the fixed buffer
            /// GetVersionExA writes into.
            /// </summary>
            [VBFixedString(128), MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] szCSDVersion;
        }

        private struct SYSTEM_INFO
        {
            public UInt16 wProcessorArchitecture;
            public Int16 wReserved;
            public Int32 dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public Int32 dwNumberOfProcessors;
            public Int32 dwProcessorType;
            public Int32 dwAllocationGranularity;
            public Int16 wProcessorLevel;
            public Int32 wProcessorRevision;
        }

        private const UInt16 PROCESSOR_ARCHITECTURE_AMD64 = 9;

        private const UInt16 PROCESSOR_ARCHITECTURE_IA64 = 6;

        private const UInt16 PROCESSOR_ARCHITECTURE_INTEL = 0;

        private const UInt16 PROCESSOR_ARCHITECTURE_UNKNOWN = 65535;

        private const System.Int32 VER_PLATFORM_WIN32_NT = 2;

        private const System.Int32 VER_PLATFORM_WIN32_WINDOWS = 1;

        private const System.Int32 VER_PLATFORM_WIN32s = 0;

        /// <summary>
        /// Used both as the length of the blank string buffer and as the buffer sizes passed to
        /// GetVolumeInformation.
        /// </summary>
        private const System.Int32 MAX_FILENAME_LEN = 256;

        [DllImport("kernel32.dll", EntryPoint = "GetNativeSystemInfo")]
        private static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        [DllImport("kernel32.dll", EntryPoint = "GetVersionExA")]
        private static extern System.Int32 GetVersionEx(ref OSVERSIONINFO lpVersionInformation);

        [DllImport("kernel32", EntryPoint = "GetVolumeInformationA")]
        private static extern System.Int32 GetVolumeInformation(string lpRootPathName, string pVolumeNameBuffer, System.Int32 nVolumeNameSize, ref System.Int32 lpVolumeSerialNumber, ref System.Int32 lpMaximumComponentLength, ref System.Int32 lpFileSystemFlags, string lpFileSystemNameBuffer, System.Int32 nFileSystemNameSize);

        /// <summary>
        /// Returns the serial number of the volume at c:\, or 0 if the call throws. The API's own
        /// return value is not checked, so a failed call yields whatever is in serialNumDW, which
        /// starts at 0. The same blank string serves as both the volume-name and the
        /// file-system-name buffer.
        /// </summary>
        public static System.Int32 SerNum()   //HW Serial Number 
        {
            System.Int32 ret = 0;
            System.Int32 serialNumDW = 0;
            string str = new string(' ', MAX_FILENAME_LEN);
            try
            {
                string rootPathName = "c:\\";
                System.Int32 maximumComponentLength = 0;
                System.Int32 fileSystemFlags = 0;
                var volName = GetVolumeInformation(rootPathName, str, MAX_FILENAME_LEN, ref serialNumDW, ref maximumComponentLength, ref fileSystemFlags, str, MAX_FILENAME_LEN);
                ret = serialNumDW;
            }
            catch
            {
            }

            return ret;
        }

        private static OSArchitecture GetOsArchitecture()
        {
            OSArchitecture ret = OSArchitecture.OSA_Unknown;
            OSVERSIONINFO OSV = default(OSVERSIONINFO);
            SYSTEM_INFO SI = default(SYSTEM_INFO);
            // GetVersionEx requires the size field to be set before the call; Strings.Len gives
            // the struct's size.
            OSV.dwOSVersionInfoSize = Strings.Len(OSV);
            GetVersionEx(ref OSV);
            // Win32s and any unlisted platform id give OSA_Unknown, and the Windows 9x platform
            // always counts as x86.
            switch (OSV.dwPlatformId)
            {
                case VER_PLATFORM_WIN32s:
                    ret = OSArchitecture.OSA_Unknown;
                    break;
                case VER_PLATFORM_WIN32_WINDOWS:
                    ret = OSArchitecture.OSA_x86;
                    break;
                case VER_PLATFORM_WIN32_NT:
                    // Build number and major version are combined into one value. Exactly 0x50000
                    // maps to x86 without further calls, any value from 0x50001 up queries the
                    // native system info, and anything lower leaves the result at OSA_Unknown.
                    var winVer = (OSV.dwBuildNumber * 0x1000 | OSV.dwMajorVersion);
                    if (winVer == 0x50000) //NT 5.0
                    {
                        ret = OSArchitecture.OSA_x86;
                    }
                    else if (winVer >= 0x50001)
                    {
                        // GetNativeSystemInfo reports the architecture of the operating system
                        // itself, so a 32-bit process on a 64-bit Windows still sees AMD64.
                        GetNativeSystemInfo(ref SI);
                        switch (SI.wProcessorArchitecture)
                        {
                            case PROCESSOR_ARCHITECTURE_AMD64:
                                ret = OSArchitecture.OSA_x64;
                                break;
                            case PROCESSOR_ARCHITECTURE_IA64:
                                ret = OSArchitecture.OSA_Itanium;
                                break;
                            case PROCESSOR_ARCHITECTURE_INTEL:
                                ret = OSArchitecture.OSA_x86;
                                break;
                            case PROCESSOR_ARCHITECTURE_UNKNOWN:
                                ret = OSArchitecture.OSA_Unknown;
                                break;
                            default:
                                ret = OSArchitecture.OSA_Unknown;
                                break;
                        }
                    }
                    break;


                default:
                    ret = OSArchitecture.OSA_Unknown;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Returns 1 for x64 and Itanium, and 0 for x86 or an unknown architecture, so a failed
        /// detection counts as 32-bit.
        /// </summary>
        public static System.Byte Is64Bit()
        {
            System.Byte ret = 0;
            switch (GetOsArchitecture())
            {
                case OSArchitecture.OSA_Unknown:
                    ret = 0;
                    break;

                case OSArchitecture.OSA_x86:
                    ret = 0;
                    break;

                case OSArchitecture.OSA_x64:
                    ret = 1;
                    break;

                case OSArchitecture.OSA_Itanium:
                    ret = 1;
                    break;
            }

            return ret;
        }
    }
}
