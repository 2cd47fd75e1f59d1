// Stand-in for the product's Windows service and its controller plug-in (DTunePlugins): the
// service's state (input lock, touch screen) is kept in memory, the display mode shared between
// accounts goes to the machine's registry, and requests come in their marshaled form, as they
// would over the service's channel.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using DTuneInterface;

namespace DTunePlugins
{
    /// <summary>
    /// The service. A request starts with cbSize, SrvcType and result (three 4-byte fields); a
    /// request that carries a path has it after them as 500 one-byte characters.
    /// </summary>
    public static class DTuneSrvc
    {
        // Request type codes, as the client numbers them.
        private const uint UAC_Track = 1;
        private const uint Run_As_Admin = 10;
        private const uint SyncDisplayMode = 13;
        private const uint TouchScreen_OnOff = 14;

        private const int HeaderSize = 12;
        private const int PathSize = 500;

        private static readonly BlockingCollection<DTuneNotification> s_notifications =
            new BlockingCollection<DTuneNotification>();

        static DTuneSrvc()
        {
            InputLock = "unlock";
            TouchScreenEnabled = true;
        }

        /// <summary>The input lock: "lock", "filter", "filter volume" or "unlock".</summary>
        public static string InputLock { get; internal set; }

        public static bool TouchScreenEnabled { get; private set; }

        /// <summary>
        /// Handles one request and writes its answer into result (1 done, 0 not done). A UAC_Track
        /// request waits for the next notification and answers with its code. False when the
        /// request is malformed.
        /// </summary>
        public static bool Transact(byte[] request)
        {
            if (request == null || request.Length < HeaderSize || BitConverter.ToInt32(request, 0) != request.Length)
            {
                return false;
            }

            uint type = BitConverter.ToUInt32(request, 4);
            uint arg = BitConverter.ToUInt32(request, 8);
            uint result = 0;
            switch (type)
            {
                case UAC_Track:
                    result = (uint)s_notifications.Take();
                    break;
                case Run_As_Admin:
                    result = Start(ReadPath(request)) ? 1U : 0U;
                    break;
                case SyncDisplayMode:
                    // Every account of the machine reads the mode from the product's machine key.
                    pdiWin32.Reg.SetUInt32Value(pdiWin32.Reg.GetDTuneKeyName(pdiWin32.Reg.REG_KEY.MACHINE, Products.RALRALOR.ToString()),
                                                "SyncDisplayMode", arg);
                    result = 1;
                    break;
                case TouchScreen_OnOff:
                    TouchScreenEnabled = arg != 0;
                    result = 1;
                    break;
            }
            BitConverter.GetBytes(result).CopyTo(request, 8);
            return true;
        }

        /// <summary>
        /// What the service hears from Windows when a UAC prompt shows.
        /// </summary>
        public static void Notify(DTuneNotification notification)
        {
            s_notifications.Add(notification);
        }

        private static string ReadPath(byte[] request)
        {
            if (request.Length < HeaderSize + PathSize)
            {
                return string.Empty;
            }
            return Encoding.Default.GetString(request, HeaderSize, PathSize).TrimEnd('\0');
        }

        /// <summary>
        /// Starts "program" args, the program's path in quotes, in this machine's separators; false
        /// when there is no such program.
        /// </summary>
        private static bool Start(string commandLine)
        {
            string exe = commandLine;
            string args = string.Empty;
            if (commandLine.StartsWith("\""))
            {
                int end = commandLine.IndexOf('"', 1);
                exe = commandLine.Substring(1, end - 1).Replace('\\', Path.DirectorySeparatorChar);
                args = commandLine.Substring(end + 1).Trim();
            }
            if (!File.Exists(exe))
            {
                return false;
            }
            Process.Start(exe, args);
            return true;
        }
    }

    /// <summary>
    /// The service's input lock, as the product asks for it.
    /// </summary>
    public class DTSrvcController
    {
        public void LockInput(string mode)
        {
            DTuneSrvc.InputLock = mode;
        }

        public void LockInput(bool lockInput)
        {
            DTuneSrvc.InputLock = lockInput ? "lock" : "unlock";
        }
    }
}
