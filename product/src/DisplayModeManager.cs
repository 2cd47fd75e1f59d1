/*
 * Exposes display mode, brightness, contrast, color temperature, volume and mute as named data
 * items, along with the Reset, SyncRALRALORSettings, CheckWhitePointSupported and
 * OnSuperionInputSwitched commands. The constructor builds the items with no source and then asks
 * for the DDC plug-in. Once DDC is active, each item is bound to the first valid source among the
 * DDC, WMI, MiniOSD, VPM or Volume plug-ins and read back. Setting the mode item queues work on
 * one background worker, which writes the monitor's mode code or applies predefined values, then
 * stores the mode in app settings and the registry. Changes of brightness, contrast or color
 * temperature queue a save of the current profile on a second worker. Handlers are often detached
 * around a write so that the write does not echo back into another change.
 */
namespace product
{
    using DDCPlugIn;
    using DTuneInterface;
    using DTuneInterface.DataService;
    using DTuneInterface.Displays;
    using DTuneInterface.HIL;
    using DTuneInterface.Plugin;
    using DTuneInterface.VM;
    using GdiPlugin;
    using Microsoft.Win32;
    using melbeRel;
    using product.scalar;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    /// <summary>
    /// Plug-in registered under PluginNames.DMM. Its state is held in the data items added to
    /// m_Datas under names such as "mode", "brightness" and "InitProgress".
    /// </summary>
    public class DisplayModeManager : PlugInBase
    {
        /// <summary>
        /// Specifies the VESA code (0x62) for the monitor's audio volume attribute.
        /// </summary>
        private const int Vcp98 = 98;
        /// <summary>
        /// Specifies the VESA code for the Display Mode Change attribute.
        /// </summary>
        private const int Vcp220 = 220;

        #region Private Members

        // Data Members
        private IDataService _mode;
        private IDataService _colortemp;
        /// <summary>
        /// The brightness, volume and mute wrappers are created without a source in InitData. They
        /// get their DataService later, in createPcModeData or createSuperionPcData, once DDC is
        /// ready.
        /// </summary>
        private pdiDataWrapper _brightness;
        private IDataService _contrast;
        private pdiDataWrapper _volume;
        private pdiDataWrapper _mute;

        /// <summary>
        /// These three virtual items are set only on superion systems, in createSuperionPcData, and
        /// stay null elsewhere. That is why every use checks them for null and IsValid.
        /// </summary>
        private IDataService _vcp_x8D; // virtual vcp attribute for mute
        private IDataService _vcp_x62; // virtual vcp attribute for volume

        private IDataService _vcp_x10; // virtual vcp attribute for event handling on superion brightness
        /// <summary>
        /// Loading progress out of 100: DDC enumeration contributes up to 80 and the Pivot plug-in
        /// 20, so the total reaches 100 only when both are done.
        /// </summary>
        private IDataService _iInitProgress;

        // These are the currently set brightness/contrast preset values
        private DisplayModeItem _resetValues;

        private PredefinedDisplayModesCollection _PredefinedModes; // String pairing of Parameters

        // Display mode change Thread
        private pdiSingleWorkThread _ModeChangeThread; // Contains the Brightness/Contrast/Mode Config to Write
        private pdiSingleWorkThread _SaveSettingsThread; // Thread for Save DisplayModeItems

        /// <summary>
        /// Pivot share of the progress: 0 while a Pivot plug-in exists but is not yet active,
        /// otherwise 20.
        /// </summary>
        private int _PivotProgress;
        /// <summary>
        /// DDC share of the progress: the DDC EnumProgress percentage scaled to 0..80, or 80 when
        /// DDC exposes no EnumProgress item.
        /// </summary>
        private int _DdcProgress;
        /// <summary>
        /// Set in OnDDCPluginReady. It decides whether a stored mode is also synced to other
        /// accounts, and whether SyncUserSettings restores the mode from DDC or from the registry.
        /// </summary>
        private bool _isVcp220Supported;

        /// Reference to the DDC Plug-in.
        private IDdc _ddc;

        /// <summary>
        /// Holds the brightness captured before brightness is rebound to DDC. createSuperionPcData
        /// clears it again at its end.
        /// </summary>
        private object _pcmode_brightness;

        /// <summary>
        /// Set on RemoteDisconnect and cleared on RemoteConnect or after a ConsoleConnect is
        /// handled, so only a console return that follows a remote disconnect sends the extra
        /// DisplayChanged calls.
        /// </summary>
        private bool _switch_from_remote_conection;
        /// <summary>
        /// Kept so that the same delegate can be removed in Dispose, and removed before a new one
        /// is attached in CreateDisplayData.
        /// </summary>
        private SessionSwitchEventHandler _ssEventHandler;

        #endregion

        #region Constructor

        /// <summary>
        /// Order matters. The predefined modes and the data items must exist before RequestService,
        /// because an already active DDC plug-in makes it call OnDDCPluginReady at once, and that
        /// path binds and reads those items.
        /// </summary>
        public DisplayModeManager(IConfigurationManager iConfigMgr)
            : base(PluginNames.DMM, iConfigMgr)
        {
            InitPredefinedModes();
            InitData();
            InitCommands();
            RequestService();
        }

        public override void Dispose()
        {
            // Interlocked.Exchange sets m_disposed to 1 and returns the old value, so only the
            // first call disposes the workers and drops the session-switch handler. base.Dispose
            // runs on every call.
            if (Interlocked.Exchange(ref m_disposed, 1) == 0)
            {
                // dispose outstanding threads
                if (_SaveSettingsThread != null)
                {
                    _SaveSettingsThread.Dispose();
                }
                if (_ModeChangeThread != null)
                {
                    _ModeChangeThread.Dispose();
                }
                SystemEvents.SessionSwitch -= _ssEventHandler;
            }
            base.Dispose();
        }

        #endregion Constructor

        #region Private Properties

        /// <summary>
        /// Display ID of the control display as reported by the GDI plug-in, or 0 when that plug-in
        /// is missing or is not an IDisplayManager. Each DDC range and capability query in this
        /// class passes it.
        /// </summary>
        private uint ControlDisplayID
        {
            get
            {
                // Ask display manager for the control display info
                IDisplayManager displayManager = this.ConfigManager.GetPlugin(PluginNames.GDI.ToString()) as IDisplayManager;
                if (displayManager != null)
                {
                    IDisplayInfo controlDisplay = displayManager.GetControlDisplayInfo();
                    return controlDisplay.DispID;
                }

                return 0;
            }
        }
        #endregion Private Properties

        #region Initialize Methods

        /// <summary>
        /// Picks the predefined mode table key: "zephir" for a Zephyr control display, else
        /// "superion" when the config manager reports a Superion system, else an empty key. Without
        /// a display manager the empty key is used directly and the Superion check is not made.
        /// </summary>
        private void InitPredefinedModes()
        {
            IDisplayManager displayManager = this.ConfigManager.GetPlugin(PluginNames.GDI.ToString()) as IDisplayManager;
            if (displayManager != null)
            {
                IDisplayInfo controlDisplay = displayManager.GetControlDisplayInfo();
                if (RALRALOR_SYSINFO.IsZephyrSystem(controlDisplay))
                {
                    _PredefinedModes = new PredefinedDisplayModesCollection("zephir");
                }
                else if (RALRALOR_SYSINFO.IsSuperionSystem(m_iConfigMgr))
                {
                    _PredefinedModes = new PredefinedDisplayModesCollection("superion");
                }
                else
                {
                    _PredefinedModes = new PredefinedDisplayModesCollection(string.Empty);
                }
            }
            else
            {
                _PredefinedModes = new PredefinedDisplayModesCollection(string.Empty);
            }
        }

        /// <summary>
        /// Creates every data item and registers it in m_Datas; brightness, volume and mute get no
        /// source here. The mode starts from the app setting and is written to the machine registry
        /// without cross-account sync.
        /// </summary>
        private void InitData()
        {

            _iInitProgress = new DTuneInterface.pdiIntBase(0);
            _PivotProgress = 20;
            IPlugin plugin = m_iConfigMgr.GetPlugin(PluginNames.Pivot.ToString());
            // Only a Pivot plug-in that exists but is not yet active holds back its 20 points. A
            // missing or already active Pivot counts as done.
            if ((plugin != null) && (plugin.Status != PluginStatus.Active))
            {
                // Recomputes the total on every Pivot status change. The Pivot share is only ever
                // raised to 20 on Active and never set back to 0 here.
                PluginChanged pivotChanged = delegate(object _sender, PluginChangedArgs _args)
                {
                    if (_args.Status == PluginStatus.Active)
                    {
                        _PivotProgress = 20;
                    }
                    _iInitProgress.Value = _DdcProgress + _PivotProgress;
                };
                _PivotProgress = 0;
                plugin.m_PluginChanged += pivotChanged;
            }

            // regsitry could be from older, it should guarantee the value must be <= 100
            IDataService enumProgress = m_iConfigMgr.GetData(PluginNames.DDC.ToString(), "EnumProgress");
            if (enumProgress != null)
            {
                // Scales the enumeration percentage to the DDC share. For example, 50 gives
                // 50*80/100 = 40, so the total is 60 once Pivot adds 20.
                _DdcProgress = ((int)enumProgress.Value * 80) / 100;

                // The handler is attached when the scaled share is below 100. It recomputes both
                // the DDC share and the total from the sender on every Value change.
                if (_DdcProgress < 100)
                {
                    // need to guarantee notification will not got loss.
                    PropertyChangedEventHandler progressEvent = delegate(object _sender, PropertyChangedEventArgs _args)
                    {
                        if (_args.PropertyName == "Value")
                        {
                            pdiIntBase enumProgressObj = _sender as pdiIntBase;

                            // An exception while reading the sender, such as a sender that is not
                            // a pdiIntBase, is logged and the previous total is kept.
                            try
                            {
                                _DdcProgress = (enumProgressObj.Value * 80) / 100;
                                _iInitProgress.Value = _DdcProgress + _PivotProgress;
                            }
                            catch (Exception ex)
                            {
                                pdiLog.Add(ex);
                            }

                            // Exactly 100, for example 80 from DDC plus 20 from Pivot, stops the
                            // "app loading" performance meter, provided the WPF application
                            // implements IPdiAppPerfMeter.
                            if ((int)_iInitProgress.Value == 100)
                            {
                                IPdiAppPerfMeter appPerfMeter = System.Windows.Application.Current as IPdiAppPerfMeter;
                               	if (appPerfMeter != null)
								{
									appPerfMeter.StopAndReport("app loading", "DMM");
								}
                            }
                        }
                    };
                    enumProgress.PropertyChanged += progressEvent;
                }
            }
            else
            {
                // Without an EnumProgress item, DDC enumeration is taken as complete.
                _DdcProgress = 80;
            }

            // Initial total, for example 80 + 0 = 80 while a Pivot plug-in is still loading.
            _iInitProgress.Value = _DdcProgress + _PivotProgress;
            m_Datas.Add("InitProgress", _iInitProgress);

            // The mode comes from the "DisplayMode" app setting, or Undefined if it is unset. The
            // registry copy is refreshed without syncing to other accounts.
            DisplayMode createMode = GetCurrentDisplayMode();
            SyncModeRegistry((uint)createMode, false);
            _mode = new DTuneInterface.DataService.pdiEnumBase<DisplayMode>(createMode);
            // This default list is replaced in OnDDCPluginReady by the modes the monitor reports,
            // when the monitor supports VCP 220.
            DisplayMode[] displayModes = new DisplayMode[] { DisplayMode.Undefined, DisplayMode.Gaming, DisplayMode.eSport, DisplayMode.Cinema }; // Other supported Display Modes
            _mode.Values = displayModes;
            // Attached after the initial value is set, so building the item does not start a mode
            // change.
            _mode.PropertyChanged += mode_PropertyChanged;
            m_Datas.Add("mode", _mode);

            _colortemp = new RALRALOR_ColorTemp();
            m_Datas.Add("colortemp", _colortemp);

            _brightness = new pdiDataWrapper();
            m_Datas.Add("brightness", _brightness);

            // Contrast is a pdiPercentage from the start; createPcModeData later casts it back to
            // set its DataService.
            _contrast = new pdiPercentage();
            m_Datas.Add("contrast", _contrast);

            _volume = new pdiDataWrapper();
            m_Datas.Add("volume", _volume);

            _mute = new pdiDataWrapper();
            m_Datas.Add("mute", _mute);

            // Registers this plug-in as the IDataCollection for its name once all items are in
            // m_Datas.
            this.ConfigManager.Register(this.PluginName, typeof(IDataCollection), this);
        }

        /// <summary>
        /// Registers the commands. SyncRALRALORSettings re-reads mode, brightness, contrast and
        /// color temperature on a background task and returns true at once, before the read has
        /// finished.
        /// </summary>
        private void InitCommands()
        {
            m_Commands.Add("CheckWhitePointSupported", new pdiCommand(CheckWhitePointSupportedProc));
            m_Commands.Add("Reset", new pdiCommand(ResetProc));
            Func<object, object> setRalralorSettings = delegate(object param)
            {
                Execute.OnBackground(delegate
                {
                    SyncDisplaySetting(SyncUpdate.MODE | SyncUpdate.BRIGHTNESS | SyncUpdate.CONTRAST | SyncUpdate.COLORTEMP);
                });
                return true;
            };
            m_Commands.Add("SyncRALRALORSettings", new pdiCommand(setRalralorSettings));

            // superion-only command.
            // mode change doesn't need get display change message from OS, VPM guarantee to sync base screen before input. 
            Func<object, object> OnInputChange = delegate(object param)
            {
                // Runs on the UI thread and expects param to be a ScalarMode. Both branches detach
                // the save handlers and refresh VCP 18, 20 and 220 in the background. Only the
                // non-Game branch reattaches the save handlers afterwards, so in Game mode
                // brightness, contrast and color temperature changes are not saved to the current
                // profile.
                Execute.OnUI(new Action(() =>
                {
                    ScalarMode mode = (ScalarMode)param;
                    if (mode == ScalarMode.Game)
                    {
                        _colortemp.PropertyChanged -= displaySettingChanged;
                        _brightness.PropertyChanged -= displaySettingChanged;
                        _contrast.PropertyChanged -= displaySettingChanged;

                        // the first brightness update is keep other setting update - it is trick for sfi superion
                        Execute.OnBackground(new Action(() =>
                        {
                            try
                            {
                                IDataService datasource = m_iConfigMgr.GetData(PluginNames.DDC.ToString(), "VCP18"); //SR HotKey
                                if (datasource != null && datasource.IsValid)
                                {
                                    datasource.Update();
                                }

                                datasource = m_iConfigMgr.GetData(PluginNames.DDC.ToString(), "VCP20"); // Color Temperature
                                if (datasource != null && datasource.IsValid)
                                {
                                    datasource.Update();
                                }

                                datasource = m_iConfigMgr.GetData(PluginNames.DDC.ToString(), "VCP220"); // Display Mode Change
                                if (datasource != null && datasource.IsValid)
                                {
                                    // While VCP 220 is re-read, the mode handler is detached.
                                    // VCPModeChangedEventHandler then copies the refreshed code
                                    // into the mode item without starting a ChangeDisplayMode
                                    // write back to the monitor.
                                    _mode.PropertyChanged -= mode_PropertyChanged;
                                    datasource.Update();
                                    _mode.PropertyChanged += mode_PropertyChanged;
                                }
                            }
                            catch (Exception ex)
                            {
                                pdiLog.Add(ex);
                            }
                        }));

                        // Starts a one-shot background read of the monitor's volume and mute into
                        // _volume and _mute.
                        updateSuperionVolume();
                    }
                    else
                    {
                        _colortemp.PropertyChanged -= displaySettingChanged;
                        _brightness.PropertyChanged -= displaySettingChanged;
                        _contrast.PropertyChanged -= displaySettingChanged;
                        Execute.OnBackground(new Action(() =>
                        {
                            try
                            {
                                IDataService datasource = m_iConfigMgr.GetData(PluginNames.DDC.ToString(), "VCP18"); //SR HotKey
                                if (datasource != null && datasource.IsValid)
                                {
                                    datasource.Update();
                                }

                                datasource = m_iConfigMgr.GetData(PluginNames.DDC.ToString(), "VCP20");
                                if (datasource != null && datasource.IsValid)
                                {
                                    datasource.Update();
                                }

                                datasource = m_iConfigMgr.GetData(PluginNames.DDC.ToString(), "VCP220"); // Display Mode Change
                                if (datasource != null && datasource.IsValid)
                                {
                                    _mode.PropertyChanged -= mode_PropertyChanged;
                                    datasource.Update();
                                    _mode.PropertyChanged += mode_PropertyChanged;
                                }
                            }
                            catch (Exception ex)
                            {
                                pdiLog.Add(ex);
                            }

                            // Reattached only after the refresh, so the re-read values are not
                            // saved as if they were a user change.
                            _colortemp.PropertyChanged += displaySettingChanged;
                            _brightness.PropertyChanged += displaySettingChanged;
                            _contrast.PropertyChanged += displaySettingChanged;
                        }));

                        updateSuperionVolume();
                    }
                }));

                return true;
            };
            m_Commands.Add("OnSuperionInputSwitched", new pdiCommand(OnInputChange));
            RegisterCommand(this);
        }

        #endregion Initialize Methods

        #region Utility Functions
        /// <summary>
        /// Returns the first source among plugins, in array order, that exists and is IsValid, or
        /// null when none qualifies. Array order therefore sets priority, for example WMI before
        /// MiniOSD before DDC for brightness.
        /// </summary>
        private IDataService SelectDataProvider(PluginNames[] plugins, string dataname)
        {
            IDataService ret = null;
            foreach (PluginNames plugin in plugins)
            {
                IDataService datasource = this.ConfigManager.GetData(plugin.ToString(), dataname);
                if (datasource != null && datasource.IsValid)
                {
                    ret = datasource;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Subscribes OnPluginChangeNotification for DDC status changes. If DDC is already active,
        /// the ready path runs now; otherwise it runs when the notification arrives.
        /// </summary>
        private void RequestService()
        {
            _ddc = m_iConfigMgr.RequestPluginService(PluginNames.DDC, OnPluginChangeNotification) as IDdc;

            if (_ddc.Status == PluginStatus.Active)
            {
                OnDDCPluginReady();
            }
        }
        /// <summary>
        /// Step size for brightness: 1 for a VCPWraper source on Windows 8 or later, and 100/Count
        /// for a pdiDoubleBase source (for example, Count 20 gives 5). It falls back to 10 when
        /// that division throws, and is 10 in any other case.
        /// </summary>
        private double SelectBrightnessInterval(IDataService source)
        {
            double interval = 10;
            if (source is VCPWraper)
            {
                OperatingSystem os = Environment.OSVersion;

                if (os.IsWindowsEightOrLater())
                {
                    return 1;
                }

            }
            // source is straightforward 0-100 interval.
            if (source is pdiDoubleBase)
            {
                try
                {
                    interval = (100.0 / source.Count);
                }
                catch
                {
                    interval = 10;
                }
            }
            return interval;
        }

        // volume on ralralor wall is only one byte (4 bit on high and 4 bit on low pos). The virtual 0x62 just help us doing conversion of super>62, 62>super.
        private void volume_changed(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                int vol = (int)Convert.ChangeType(_volume.Value, typeof(int));
                _vcp_x62.Value = vol;

                if (vol != 0 && _mute != null && _mute.IsValid && (bool)_mute.Value)
                {
                    _mute.Value = false;  // forward to super
                }
            }
        }
        /// <summary>
        /// Maps mute to the 0x8D code: true writes 1 and false writes 2.
        /// </summary>
        private void mute_changed(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                // mute is bool
                bool bmute = (bool)Convert.ChangeType(_mute.Value, typeof(bool));
                _vcp_x8D.Value = bmute ? 1 : 2;
            }
        }
        /// <summary>
        /// One-shot read: the handler removes itself on the first value notification. It then
        /// copies the monitor volume into _volume with volume_changed detached, so the value is not
        /// written straight back to 0x62.
        /// </summary>
        private void x62_updateEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // unregist value changed event
            if (e.PropertyName == "Value")
            {
                _vcp_x62.PropertyChanged -= x62_updateEventHandler;
                _volume.PropertyChanged -= volume_changed;
                _volume.Value = _vcp_x62.Value;
                _volume.PropertyChanged += volume_changed;
            }
        }
        /// <summary>
        /// One-shot read like x62_updateEventHandler. A code of 2 becomes false and any other code
        /// becomes true (for example, 1 gives true). mute_changed is detached so the copy is not
        /// written back.
        /// </summary>
        private void x8D_updateEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // unregist value changed event
            if (e.PropertyName == "Value")
            {
                _vcp_x8D.PropertyChanged -= x8D_updateEventHandler;
                int x8d = (int)_vcp_x8D.Value;
                // workaround for RALRALOR-specific x8D, 0x2 means mute(0), the rest value means unmute(1).
                _mute.PropertyChanged -= mute_changed;
                _mute.Value = ((x8d == 2) ? 0 : 1) != 0; // forward to master volume 
                _mute.PropertyChanged += mute_changed;
            }
        }
        /// <summary>
        /// On a background task, subscribes the one-shot handlers and starts asynchronous reads of
        /// 0x62 and 0x8D. An item that is null or invalid is skipped.
        /// </summary>
        private void updateSuperionVolume()
        {
            Action updateVolumeMute = delegate()
            {
                // detect superion volume/mute changing event
                if (_vcp_x62 != null && _vcp_x62.IsValid)
                {
                    _vcp_x62.PropertyChanged += x62_updateEventHandler;
                    _vcp_x62.BeginUpdate(null, 0);
                }
                if (_vcp_x8D != null && _vcp_x8D.IsValid)
                {
                    _vcp_x8D.PropertyChanged += x8D_updateEventHandler;
                    _vcp_x8D.BeginUpdate(null, 0);
                }
            };
            Execute.OnBackground(updateVolumeMute);
        }

        /// <summary>
        /// Records the prior brightness in _pcmode_brightness and binds brightness to DDC VCP 16
        /// alone, ignoring WMI or MiniOSD. It then starts the volume and mute read.
        /// </summary>
        private void createSuperionGameModeData()
        {
            // save current brightness
            if (_brightness != null && _brightness.IsValid)
            {
                _pcmode_brightness = _brightness.Value;
            }
            else
            {
                _pcmode_brightness = null;
            }

            IDataService source = SelectDataProvider(new PluginNames[] { PluginNames.DDC }, "VCP16");
            if (source != null)
            {
                pdiPercentage pcDataSource = new pdiPercentage();
                pcDataSource.DataService = source;
                pcDataSource.Interval = SelectBrightnessInterval(source);
                _brightness.DataService = pcDataSource;
                // Behaviors is different in normal system. we need to create a special data service below
            }
            // given superion ...
            updateSuperionVolume();
        }
        /// <summary>
        /// Builds the normal bindings first, then on superion systems wires the virtual brightness,
        /// volume and mute items. mode is the monitor's input source; only ScalarMode.PC pushes the
        /// current app volume to the monitor at once.
        /// </summary>
        private void createSuperionPcData(ScalarMode mode = ScalarMode.Unknown)
        {
            createPcModeData(); // shared same solution with normal system

            if (RALRALOR_SYSINFO.IsSuperionSystem(m_iConfigMgr))
            {
                // ----superion has a special event handle on brightness: superion (VCP10) would be changed because of sensor adjust.

                // init virtural X10 brightness attribute
                _vcp_x10 = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP16");
                if (_vcp_x10 != null && _vcp_x10.IsValid)
                {
                    // Seeds the virtual brightness item with the value of the source just bound in
                    // createPcModeData.
                    _vcp_x10.Value = _brightness.Value;
                }

                // attach volume/mute update with system color mode in appropriate-condition.
                _vcp_x62 = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP98");
                if (_vcp_x62 != null && _vcp_x62.IsValid)
                {
                    // scalar PC mode
                    if (mode == ScalarMode.PC)
                    {
                        volume_changed(null, new PropertyChangedEventArgs("Value"));
                    }
                    _volume.PropertyChanged += volume_changed;
                }
                _vcp_x8D = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP141");  // old superion + OLD HID
                if (_vcp_x8D != null && _vcp_x8D.IsValid)
                {
                    // When the Volume plug-in offers Mute, _mute is bound straight to it with a
                    // pass-through converter, and that plug-in's AllowUnMute item is set to false.
                    IDataService superion_mute_src = SelectDataProvider(new PluginNames[] { PluginNames.Volume }, "Mute");
                    // redicate to max system volume to implement mute
                    if (superion_mute_src != null)
                    {
                        if (_mute != null)
                        {
                            // force superion-instance use original mute value
                            _mute.Converter = (_d) =>
                            {
                                return _d;
                            };
                            _mute.DataService = superion_mute_src;
                        }

                        // force AllowUnMute
                        IDataService allowUnMute = this.ConfigManager.GetData(PluginNames.Volume.ToString(), "AllowUnMute");
                        if (allowUnMute != null)
                        {
                            allowUnMute.Value = false;
                        }
                    }
                    // Pushes the current mute state to 0x8D before subscribing, so the monitor
                    // starts in step with the app.
                    mute_changed(null, new PropertyChangedEventArgs("Value"));

                    _mute.PropertyChanged += mute_changed;
                }
                // OSD may be disable the other Color Preset, but RALRALOR superion hardware can support all of 4 color preset options.
                RALRALOR_ColorTemp ralralor_colortemp = _colortemp as RALRALOR_ColorTemp;
                if (ralralor_colortemp != null)
                {
                    // Marks the color temperature item as running on a superion system.
                    ralralor_colortemp.IsSuperionSystem = true;
                }

            }

            // restore current brightness
            if (_pcmode_brightness != null)
            {
                _pcmode_brightness = null;
            }

        }
        /// <summary>
        /// Binds brightness, contrast, volume and color temperature to their first valid provider.
        /// An item with no valid provider keeps whatever source it had. On a non-superion system
        /// whose control display is a Blaster system, brightness comes from DDC only.
        /// </summary>
        private void createPcModeData()
        {
            bool isDisplayPortCase = false;

            // superion will set forcing use-ddc backlight
            if (!(RALRALOR_SYSINFO.IsSuperionSystem(m_iConfigMgr)))
            {
                IDisplayManager displayManager = this.ConfigManager.GetPlugin(PluginNames.GDI.ToString()) as IDisplayManager;
                if (displayManager != null)
                {
                    IDisplayInfo controlDisplay = displayManager.GetControlDisplayInfo();
                    if (RALRALOR_SYSINFO.IsBlasterSystem(controlDisplay, m_iConfigMgr))
                    {
                        isDisplayPortCase = true;
                    }
                }
            }

            IDataService source = null;
            if (isDisplayPortCase)
            {
                source = SelectDataProvider(new PluginNames[] { PluginNames.DDC }, "VCP16");
            }
            else
            {
                // WMI is tried first, then MiniOSD, then DDC.
                source = SelectDataProvider(new PluginNames[] { PluginNames.WMI, PluginNames.MiniOSD, PluginNames.DDC }, "VCP16");
            }
            if (source != null)
            {
                pdiPercentage pcDataSource = new pdiPercentage();
                pcDataSource.DataService = source;
                pcDataSource.Interval = SelectBrightnessInterval(source);
                _brightness.DataService = pcDataSource;
                // Behaviors is different in normal system. we need to create a special data service below
            }

            source = SelectDataProvider(new PluginNames[] { PluginNames.DDC, PluginNames.VPM }, "VCP18");
            if (source != null)
            {
                pdiPercentage pcDataSource = _contrast as pdiPercentage;
                pcDataSource.DataService = source;
                // Behaviors is different in normal system. we need to create a special data service below
            }

            source = SelectDataProvider(new PluginNames[] { PluginNames.Volume }, "MasterVolume");

            if (source != null)
            {
                pdiPercentage volumeSource = new pdiPercentage();
                // Volume uses a fixed interval of 1, while brightness uses
                // SelectBrightnessInterval.
                volumeSource.Interval = 1;
                volumeSource.DataService = source;
                _volume.DataService = volumeSource;
            }
            source = SelectDataProvider(new PluginNames[] { PluginNames.DDC, PluginNames.VPM }, "VCP20");
            if (source != null)
            {
                pdiDataWrapper pcDataSource = _colortemp as pdiDataWrapper;
                pcDataSource.DataService = source;
            }
        }

        /// <summary>
        /// Runs on each DDC ready notification. It binds sources, reads current values, loads the
        /// reset profile, and attaches the save and session handlers. Volume and mute are left out
        /// of the initial sync.
        /// </summary>
        private void CreateDisplayData()
        {
            // Need to increase brightness on super chassis when enter pc mode. select brightness source again
            if (RALRALOR_SYSINFO.IsSuperionSystem(m_iConfigMgr))
            {
                ScalarMode mode = ScalarMode.Unknown;
                if (_ddc != null)
                {
                    int vcp = 0;
                    int min = 0, max = 0;
                    // Reads VCP input source. On success its current code is mapped to a
                    // ScalarMode; otherwise mode stays Unknown, and createSuperionPcData does not
                    // push the volume.
                    if (_ddc.GetDdcRange(this.ControlDisplayID, ScalarConsts.kVCPx60_InputSource, ref min, ref max, ref vcp))
                    {
                        mode = vcp.ToScalarMode();
                    }
                }
                createSuperionPcData(mode);

                SyncDisplaySetting(SyncUpdate.BRIGHTNESS | SyncUpdate.CONTRAST | SyncUpdate.COLORTEMP); // skip uninitialized Volume/Mute for SFI/Superion System

                IDataService vcp220Mode = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP220");
                if (vcp220Mode != null && vcp220Mode.IsValid)
                {
                    // Copies later changes of the monitor's VCP 220 value into the mode item.
                    vcp220Mode.PropertyChanged += VCPModeChangedEventHandler;
                }

            }
            else
            {
                createPcModeData();
                SyncDisplaySetting(SyncUpdate.BRIGHTNESS | SyncUpdate.CONTRAST | SyncUpdate.COLORTEMP);
            }

            // Loaded after the sources are bound and read, because a first run snapshots the
            // current values as the reset profile.
            LoadResetValue();

            // Attach Brightness/Contrast PropertyChanged Event, once however often DDC gets ready
            _colortemp.PropertyChanged -= displaySettingChanged;
            _brightness.PropertyChanged -= displaySettingChanged;
            _contrast.PropertyChanged -= displaySettingChanged;
            _colortemp.PropertyChanged += displaySettingChanged;
            _brightness.PropertyChanged += displaySettingChanged;
            _contrast.PropertyChanged += displaySettingChanged;

            // Register action when exiting remote console to reset brightness
            SessionSwitchEventHandler ssEventHandler = (_sender, _args) =>
            {
                pdiLog.Info("Received SessionSwitch event, Reason={0}", _args.Reason);
                // On ConsoleConnect the values are re-read from the hardware. If the session
                // returns from a remote disconnect, GDI and Pivot also get a DisplayChanged call
                // built from a 1024x768 size.
                if (_args.Reason == SessionSwitchReason.ConsoleConnect)
                {
                    SyncUserSettings();
                    if (_switch_from_remote_conection)
                    {
                        _switch_from_remote_conection = false;
                        // This should immediately update the setBrightness on the COM driver for the target DTune has been setting
                        Size dummy = new Size(1024, 768);
                        object param = new Size(dummy);
                        m_iConfigMgr.Call(PluginNames.GDI.ToString(), "DisplayChanged", ref param);    // Update display
                        param = new Size(dummy);
                        m_iConfigMgr.Call(PluginNames.Pivot.ToString(), "DisplayChanged", ref param);
                    }
                }
                else if (_args.Reason == SessionSwitchReason.RemoteConnect)
                {
                    _switch_from_remote_conection = false;
                }
                else if (_args.Reason == SessionSwitchReason.RemoteDisconnect)
                {
                    _switch_from_remote_conection = true;
                }
            };
            // The previous handler is removed before the new one is stored and added, so repeated
            // calls leave one subscription.
            SystemEvents.SessionSwitch -= _ssEventHandler;
            _ssEventHandler = ssEventHandler;
            SystemEvents.SessionSwitch += ssEventHandler;

        }

        private void SelectControlDisplay()
        {
        }

        /// <summary>
        /// Also called from OnPluginChangeNotification each time DDC reports Active. When the
        /// monitor supports VCP 220, the mode list is replaced by the codes it reports, converted
        /// with FromVesaCode, with the mode handler detached during the swap.
        /// </summary>
        private void OnDDCPluginReady()
        {
            this.CreateDisplayData();
            ConfigManager_RALRALOR configMgr = (this.ConfigManager) as ConfigManager_RALRALOR;
            if (configMgr != null)
            {
                configMgr.ActivateContextMenu();
            }

            // constraint display-mode
            _isVcp220Supported = IsSyncModeDDCSupported();

            // clear mode values
            if (_isVcp220Supported)
            {
                List<DisplayMode> modeList = new List<DisplayMode>();
                IDdc ddcPlugin = this.ConfigManager.GetPlugin(PluginNames.DDC.ToString()) as IDdc;
                // IsSyncModeDDCSupported returned true only because GetPlugin found an active
                // IDdc, so ddcPlugin is set here.
                List<int> vcp220Values = ddcPlugin.GetCapSupportedValues(this.ControlDisplayID, DisplayModeManager.Vcp220);
                foreach (int code in vcp220Values)
                {
                    modeList.Add(code.FromVesaCode());
                }
                _mode.PropertyChanged -= mode_PropertyChanged;
                _mode.Values = modeList;
                _mode.PropertyChanged += mode_PropertyChanged;
            }

        }

        private void OnDDCPluginUpdate()
        {
        }

        #endregion Utility Functions

        #region Event Handlers

        // Monitor when DDC Plug-in is ready. This handles when the app hasn't been
        // installed yet and when it's already installed.
        protected void OnPluginChangeNotification(object sender, PluginChangedArgs args)
        {
            // Only a DDC notification with Active status starts the ready path. Any exception from
            // it is logged and not passed back to the notifier.
            try
            {
                if ((args.Name == PluginNames.DDC) && (args.Status == PluginStatus.Active))
                {
                    this.OnDDCPluginReady();
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        #endregion Event Handlers

        #region Private Methods

        // ---- Display Modes ---- //
        private DisplayMode GetCurrentDisplayMode()
        {
            // Reads the "DisplayMode" app setting and defaults to Undefined. The cast expects the
            // stored value to be a DisplayMode.
            return (DisplayMode)this.ConfigManager.GetAppSettings("DisplayMode", DisplayMode.Undefined);
        }

        private void SetDisplayModeAppSettings(DisplayMode mode)
        {
            // Stores the mode in app settings and in the machine registry. The mode is synced to
            // other accounts through DTuneService only when the monitor lacks VCP 220.
            this.ConfigManager.SetAppSettings("DisplayMode", mode);

            // Save mode registry as WideGamut to inform SensorManager
            SyncModeRegistry((uint)mode, _isVcp220Supported == false);
        }

        private object CheckWhitePointSupportedProc(object param)
        {
            // Returns true only when param is a ColorTemp whose text matches one of the color
            // temperature item's Values. A null param, another type, or null Values gives false.
            if ((param != null) && (param is ColorTemp))
            {
                ColorTemp whitePoint = (ColorTemp)param;
                if (_colortemp.Values != null)
                {
                    IEnumerable<object> ColorPresetSeq = _colortemp.Values as IEnumerable<object>;
                    if (ColorPresetSeq != null)
                    {
                        return IsWhitePointSupported(whitePoint, new List<object>(ColorPresetSeq));
                    }
                }
            }

            return false;
        }

        private bool IsWhitePointSupported(ColorTemp test, List<object> ColorPresetList)
        {
            // Matches by ToString text, so a preset stored as the string "_5000K" or as
            // ColorTemp._5000K both match ColorTemp._5000K.
            foreach (object preset in ColorPresetList)
            {
                string v = preset.ToString();

                if (v.Equals(test.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Bit flags for which items a sync should refresh or did refresh. ALL is 0x1F, the OR of
        /// the five single flags.
        /// </summary>
        [Flags]
        private enum SyncUpdate
        {
            MODE = 0x01,
            BRIGHTNESS = 0x02,
            CONTRAST = 0x04,
            COLORTEMP = 0x08,
            VOLUME = 0x10,
            ALL = 0x1F,
        }

        /// <summary>
        /// Refreshes each requested item and returns the flags of those that read back. For
        /// example, BRIGHTNESS|CONTRAST (0x06) with only contrast succeeding returns 0x04.
        /// </summary>
        private SyncUpdate SyncDisplaySetting(SyncUpdate UpdateFlags)
        {
            SyncUpdate updated = 0;

            if (UpdateFlags.HasFlag(SyncUpdate.BRIGHTNESS))
            {
                updated |= _brightness.Update() ? SyncUpdate.BRIGHTNESS : 0;
                //DTunePower PI cannot update brightness value at system boot time, so move the retrying job another place
            }

            if (UpdateFlags.HasFlag(SyncUpdate.CONTRAST))
            {
                updated |= _contrast.Update() ? SyncUpdate.CONTRAST : 0;
            }

            if (UpdateFlags.HasFlag(SyncUpdate.VOLUME))
            {
                updated |= _volume.Update() ? SyncUpdate.VOLUME : 0;
            }
            if (UpdateFlags.HasFlag(SyncUpdate.COLORTEMP))
            {
                updated |= _colortemp.Update() ? SyncUpdate.COLORTEMP : 0;
            }

            if (UpdateFlags.HasFlag(SyncUpdate.MODE))
            {
                // If we cannot read mode value, reset mode to registry
                if (!(_mode.Update()))
                {
                    if (SyncDDCMode())
                    {
                        updated |= SyncUpdate.MODE;
                    }
                }
                else
                {
                    updated |= SyncUpdate.MODE;
                }
            }

            return updated;
        }

        /// <summary>
        /// Refreshes DDC VCP 98 and writes it into value. A missing or invalid item, or an
        /// exception, leaves value as passed and returns false.
        /// </summary>
        private bool TryGetVcp0x62Value(ref double value)
        {
            try
            {
                IDataService vcp0x62 = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP98");

                if ((vcp0x62 != null) && (vcp0x62.IsValid))
                {
                    vcp0x62.Update();
                    value = Convert.ToDouble(vcp0x62.Value);

                    return true;
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            return false;
        }

        /// <summary>
        /// Uses the saved reset profile if LoadSettings finds one. Otherwise it snapshots the
        /// current values as the reset profile and saves it, using defaults of brightness 90,
        /// contrast 50 and volume 50 for null values. A readable DDC volume replaces the volume
        /// default.
        /// </summary>
        private void LoadResetValue()
        {
            DisplayModeItem reset = new DisplayModeItem();
            if (reset.LoadSettings(DisplayModeItem.prof_reset) == false)
            {
                // Initialize Reset value using current value
                try
                {
                    DisplayMode mode = (_mode.Value != null) ? (DisplayMode)_mode.Value : DisplayMode.Undefined;
                    double brightness = (_brightness.Value != null) ? (double)_brightness.Value : 90;

                    IPlugin wmiPlugin = this.ConfigManager.GetPlugin(PluginNames.WMI.ToString());
                    if ((wmiPlugin != null) && (wmiPlugin.Status == PluginStatus.Active))
                    {
                        bool isWmiBrightnessSupported = (bool)this.ConfigManager.GetDataValue(PluginNames.WMI.ToString(), "IsWmiBrightnessSupported", false);

                        // When WMI reports brightness support, the reset brightness is the
                        // brightness item's maximum instead of its current value.
                        if (isWmiBrightnessSupported)
                        {
                            brightness = Convert.ToDouble(_brightness.Max);
                        }
                    }

                    double contrast = (_contrast.Value != null) ? (double)_contrast.Value : 50;
                    double volume = (_volume.Value != null) ? (double)_volume.Value : 50;

                    if (TryGetVcp0x62Value(ref volume) == false)
                    {
                        // assume to use default value
                    }

                    ColorTemp whitepoint = ToColorTemp(_colortemp.Value);

                    pdiLog.Info("First Run detected. Saving Reset values. Mode={0}, Brightness={1}, Contrast={2}, White Point={3}, Volume={4}",
                        mode, brightness, contrast, whitepoint, volume);
                    // An exception before this assignment, such as an unboxing cast of a
                    // non-double value, is logged and leaves _resetValues null, so GetResetValues
                    // uses its defaults.
                    _resetValues = new DisplayModeItem(mode, brightness, contrast, whitepoint, volume);
                    _resetValues.SaveSettings(DisplayModeItem.prof_reset);
                }
                catch (Exception ex)
                {
                    pdiLog.Add("Failed to save Reset values. Exception={0}", ex.Message);
                }
            }
            else
            {
                _resetValues = reset;
            }
        }

        private DisplayModeItem GetResetValues()
        {
            // Falls back to Undefined, 90, 50 and _5000K when no reset profile was loaded or
            // created.
            if (_resetValues != null)
            {
                return _resetValues;
            }

            return new DisplayModeItem(DisplayMode.Undefined, 90, 50, ColorTemp._5000K);
        }

        // use "value-changed"-disable mode change.
        private void UpdateModeDisablePropChangeEvent(DisplayMode newmode)
        {
            // Detaching first lets the item change without starting ChangeDisplayMode, so nothing
            // is written to the monitor.
            _mode.PropertyChanged -= mode_PropertyChanged;
            _mode.Value = newmode;
            _mode.PropertyChanged += mode_PropertyChanged;
        }

        private object ResetProc(object param)
        {
            // On superion in Game scalar mode, only VCP 04 = 1 is written. Otherwise the monitor
            // is reset through VCP 04 and all values are read back; each item that could not be
            // read back gets its stored reset value, volume falls back to 50, and mute is cleared.
            OSDManager osdProp = this.ConfigManager.GetPlugin(PluginNames.OSD.ToString()) as OSDManager;

            if (RALRALOR_SYSINFO.IsSuperionSystem(m_iConfigMgr) &&
                (osdProp != null && osdProp.ScalarMode == ScalarMode.Game))
            {
                // PC Mode, change VCP 0x04 only
                IDataService VCP04 = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP04");
                if (VCP04 != null && VCP04.IsValid)
                {
                    VCP04.Value = 1;
                }
                return null;
            }

            DisplayModeItem reset = GetResetValues();

            // super-scale should also be reset here.
            object gameScreenScaleStatus = null;
            // Asks VPM to reset game screen scaling; the null argument carries no data in.
            m_iConfigMgr.Call(PluginNames.VPM.ToString(), GdiPlugin.GDI.PluginCommand.GameScreenScaleStatusChange.ToString(), ref gameScreenScaleStatus);

            SyncUpdate reseted = 0;
            IDdc ddcPlugin = this.ConfigManager.GetPlugin(PluginNames.DDC.ToString()) as IDdc;
            // ResetDDC returns true once VCP 04 is written. SyncDisplaySetting then reads all five
            // items back and records which of them succeeded.
            if (ddcPlugin != null && ddcPlugin.Status == PluginStatus.Active && ResetDDC(ddcPlugin) == true)
            {
                // DDC Reset applies to brightness, contrast, color_preset and mode
                // But we need to wait for update to complete.
                reseted = SyncDisplaySetting(SyncUpdate.ALL);
                // If the volume read failed, the monitor's VCP 98 current value is used instead;
                // for example, a range read returning cur 30 sets volume to 30.
                if (!reseted.HasFlag(SyncUpdate.VOLUME))
                {
                    IDataService vcpVolume = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP98");
                    if (vcpVolume != null && vcpVolume.IsValid)
                    {
                        int min = 0, max = 100, cur = 50;
                        if (ddcPlugin.GetDdcRange(ControlDisplayID, DisplayModeManager.Vcp98, ref min, ref max, ref cur))
                        {
                            _volume.Value = cur;
                            reseted |= SyncUpdate.VOLUME;
                        }
                    }
                }
            }

            // Each item missing from reseted gets its reset profile value. The mode is set with
            // its handler detached so the reset does not start a mode change.
            if (!(reseted.HasFlag(SyncUpdate.MODE)))
            {
                // If we can't get the value from DDC, Update app with hard-coded values
                UpdateModeDisablePropChangeEvent(reset.Mode);
            }

            if (!reseted.HasFlag(SyncUpdate.COLORTEMP))
            {
                _colortemp.Value = reset.WhitePoint;
            }

            if (!reseted.HasFlag(SyncUpdate.CONTRAST))
            {
                _contrast.Value = reset.Contrast;
            }

            if (!reseted.HasFlag(SyncUpdate.BRIGHTNESS))
            {
                _brightness.Value = reset.Brightness;
            }

            if (!reseted.HasFlag(SyncUpdate.VOLUME))
            {
                _volume.Value = 50;
            }

            // Mute is cleared through the Volume plug-in's Mute item, not through _mute.
            ResetMute();

            // Set registry value
            SetDisplayModeAppSettings((DisplayMode)_mode.Value);

            return null;
        }

        private bool ResetDDC(IDdc ddcplugin)
        {
            // Reset means writing 1 to VCP 04. Returns true when that item exists and is valid;
            // false leaves the caller to apply stored values.
            IDataService VCP04 = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP04");
            if ((VCP04 != null) && (VCP04.IsValid == true))
            {
                VCP04.Value = 1;
                return true;
            }

            return false;
        }

        private void ResetMute()
        {
            // Writes only when mute is set, so an already unmuted state causes no write.
            pdiBoolBase mute = this.ConfigManager.GetData(PluginNames.Volume.ToString(), "Mute") as pdiBoolBase;
            if (mute != null && mute.Value == true)
            {
                mute.Value = false;
            }
        }

        /// <summary>
        /// Runs the change on one lazily created worker, so mode writes, which may sleep, stay off
        /// the caller's thread. DisplayMode.None skips all hardware work but is still stored in app
        /// settings and the registry.
        /// </summary>
        private void ChangeDisplayMode(DisplayMode mode)
        {
            try
            {
                if (_ModeChangeThread == null)
                {
                    WorkHandlerDelegate modeChangeWork = delegate(int _id, object[] _args)
                    {
                        WorkItemResult result = null;
                        try
                        {
                            DisplayMode modeChange = (DisplayMode)_args[0];

                            if (modeChange != DisplayMode.None)
                            {
                                // Whether VCP220 DDC values for mode change is implemented
                                IDataService supportedVcp220 = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP220");

                                // Without VCP 220 the mode is emulated by applying the predefined
                                // brightness, contrast and white point for that mode.
                                if (supportedVcp220 == null || supportedVcp220.IsValid == false)
                                {
                                    // Update app with hard-coded values if VCP 220 values isn't supported
                                    DisplayModeItem settings = _PredefinedModes.GetPredefinedParameters(modeChange);
                                    _brightness.Value = settings.Brightness;
                                    _contrast.Value = settings.Contrast;

                                    // If white point is Undefined, this restores original white point value
                                    if (settings.WhitePoint == ColorTemp.Undefined)
                                    {
                                        _colortemp.Value = GetResetValues().WhitePoint;
                                    }
                                    else
                                    {
                                        _colortemp.Value = settings.WhitePoint;
                                    }
                                    // --- There is no VCP value for Volume. Skip... --- //
                                }
                                else if (RALRALOR_SYSINFO.IsSuperionSystem(m_iConfigMgr))
                                {
                                    // The monitor is written only when its current VCP 220 code
                                    // differs from the requested one. A change that came from the
                                    // monitor through VCPModeChangedEventHandler therefore ends
                                    // here with no write.
                                    int modeval = modeChange.ToVesaCode();
                                    int supported_mode = (int)Convert.ChangeType(supportedVcp220.Value, typeof(int));
                                    if (supported_mode != modeval)
                                    {
                                        // The monitor handler is detached during the write so the
                                        // new code is not copied back into the mode item.
                                        supportedVcp220.PropertyChanged -= VCPModeChangedEventHandler;
                                        supportedVcp220.Value = modeval;
                                        supportedVcp220.PropertyChanged += VCPModeChangedEventHandler;
                                        if (_vcp_x10 != null && _vcp_x10.IsValid)
                                        {
                                            // Brightness is read back asynchronously from the
                                            // virtual VCP 16 item. The callback takes Current from
                                            // the result when it is a GetDdcRangeResult.
                                            Action<object> sync_brt = (args) =>
                                            {
                                                CallBackResult cb = args as CallBackResult;
                                                if (cb != null)
                                                {
                                                    GetDdcRangeResult mmResult = cb.result as GetDdcRangeResult;
                                                    if (mmResult != null)
                                                    {
                                                        _brightness.Value = mmResult.Current;
                                                    }
                                                }
                                            };
                                            _vcp_x10.BeginUpdate(sync_brt, null);
                                        }
                                        else
                                        {
                                            _brightness.Update();
                                        }
                                        _contrast.Update();
                                        _colortemp.Update();
                                    }
                                }
                                else
                                {
                                    int modeval = modeChange.ToVesaCode();
                                    int supported_mode = (int)Convert.ChangeType(supportedVcp220.Value, typeof(int));
                                    if (supported_mode != modeval)
                                    {
                                        supportedVcp220.PropertyChanged -= VCPModeChangedEventHandler;
                                        supportedVcp220.Value = modeval;
                                        supportedVcp220.PropertyChanged += VCPModeChangedEventHandler;
                                        // Waits one second after the write before re-reading
                                        // brightness, contrast and color temperature.
                                        System.Threading.Thread.Sleep(1000);
                                        _brightness.Update();
                                        _contrast.Update();
                                        _colortemp.Update();
                                    }

                                }
                            }
                            // Save registry
                            SetDisplayModeAppSettings(modeChange);
                        }
                        catch (Exception ex)
                        {
                            pdiLog.Add(ex);
                        }

                        return result;
                    };
                    _ModeChangeThread = new pdiSingleWorkThread(modeChangeWork);
                }

                // Each request is queued with the mode as its only argument, which the work reads
                // back as _args[0].
                _ModeChangeThread.BeginInvoke("", null, mode);
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        private void mode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Turns each change of the mode item into a queued mode change. Code paths that must
            // not start one detach this handler first.
            if (e.PropertyName == "Value")
            {
                try
                {
                    pdiEnumBase<DisplayMode> mode = sender as pdiEnumBase<DisplayMode>;
                    if (mode != null)
                    {
                        DisplayMode setMode = mode.Value;

                        pdiLog.Info("RALRALOR: Switching Display mode to {0}", setMode);
                        ChangeDisplayMode(setMode);
                    }
                }
                catch (Exception ex)
                {
                    pdiLog.Add(ex);
                }
            }
        }

        private void displaySettingChanged(object sender, PropertyChangedEventArgs e)
        {
            // Snapshots mode, brightness, contrast and color temperature, then saves them to the
            // current profile on a lazily created worker. Volume is not part of the snapshot.
            if (e.PropertyName == "Value")
            {
                try
                {
                    if (_SaveSettingsThread == null)
                    {
                        WorkHandlerDelegate SaveSettingsWork = delegate(int _id, object[] _setting)
                        {
                            WorkItemResult result = null;
                            try
                            {
                                DisplayModeItem setting = _setting[0] as DisplayModeItem;
                                if (setting != null)
                                {
                                    setting.SaveSettings(DisplayModeItem.prof_current);
                                }
                            }
                            catch (Exception ex)
                            {
                                pdiLog.Add(ex);
                            }
                            return result;
                        };
                        _SaveSettingsThread = new pdiSingleWorkThread(SaveSettingsWork);
                    }

                    // Built on the calling thread, so the saved values are those at the moment of
                    // the change. A contrast value that is not a double makes the unboxing throw,
                    // which is logged, and the save is skipped.
                    DisplayModeItem settings =
                        new DisplayModeItem((DisplayMode)_mode.Value, (double)Convert.ChangeType(_brightness.Value, typeof(double)), (double)_contrast.Value, ToColorTemp(_colortemp.Value));
                    _SaveSettingsThread.BeginInvoke("", null, settings);
                }
                catch (Exception ex)
                {
                    pdiLog.Add(ex);
                }
            }
        }

        private void SyncModeRegistry(uint mode, bool globalSync)
        {
            // Writes the mode as "CurrentMode" in machine-global scope. globalSync also asks
            // DTuneService to copy it to other accounts.
            UpdateRegistry(DataScope.MachineGlobal, "CurrentMode", mode);
            if (globalSync)
            {
                DTuneService.SyncDisplayModeBetweenAccounts(mode);
            }
        }

        internal void UpdateRegistry(DataScope scope, string RegTag, uint mode)
        {
            // Does nothing when the config manager is not a ConfigManager_RALRALOR.
            ConfigManager_RALRALOR configmgr = (this.ConfigManager) as ConfigManager_RALRALOR;
            if (configmgr != null)
            {
                configmgr.SetRegUInt32(scope, RegTag, mode);
            }
        }

        // will convert to ColorTemp.Undefined if parsing fails
        private ColorTemp ToColorTemp(object value)
        {
            // A null value gives _5000K. Otherwise the text is parsed by name or number; on
            // failure, Enum.TryParse sets result to the enum's zero value, not _5000K.
            ColorTemp result = ColorTemp._5000K;
            if (value != null)
            {
                string vStr = value.ToString();
                Enum.TryParse<ColorTemp>(vStr, out result);
            }

            return result;
        }

        // Update on Session Switch
        private void SyncUserSettings()
        {
            // Called on ConsoleConnect. Re-reads brightness, contrast and color temperature, then
            // restores the mode from VCP 220 when supported, or else from the machine registry
            // value "SyncDisplayMode", where -1 marks a missing value.
            _brightness.Update();
            _contrast.Update();
            _colortemp.Update();

            if (_isVcp220Supported)
            {
                SyncDDCMode();
                return;
            }

            ConfigManager_RALRALOR configmgr = this.ConfigManager as ConfigManager_RALRALOR;
            if (configmgr != null)
            {
                int userMode = configmgr.GetRegInt(DataScope.Machine, "SyncDisplayMode", -1);
                if (userMode == -1)
                {
                    pdiLog.Add("DisplayModeManager: Failed to sync mode on User Switch");
                    return;
                }

                DisplayMode resetMode;
                // A numeric string parses for any integer, even one with no named DisplayMode; for
                // example, "2" gives (DisplayMode)2.
                if (Enum.TryParse<DisplayMode>(userMode.ToString(), out resetMode))
                {
                    UpdateModeDisablePropChangeEvent(resetMode);
                }
            }
        }
        internal bool SyncDDCMode()
        {
            // Reads the mode from VCP 220 and sets the item without starting a mode change.
            // Returns true on success, and also when the DDC plug-in exists but is not active;
            // returns false when there is no DDC plug-in, no valid item, or the read fails.
            IDdc ddcPlugin = this.ConfigManager.GetPlugin(PluginNames.DDC.ToString()) as IDdc;
            if (ddcPlugin != null)
            {
                if (ddcPlugin.Status != PluginStatus.Active)
                {
                    return true;
                }

                IDataService modeDataSrc = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP220");

                if (modeDataSrc != null && modeDataSrc.IsValid)
                {
                    int value = 0;

                    if (modeDataSrc.Update())
                    {
                        value = (int)Convert.ChangeType(modeDataSrc.Value, typeof(int));
                        UpdateModeDisablePropChangeEvent(value.FromVesaCode());
                        return true;
                    }
                }
            }

            return false;
        }

        internal bool IsSyncModeDDCSupported()
        {
            // True only when an active DDC plug-in reports VCP 220 as a supported capability of
            // the control display.
            IDdc ddcPlugin = this.ConfigManager.GetPlugin(PluginNames.DDC.ToString()) as IDdc;

            return ddcPlugin != null && ddcPlugin.Status == PluginStatus.Active && ddcPlugin.IsCapSupported(this.ControlDisplayID, DisplayModeManager.Vcp220);
        }

        // mode changed callback
        private void VCPModeChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // Copies the monitor's new VCP 220 code into the mode item with mode_PropertyChanged
            // attached. ChangeDisplayMode then skips the write when the code equals the monitor's
            // current one, and stores the mode in settings. A non-int value makes the cast throw,
            // which is logged.
            if (e.PropertyName == "Value")
            {
                IDataService vcp220DataSource = this.ConfigManager.GetData(PluginNames.DDC.ToString(), "VCP220");
                if (vcp220DataSource != null)
                {
                    try
                    {
                        _mode.Value = ((int)vcp220DataSource.Value).FromVesaCode();
                    }
                    catch (Exception ex)
                    {
                        pdiLog.Add(ex);
                    }
                }
            }
        }
        #endregion Private Methods
    }
}
