// Stand-in for the maker's display plug-in (GdiPlugin): the desktop's displays are an in-memory
// list, starting with one 1920x1080 primary display; a test attaches, detaches and changes them.
using System;
using System.Collections.Generic;
using DTuneInterface;
using DTuneInterface.Displays;

namespace GdiPlugin
{
    /// <summary>
    /// One display of the desktop; every attribute is settable.
    /// </summary>
    public class DisplayInfo : IDisplayInfo
    {
        public uint DispID { get; set; }
        public string Description { get; set; }
        public string AdapterDescription { get; set; }
        public string AdapterDriverDate { get; set; }
        public string DeviceName { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsCloneMode { get; set; }
        public bool IsAttachedToDektop { get; set; }
        public DisplayPosition Position { get; set; }
        public DisplayResolution Resolution { get; set; }

        /// <summary>
        /// Each display is the only monitor of its output.
        /// </summary>
        public int GetMonitorIndex(uint dispId)
        {
            return 0;
        }
    }

    /// <summary>
    /// The desktop's displays and the one the application controls (the first primary until
    /// SetControlDisplay; moving the primary does not move it). Commands "SetPrimary",
    /// "DisplayChanged" and "QueryDisplayAttribute".
    /// </summary>
    public class GDI : PlugInBase, IDisplayManager
    {
        public enum PluginCommand
        {
            QueryDisplayAttribute,
            GameScreenScaleStatusChange,
        }

        private readonly List<DisplayInfo> m_displays = new List<DisplayInfo>();
        private uint m_controlId;

        public event EventHandler<DisplayChangedArgs> DisplayChanged;

        public GDI(IConfigurationManager cfg)
            : base(PluginNames.GDI, cfg)
        {
            m_displays.Add(new DisplayInfo
            {
                DispID = 1,
                DeviceName = @"\\.\DISPLAY1",
                Description = "Generic Monitor",
                AdapterDescription = "Display Adapter",
                AdapterDriverDate = "1-1-2020",
                IsPrimary = true,
                IsAttachedToDektop = true,
                Resolution = new DisplayResolution { width = 1920, height = 1080 },
            });
            m_controlId = 1;
            m_Commands.Add("SetPrimary", new pdiCommand(SetPrimary));
            m_Commands.Add("DisplayChanged", new pdiCommand(param =>
            {
                OnDisplayChanged(DisplayEvent.Changed);
                return null;
            }));
            // The attributes live in the list, so re-reading them finds nothing new.
            m_Commands.Add(PluginCommand.QueryDisplayAttribute.ToString(), new pdiCommand(param => null));
            RegisterCommand(this);
            Status = PluginStatus.On;
        }

        public List<IDisplayInfo> GetDisplaysInfo()
        {
            lock (m_displays)
            {
                return new List<IDisplayInfo>(m_displays);
            }
        }

        /// <summary>
        /// The display set by SetControlDisplay while it is there, else the primary.
        /// </summary>
        public IDisplayInfo GetControlDisplayInfo()
        {
            lock (m_displays)
            {
                return m_displays.Find(d => d.DispID == m_controlId) ?? m_displays.Find(d => d.IsPrimary);
            }
        }

        /// <summary>
        /// The display whose area holds the point, or null.
        /// </summary>
        public IDisplayInfo GetDisplayInfoByPos(System.Windows.Point pt)
        {
            lock (m_displays)
            {
                return m_displays.Find(d => pt.X >= d.Position.x && pt.X < d.Position.x + d.Resolution.width &&
                                            pt.Y >= d.Position.y && pt.Y < d.Position.y + d.Resolution.height);
            }
        }

        public void SetControlDisplay(uint dispId)
        {
            m_controlId = dispId;
        }

        /// <summary>
        /// Adds a display to the desktop and raises DisplayChanged (Attached).
        /// </summary>
        public void Attach(DisplayInfo display)
        {
            lock (m_displays)
            {
                m_displays.Add(display);
            }
            OnDisplayChanged(DisplayEvent.Attached);
        }

        /// <summary>
        /// Removes the display and raises DisplayChanged (Detached).
        /// </summary>
        public void Detach(uint dispId)
        {
            lock (m_displays)
            {
                m_displays.RemoveAll(d => d.DispID == dispId);
            }
            OnDisplayChanged(DisplayEvent.Detached);
        }

        /// <summary>
        /// Param: the display id; that display becomes primary and the others not.
        /// </summary>
        private object SetPrimary(object param)
        {
            uint dispId = Convert.ToUInt32(param);
            lock (m_displays)
            {
                if (m_displays.Exists(d => d.DispID == dispId))
                {
                    foreach (DisplayInfo display in m_displays)
                    {
                        display.IsPrimary = display.DispID == dispId;
                    }
                }
            }
            return null;
        }

        private void OnDisplayChanged(DisplayEvent type)
        {
            EventHandler<DisplayChangedArgs> handler = DisplayChanged;
            if (handler != null)
            {
                handler(this, new DisplayChangedArgs(type));
            }
        }
    }
}
