// Stand-in for the host application's SDK (DTuneInterface): the interfaces of the monitor and
// display plug-ins, the view-model provider and the hardware sizes. Written from the product's calls.
using System;
using System.Collections.Generic;

namespace DTuneInterface.Plugin
{
    /// <summary>
    /// The monitor's DDC/CI channel: VCP codes read and written on a display.
    /// </summary>
    public interface IDdc : IPlugin
    {
        List<int> GetCapSupportedValues(uint dispId, int vcp);
        bool IsCapSupported(uint dispId, int vcp);
        bool GetDdcRange(uint dispId, int vcp, ref int min, ref int max, ref int cur);
        void SendVCPCommand(uint dispId, int vcp, short value);
        bool CallDdc(string command, uint dispId, object[] args, out WorkItemResult result);
    }

    public class PluginNotFoundException : Exception
    {
        public PluginNotFoundException(string plugin, string requester)
            : base(string.Format("Plug-in '{0}' needed by '{1}' was not found", plugin, requester))
        {
        }
    }
}

namespace DTuneInterface.VM
{
    /// <summary>
    /// Hands the configuration manager to the view models that the host's UI engine builds.
    /// </summary>
    public class pdiVMProvider
    {
        public pdiVMProvider(IConfigurationManager configMgr)
        {
            ConfigManager = configMgr;
        }

        public IConfigurationManager ConfigManager { get; private set; }
    }

    public class VMBase
    {
        /// <summary>The provider that view models use when none is given them.</summary>
        public static pdiVMProvider _defaultVMProvider;
    }
}

namespace DTuneInterface.Displays
{
    public struct DisplayPosition
    {
        public int x;
        public int y;
    }

    public struct DisplayResolution
    {
        public int width;
        public int height;
    }

    /// <summary>
    /// One display of the desktop.
    /// </summary>
    public interface IDisplayInfo
    {
        uint DispID { get; }
        string Description { get; }
        string AdapterDescription { get; }
        string AdapterDriverDate { get; }
        string DeviceName { get; }
        bool IsPrimary { get; }
        bool IsCloneMode { get; }
        bool IsAttachedToDektop { get; }
        DisplayPosition Position { get; }
        DisplayResolution Resolution { get; }
        /// <summary>Index of the display among the monitors of its adapter output.</summary>
        int GetMonitorIndex(uint dispId);
    }

    public enum DisplayEvent
    {
        Attached,
        Detached,
        Changed,
    }

    public class DisplayChangedArgs : EventArgs
    {
        public DisplayChangedArgs(DisplayEvent type)
        {
            Type = type;
        }

        public DisplayEvent Type { get; private set; }
    }

    /// <summary>
    /// The desktop's displays, and the one that the application controls.
    /// </summary>
    public interface IDisplayManager
    {
        List<IDisplayInfo> GetDisplaysInfo();
        IDisplayInfo GetControlDisplayInfo();
        IDisplayInfo GetDisplayInfoByPos(System.Windows.Point pt);
        void SetControlDisplay(uint dispId);
        event EventHandler<DisplayChangedArgs> DisplayChanged;
    }
}

namespace DTuneInterface.HIL
{
    /// <summary>
    /// A display size in pixels, as the hardware layer passes it.
    /// </summary>
    public class Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public Size(Size other)
            : this(other.Width, other.Height)
        {
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}
