using System;

namespace melbeRel
{
    /// <summary>
    /// Version and operating-system strings of the update check.
    /// </summary>
    public static class Extensions
    {
        /// <summary>"major.minor.build", e.g. "3.1.20".</summary>
        public static string ToUpdateParam(this Version ver)
        {
            return string.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
        }

        /// <summary>Every part of the version, e.g. "3.1.20.4".</summary>
        public static string ToVerStringLong(this Version ver)
        {
            return ver.ToString();
        }

        /// <summary>"major.minor.build-x64" or "-x86", e.g. "6.2.9200-x64".</summary>
        public static string ToUpdateParam(this OperatingSystem os, bool is64)
        {
            return string.Format("{0}.{1}.{2}-{3}", os.Version.Major, os.Version.Minor, os.Version.Build, is64 ? "x64" : "x86");
        }

        /// <summary>Windows NT 6.2 (Windows 8) or later.</summary>
        public static bool IsWindowsEightOrLater(this OperatingSystem os)
        {
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 2);
        }
    }
}
