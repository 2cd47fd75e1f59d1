// Stand-in for the maker's Windows helper library (pdiWin32): the registry through
// Microsoft.Win32.Registry, and a plain in-memory stand-in for the input, sleep and memory calls
// of the operating system.
using System;
using Microsoft.Win32;

namespace pdiWin32
{
    public static class Reg
    {
        /// <summary>
        /// CURRENT: the user's key of a product; MACHINE: the machine's key of a product; GLOBAL:
        /// the machine's key shared by every product.
        /// </summary>
        public enum REG_KEY
        {
            CURRENT,
            MACHINE,
            GLOBAL,
        }

        private const string DTuneKey = @"SOFTWARE\DTune";

        public static string GetDTuneKeyName(REG_KEY key, string product)
        {
            switch (key)
            {
                case REG_KEY.CURRENT:
                    return Registry.CurrentUser.Name + @"\" + DTuneKey + @"\" + product;
                case REG_KEY.MACHINE:
                    return Registry.LocalMachine.Name + @"\" + DTuneKey + @"\" + product;
                default:
                    return Registry.LocalMachine.Name + @"\" + DTuneKey;
            }
        }

        /// <summary>
        /// The value, or dftValue when the key or the value is missing.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object dftValue)
        {
            return Registry.GetValue(keyName, valueName, dftValue) ?? dftValue;
        }

        public static void SetBoolValue(string keyName, string valueName, bool value)
        {
            Registry.SetValue(keyName, valueName, value ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Writes a DWORD; it reads back as the int of the same bits.
        /// </summary>
        public static void SetUInt32Value(string keyName, string valueName, uint value)
        {
            Registry.SetValue(keyName, valueName, unchecked((int)value), RegistryValueKind.DWord);
        }

        public static bool Is64BitOS
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }

    public static class Win32
    {
        public struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        private static bool s_sleepEnabled = true;

        /// <summary>Whether the system may sleep; EnableSleep sets it.</summary>
        public static bool SleepEnabled
        {
            get { return s_sleepEnabled; }
        }

        /// <summary>
        /// The stand-in has no input devices: the last input is now.
        /// </summary>
        public static bool GetLastInputInfo(ref LASTINPUTINFO info)
        {
            info.dwTime = unchecked((uint)Environment.TickCount);
            return true;
        }

        public static void EnableSleep(bool enable)
        {
            s_sleepEnabled = enable;
        }
    }

    public static class PSAPI
    {
        /// <summary>
        /// Gives back the memory the process does not use.
        /// </summary>
        public static void MinimizeWorkingSet()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
