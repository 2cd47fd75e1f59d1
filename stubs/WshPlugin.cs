// Stand-in for the maker's Windows shell plug-in (WshPlugin) and shell helper (pdiWinShell): a
// desktop shortcut is a plain file "<title>.lnk" in ShortcutInfo.DesktopFolder that holds the target
// path (the .lnk binary format is not rebuilt).
using System;
using System.Diagnostics;
using System.IO;
using DTuneInterface;

namespace WshPlugin
{
    /// <summary>
    /// Where the product's desktop shortcut goes and what it starts.
    /// </summary>
    public class ShortcutInfo
    {
        /// <summary>The folder of the desktop shortcuts.</summary>
        public static string DesktopFolder { get; } =
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        public string PathLink { get; private set; }
        public string ExePath { get; private set; }

        /// <summary>
        /// The shortcut named after the title, to the running program.
        /// </summary>
        public static ShortcutInfo CreateShortcutInfo(string title)
        {
            return new ShortcutInfo
            {
                PathLink = Path.Combine(DesktopFolder, title + ".lnk"),
                ExePath = Process.GetCurrentProcess().MainModule.FileName,
            };
        }
    }

    /// <summary>
    /// Commands "CreateShortcut" and "RemoveShortcut", each taking the product title.
    /// </summary>
    public class WshPlugin : PlugInBase
    {
        public WshPlugin(IConfigurationManager cfg)
            : base(PluginNames.WSH, cfg)
        {
            m_Commands.Add("CreateShortcut", new pdiCommand(param =>
            {
                ShortcutInfo info = ShortcutInfo.CreateShortcutInfo((string)param);
                File.WriteAllText(info.PathLink, info.ExePath);
                return null;
            }));
            m_Commands.Add("RemoveShortcut", new pdiCommand(param =>
            {
                File.Delete(ShortcutInfo.CreateShortcutInfo((string)param).PathLink);
                return null;
            }));
            RegisterCommand(this);
            Status = PluginStatus.On;
        }
    }
}

namespace pdiWinShell
{
    public class WshAdaptor
    {
        /// <summary>
        /// True when the shortcut exists and points at exe.
        /// </summary>
        public bool IsShortcutValid(string link, string exe)
        {
            return File.Exists(link) && string.Equals(File.ReadAllText(link), exe, StringComparison.OrdinalIgnoreCase);
        }
    }
}
