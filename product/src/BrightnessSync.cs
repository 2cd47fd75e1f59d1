/*
 * Keeps a display's brightness in step between two plug-in data sources, one reached through WMI
 * and one through DDC, each read as a "VCP16" data service. Syncing runs only while both plug-ins
 * report On: trackDependency then calls startSync, which attaches PropertyChanged handlers, and
 * stopSync detaches them when either plug-in goes Off. A change on one side is copied to the
 * other, and two timestamps drop the echo that the copy itself raises within 500 ms. A registered
 * pair of PC-mode and game-mode values makes the next WMI-to-DDC copy shift by their difference
 * and starts a timer that later copies DDC back to WMI. Suspend blocks WMI-to-DDC copies until the
 * system resumes.
 */
using System;

using DTuneInterface;
using DTuneInterface.Plugin;
using DTuneInterface.VM;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using pdiWin32;
using Microsoft.Win32;
using DTuneInterface.Displays;


namespace product
{
    class BrightnessSync : PlugInBase
    {
        /// <summary>
        /// Source plug-ins looked up once in the constructor; if either is null, startSync and
        /// stopSync do nothing.
        /// </summary>
        IPlugin _wmiBrt = null;
        IPlugin _ddcBrt = null;

        /// <summary>
        /// Last status reported by each plug-in, set at construction and from change notifications,
        /// and compared in trackDependency.
        /// </summary>
        PluginStatus _wmiBrtStatus;
        PluginStatus _ddcBrtStatus;
        /// <summary>
        /// _lastWmiSyncTime marks the last DDC write made from WMI and _lastDdcSyncTime the last
        /// WMI write made from DDC; each blocks the opposite copy for 500 ms. Starting at MinValue
        /// lets the first syncWMI run at once, while starting at Now blocks syncDDC for the first
        /// 500 ms after construction.
        /// </summary>
        DateTime _lastWmiSyncTime = DateTime.MinValue;
        DateTime _lastDdcSyncTime = DateTime.Now;

        IDataService _wmiBrightness = null;
        IDataService _ddcBrightness = null;

        /// <summary>
        /// Boxed integers from register_brightness_sync_value; while both are non-null, syncDDC
        /// offsets instead of copying, and syncBrightnessHandler sets them back to null.
        /// </summary>
        Object _orig_pc_mode_brightness = null;
        Object _orig_game_mode_brightness = null;
        /// <summary>
        /// At most one pending timer; createSyncTimer creates it and syncBrightnessHandler nulls it
        /// when done.
        /// </summary>
        DispatcherTimer _syncBrightnessTimer = null;

        /// <summary>
        /// Cleared on suspend and set again on any other power mode; only syncDDC reads it, so
        /// DDC-to-WMI copies still run while it is false.
        /// </summary>
        private bool _allow_sync_WMI_to_DDC = true;

        /// <summary>
        /// An exception from the lookups or subscriptions is rethrown, so the caller gets no
        /// instance and the power event is never subscribed.
        /// </summary>
        public BrightnessSync(IConfigurationManager iConfigMgr)
            : base(DTuneInterface.PluginNames.BrightnessSync, iConfigMgr)
        {
            try
            {
                _wmiBrt = iConfigMgr.GetPlugin(PluginNames.DTune_WMI_Brightness.ToString());
                _ddcBrt = iConfigMgr.GetPlugin(PluginNames.DDC.ToString());
                if (_wmiBrt != null)
                {
                    _wmiBrt.m_PluginChanged += new PluginChanged(OnPluginChangeNotification);
                    _wmiBrtStatus = _wmiBrt.Status; // initialize
                }
                if (_ddcBrt != null)
                {
                    _ddcBrt.m_PluginChanged += new PluginChanged(OnPluginChangeNotification);
                    _ddcBrtStatus = _ddcBrt.Status;// initialize
                }
                // Evaluates the initial statuses at once, so syncing starts inside the constructor
                // when both plug-ins are already On.
                trackDependency();
            }
            catch(Exception)
            {
                // throw
                throw;
            }

            // 
            // listen to system power state change event
            //
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(PowerModeChangedEventHandler);
        }
        /// <summary>
        /// this event handler deals with system suspend and resume events
        /// </summary>
        private void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                _allow_sync_WMI_to_DDC = false;
                return;
            }
            
            if (e.Mode == PowerModes.Resume)
            {
                _allow_sync_WMI_to_DDC = true;

                // Waits 5 seconds on a thread-pool thread, then, on the UI thread and only while
                // sync runs (startSync sets _wmiBrightness, stopSync clears it), re-reads WMI and
                // pushes it to DDC.
                Action delay_update = () => { Thread.Sleep(5000); Execute.OnUI(() => { if (_wmiBrightness != null) { _wmiBrightness.Update(); syncDDC(); } }); };
                delay_update.BeginInvoke(null, null);
                return;
            }

            // Any other power mode, such as a status change, also allows WMI-to-DDC copies again.
            _allow_sync_WMI_to_DDC = true;
            return;
        }

        /// <summary>
        /// Unsubscribing with fresh delegate instances works because delegates compare equal by
        /// target and method; SystemEvents is static, so a handler left attached would keep this
        /// object reachable.
        /// </summary>
        public override void Dispose()
        {
            stopSync();
            SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(PowerModeChangedEventHandler);

            if (_wmiBrt != null)
            {
                _wmiBrt.m_PluginChanged -= new PluginChanged(OnPluginChangeNotification);
            }

            if (_ddcBrt != null)
            {
                _ddcBrt.m_PluginChanged -= new PluginChanged(OnPluginChangeNotification);
            }
            
            base.Dispose();
        }

        /// <summary>
        /// Does nothing unless both plug-ins exist and the control display passes IsBlasterSystem;
        /// an exception is logged, not rethrown, and leaves whatever handlers were attached so far.
        /// </summary>
        protected void startSync()
        {
            if (_wmiBrt != null && _ddcBrt != null)
            {
                try
                {
                    IDisplayManager idm = m_iConfigMgr.GetPlugin(DTuneInterface.PluginNames.DisplayMgr.ToString()) as IDisplayManager;
                    if (idm != null)
                    {
                        IDisplayInfo di = idm.GetControlDisplayInfo();
                        if (RALRALOR_SYSINFO.IsBlasterSystem(di, m_iConfigMgr))
                        {
                            //
                            // sync WMI -> DDC at start
                            //
                            _wmiBrightness = m_iConfigMgr.GetData(PluginNames.DTune_WMI_Brightness.ToString(), "VCP16");
                            if (_wmiBrightness != null)
                            {
                                _wmiBrightness.PropertyChanged += new PropertyChangedEventHandler(wmiBrightnessChanged);
                            }

                            // When IsSuperionSystem is true, the DDC handler is not attached and
                            // no initial copy is made, so only WMI changes flow to DDC.
                            bool isSuperionSystem = RALRALOR_SYSINFO.IsSuperionSystem(m_iConfigMgr);

                            _ddcBrightness = m_iConfigMgr.GetData(PluginNames.DDC.ToString(), "VCP16");
                            if (_ddcBrightness != null  && !(isSuperionSystem))
                            {
                                _ddcBrightness.PropertyChanged += new PropertyChangedEventHandler(ddcBrightnessChanged);
                            }

                            // The initial copy takes the DDC value into WMI.
                            if  ( !(isSuperionSystem))
                                syncWMI();
                        }
                    }
                }
                catch (Exception e)
                {
                    pdiLog.Add(e);
                }
            }
        }

        /// <summary>
        /// Nulling the services also makes the delayed resume update and syncBrightnessHandler skip
        /// their copies.
        /// </summary>
        protected void stopSync()
        {
            if (_wmiBrt != null && _ddcBrt != null)
            {
                if (_wmiBrightness != null)
                {
                    _wmiBrightness.PropertyChanged -= new PropertyChangedEventHandler(wmiBrightnessChanged);
                    _wmiBrightness = null;
                }

                if (_ddcBrightness != null)
                {
                    _ddcBrightness.PropertyChanged -= new PropertyChangedEventHandler(ddcBrightnessChanged);
                    _ddcBrightness = null;
                }
            }
        }   

        protected
        void trackDependency()
        {
            // m_Status is checked so startSync runs only on the Off-to-On transition, and handlers
            // are not attached twice. Going Off calls stopSync, so a later On starts afresh.
            if (_wmiBrtStatus == PluginStatus.On && _ddcBrtStatus == PluginStatus.On)
            {
                if(m_Status != PluginStatus.On)
                {
                    m_Status = PluginStatus.On;
                    startSync();
                }
            }
            else
            {
                m_Status = PluginStatus.Off;
                stopSync();
            }
        }

        /// <summary>
        /// Notifications for any plug-in name other than DDC or WMI brightness are ignored.
        /// </summary>
        protected
        void OnPluginChangeNotification(object sender, PluginChangedArgs args)
        {
            if(args.Name == PluginNames.DDC )
            {
                _ddcBrtStatus = args.Status;
                trackDependency();
            }
            else if(args.Name == PluginNames.DTune_WMI_Brightness)
            {
                _wmiBrtStatus = args.Status;
                trackDependency();
            }
        }

        /// <summary>
        /// Only a change of "Value" triggers a copy; other property notifications are ignored.
        /// </summary>
        public void wmiBrightnessChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Value") == true)
            {
                syncDDC();
            }
        }

        public void ddcBrightnessChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Value") == true)
            {
                syncWMI();
            }
        }

        /// <summary>
        /// Copies the DDC value into WMI unless syncDDC wrote DDC within the last 500 ms, and
        /// records the time so syncDDC ignores the WMI change this write raises.
        /// </summary>
        protected void syncWMI()
        {
            // in the middle of setting DDC from WMI will cause unwanted feedback
            if ( (DateTime.Now - _lastWmiSyncTime).TotalMilliseconds > 500 )
            {
                _lastDdcSyncTime = DateTime.Now;
                if (_wmiBrightness != null)
                {
                    _wmiBrightness.Value = _ddcBrightness.Value;
                }
            }
        }

        protected void syncDDC()
        {
            
            // False only between a suspend and the next non-suspend power event.
            if (_allow_sync_WMI_to_DDC == false) 
            {
                return;
            }

            // in the middle of setting WMI from DDC will cause unwanted feedback
            if ((DateTime.Now - _lastDdcSyncTime).TotalMilliseconds > 500)
            {
                _lastWmiSyncTime = DateTime.Now;
                if (_ddcBrightness != null)
                {
                    // Worked example: WMI 60 with registered PC 50 and game 70 gives 60 - 50 + 70
                    // = 80; WMI 95 gives 115, clamped to 100; WMI 20 with PC 80 and game 30 gives
                    // -30, clamped to 0.
                    if (_orig_pc_mode_brightness != null && _orig_game_mode_brightness != null)
                    {
                        // this condition is triggered when DUI was started in PC mode. 
                        // we need to move over the brightness by the delta
                        int calculated_brightness = 
                            (int)Convert.ChangeType(_wmiBrightness.Value, typeof(int))
                            - (int)Convert.ChangeType(_orig_pc_mode_brightness, typeof(int))
                            + (int)Convert.ChangeType(_orig_game_mode_brightness, typeof(int));
                        _ddcBrightness.Value = Math.Max(0, Math.Min(100, calculated_brightness));
                        // Every offset copy calls this, but a timer already pending is left
                        // running unchanged.
                        createSyncTimer();                        
                    }
                    else
                    {
                        // Without a registered pair, DDC simply takes the WMI value.
                        _ddcBrightness.Value = _wmiBrightness.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Takes effect on the next WMI change copied to DDC; the values stay set until
        /// syncBrightnessHandler clears them.
        /// </summary>
        public void register_brightness_sync_value(int pc_brt, int game_brt)
        {
            _orig_pc_mode_brightness = pc_brt;
            _orig_game_mode_brightness = game_brt;
        }

        /// <summary>
        /// Ticks on the UI dispatcher every 2 seconds and waits until no DDC-to-WMI write (syncWMI)
        /// happened in the last 500 ms; it then stops itself, copies the DDC value back to WMI and
        /// clears the registered pair so later copies are direct.
        /// </summary>
        private void syncBrightnessHandler(object sender, EventArgs e)
        {
            if ((DateTime.Now - _lastDdcSyncTime).TotalMilliseconds > 500)
            {
                _syncBrightnessTimer.Stop();
                _syncBrightnessTimer = null;                

                if (_wmiBrightness != null && _ddcBrightness !=null)
                {
                    _wmiBrightness.Value = _ddcBrightness.Value;
                }
                _orig_pc_mode_brightness = null;
                _orig_game_mode_brightness = null;
            }
        }

        private void createSyncTimer()
        {
            if (_syncBrightnessTimer == null)
            {
                // This DispatcherTimer constructor starts the timer immediately, so no Start call
                // is needed.
                _syncBrightnessTimer = new DispatcherTimer(new TimeSpan(0,0,2), 
                                                            DispatcherPriority.Normal,
                                                            new EventHandler(syncBrightnessHandler), 
                                                            Execute.UIThread);
            }
        }

        private bool is_user_interaction(int max_delay_time = 10000)
        {
            // maximum_time_duration : 10 seconds
            int currentSystemTick = Environment.TickCount;

            Win32.LASTINPUTINFO lastInputInfo = new Win32.LASTINPUTINFO();
            lastInputInfo.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(lastInputInfo);

            if (Win32.GetLastInputInfo(ref lastInputInfo))
            {
                int deltaInMillisec = (int)Math.Abs(currentSystemTick - lastInputInfo.dwTime);
                if (deltaInMillisec > max_delay_time)
                {
                    return false;
                }
            }

            return true;
        }

    }
}
