using System;
using System.Runtime.InteropServices;
using DTuneInterface;
using DTunePlugins;

namespace melbeRel
{
    /// <summary>
    /// Client of the product's Windows service: each call sends one DisplayInstanceName request
    /// and reads the service's answer from its result field.
    /// </summary>
    public static class DTuneService
    {
        /// <summary>
        /// Raised by TrackUAC, on its thread, for each notification that the service reports.
        /// </summary>
        public static event DTuneNotified UACPrompted;

        /// <summary>
        /// Asks the service to start "folder\exe" args elevated; false when it did not.
        /// </summary>
        public static bool RunAsAdmin(string folder, string exe, string args)
        {
            uint result = 0;
            string path = string.Format("\"{0}\\{1}\" {2}", folder, exe, args).TrimEnd();
            return Transact(DTuneSrvcType.Run_As_Admin, ref result, path) && result == 1;
        }

        /// <summary>
        /// Turns the touch screen on or off; false when the service did not.
        /// </summary>
        public static bool enableTouchScreen(bool enable)
        {
            uint result = enable ? 1U : 0U;
            return Transact(DTuneSrvcType.TouchScreen_OnOff, ref result, null) && result == 1;
        }

        /// <summary>
        /// Gives the display mode to every account; false when the service did not.
        /// </summary>
        public static bool SyncDisplayModeBetweenAccounts(uint mode)
        {
            uint result = mode;
            return Transact(DTuneSrvcType.SyncDisplayMode, ref result, null) && result == 1;
        }

        /// <summary>
        /// Blocks: waits for each notification of the service and raises UACPrompted with it. Ends
        /// when the service cannot be reached.
        /// </summary>
        public static void TrackUAC()
        {
            uint result = 0;
            while (Transact(DTuneSrvcType.UAC_Track, ref result, null))
            {
                DTuneNotified handler = UACPrompted;
                if (handler != null)
                {
                    handler(null, new DTuneNotificationArgs((DTuneNotification)result));
                }
                result = 0;
            }
        }

        /// <summary>
        /// Sends the request with result and path in it, and reads result back; false when the
        /// service refused the request.
        /// </summary>
        private static bool Transact(DTuneSrvcType type, ref uint result, string path)
        {
            DisplayInstanceName request = new DisplayInstanceName();
            request.cbSize = Marshal.SizeOf(typeof(DisplayInstanceName));
            request.SrvcType = (uint)type;
            request.result = result;
            request.szAppFilePath = new char[500];
            if (path != null)
            {
                path.CopyTo(0, request.szAppFilePath, 0, path.Length);
            }

            byte[] bytes = new byte[request.cbSize];
            IntPtr ptr = Marshal.AllocHGlobal(request.cbSize);
            try
            {
                // The buffer is cleared first: the path is copied only up to its end.
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                Marshal.StructureToPtr(request, ptr, false);
                Marshal.Copy(ptr, bytes, 0, bytes.Length);
                if (!DTuneSrvc.Transact(bytes))
                {
                    return false;
                }
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                request = (DisplayInstanceName)Marshal.PtrToStructure(ptr, typeof(DisplayInstanceName));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            result = request.result;
            return true;
        }
    }
}
