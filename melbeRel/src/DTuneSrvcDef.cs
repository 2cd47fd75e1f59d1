/*
 * Defines a numbered list of service request kinds and two structs laid out field by field in
 * declaration order, so they can be marshaled as fixed-size native memory blocks. Both structs
 * begin with the same three 4-byte fields: a size, a service type and a result.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Management;
using System.Management.Instrumentation;

namespace melbeRel
{
    /// <summary>
    /// Members after Undefined take implicit sequential values (UAC_Track is 1, WMI_Brightness_Get
    /// is 2, and so on), so inserting a member renumbers every later one.
    /// </summary>
    enum DTuneSrvcType : int
    {
        Undefined = 0,
        UAC_Track,
        WMI_Brightness_Get,
        WMI_Brightness_Set,
        WMI_Brightness_Levels,
        WMI_Brightness_Supported,
        WMI_Display_Instance_Name,
        Pivot_HPOrientation_start,
        Pivot_HPOrientation_stop,
        Pivot_HPOrientation_info,
        Run_As_Admin,
        Run_As_User,
        TurnOffBIOSBrightnessHandling,
        SyncDisplayMode,
        TouchScreen_OnOff,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DisplayInstanceName
    {
        /// <summary>
        /// Declared Int32 but marshaled as an unsigned 4-byte value; both are 4 bytes wide, so the
        /// layout is unchanged.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public Int32 cbSize;
        [MarshalAs(UnmanagedType.U4)]
        public uint SrvcType;
        [MarshalAs(UnmanagedType.U4)]
        public uint result;
        /// <summary>
        /// Marshaled inline as exactly 500 elements, so the array assigned here must have length
        /// 500.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 500)]
        public Char[] szAppFilePath;
    };

    /// <summary>
    /// Pack = 1 removes padding: the 8-byte handle sits at offset 24 and the last field at 32,
    /// giving 36 bytes instead of the 40 that 8-byte alignment would round up to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HP_ORIENTATION
    {
        [MarshalAs(UnmanagedType.U4)]
        public Int32 cbSize;
        [MarshalAs(UnmanagedType.U4)]
        public uint SrvcType;
        [MarshalAs(UnmanagedType.U4)]
        public uint result;
        [MarshalAs(UnmanagedType.U4)]
        public uint pivotReq;
        [MarshalAs(UnmanagedType.U4)]
        public uint orientations;
        [MarshalAs(UnmanagedType.U4)]
        public uint currentOrientation;
        [MarshalAs(UnmanagedType.U8)]
        public ulong hDTuneWnd;
        [MarshalAs(UnmanagedType.U4)]
        public uint uiDTuneMsg;
    };
}
