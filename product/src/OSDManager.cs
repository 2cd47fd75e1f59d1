/*
 * Routes incoming keyboard scan codes to on-screen feedback and monitor control. Each code is
 * looked up in _scancodesColl to get a panel type. Depending on that type, ParseScanCode shows a
 * mini-OSD panel placed relative to the primary display, shows a float OSD through the UI manager,
 * steps the brightness value, forwards scalar buttons to a lazily built ScalarController, or calls
 * BeginUpdate on DDC VCP data. ParseScanCodeSilently follows the same routes but shows no panels.
 * Setup waits for the DDC plugin to report Ready, and scalar navigation and audio pass-through are
 * queued on one shared _osdThread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using DTuneInterface;
using MiniOSD;
using melbeRel;
using product.scalar;
using DTuneInterface.Plugin;
using DTuneInterface.Displays;
using DTuneInterface.DataService;
using System.Windows;
using DTuneInterface.DataServiceEX;
using System.Threading;


namespace product
{
    public class OSDManager : PlugInBase
    {
        /// <summary>
        /// Lookup table from scan code to panel type; ParseScanCode and ParseScanCodeSilently take
        /// the first entry whose KeyCode matches and ignore codes that are not listed here. Several
        /// codes share one panel type, so the code itself, not the panel, picks the indicator or
        /// brightness direction.
        /// </summary>
        private List<ScanCode> _scancodesColl = new List<ScanCode>()
        {
            new ScanCode(14680082,  OSDPanelType.BRIGHTNESS_MINUS_PLUS),        // Brightness -
            new ScanCode(14680087,  OSDPanelType.BRIGHTNESS_MINUS_PLUS),        // Brightness +
            new ScanCode(14680096,  OSDPanelType.PRESET_BUTTON),                // Preset
            new ScanCode(14680110,  OSDPanelType.PRESET_BUTTON),                // Preset
            new ScanCode(14680112,  OSDPanelType.PRESET_BUTTON),                // Preset
            new ScanCode(69,        OSDPanelType.LOCK_KEYS),                    // NumLock
            new ScanCode(70,        OSDPanelType.LOCK_KEYS),                    // ScrollLock
            new ScanCode(58,        OSDPanelType.LOCK_KEYS),                    // CapsLock
            new ScanCode(14680248,  OSDPanelType.MEDIA_ROW1),                   // EJECT
            new ScanCode(14680085,  OSDPanelType.MEDIA_ROW1),                   // REWIND (Media Controls)
            new ScanCode(14680080,  OSDPanelType.MEDIA_ROW1),                   // REWIND
            new ScanCode(14680123,  OSDPanelType.MEDIA_ROW1),                   // SHUTTLE DOWN (Media Controls)
            new ScanCode(14680100,  OSDPanelType.MEDIA_ROW1),                   // STOP
            new ScanCode(14680098,  OSDPanelType.MEDIA_ROW1),                   // PLAY
            new ScanCode(14680124,  OSDPanelType.MEDIA_ROW1),                   // SHUTTLE UP (Media Controls)
            new ScanCode(14680089,  OSDPanelType.MEDIA_ROW1),                   // FAST_FORWARD
            new ScanCode(14680184,  OSDPanelType.MINUS),                        // SCALER MINUS (Shortcut buttons)
            new ScanCode(14680185,  OSDPanelType.PLUS),                         // SCALER PLUS (Shortcut buttons)
            new ScanCode(14680187,  OSDPanelType.EXIT),                         // SCALER EXIT (Shortcut buttons)
            new ScanCode(14680191,  OSDPanelType.INPUT),                        // SCALER INPUT (Shortcut buttons)
            new ScanCode(14680164,  OSDPanelType.COLOR_PRESET_SYNC_MSG),        // Color preset sync
            new ScanCode(14680163,  OSDPanelType.CONTRAST_PRESET_SYNC_MSG),     // Contrast preset sync
            new ScanCode(14680162,  OSDPanelType.BRIGHTNESS_PRESET_SYNC_MSG)    // Brightness preset sync
        };

        /// <summary>
        /// Created in the constructor and disposed in Dispose; every ActivatePanel call on it is
        /// posted through Execute.OnUI.
        /// </summary>
        private readonly MiniOSDControler _MiniOsd;
        private readonly IConfigurationManager _config;

        /// <summary>
        /// Null until GetScalarController first succeeds; after that the same instance is reused
        /// for every later call.
        /// </summary>
        private product.scalar.ScalarController _scalar;
        /// <summary>
        /// Cached primary display resolution; once IsValid is true, GetPrimaryDisplaySize returns
        /// it without asking the display manager again, so a later resolution change is not picked
        /// up.
        /// </summary>
        private DisplayRes _PrimDispRes = new DisplayRes();

        /// <summary>
        /// Passed as the fade time to every ActivatePanel call.
        /// </summary>
        private const int FadingTime = 5;                       // seconds

        /// <summary>
        /// Shared queue for scalar navigation and audio pass-through work; Dispose sets it to null
        /// after disposing it.
        /// </summary>
        private pdiSequenceThread _osdThread;


        /// <summary>
        /// If the DDC plugin is already Ready at construction, setup runs at once. Otherwise setup
        /// waits for OnPluginChangeNotification to see a DDC Ready status.
        /// </summary>
        public OSDManager(IConfigurationManager iConfig)
            : base(PluginNames.MiniOSD, iConfig)
        {
            _config = iConfig;

            _osdThread = new pdiSequenceThread();
            _MiniOsd = new MiniOSDControler();

            // OnPluginChangeNotification is handed over as the change handler together with the
            // request for the DDC plugin.
            IPlugin ddcPlugin = _config.RequestPluginService(PluginNames.DDC, OnPluginChangeNotification);
            if (ddcPlugin.Status == PluginStatus.Ready)
            {
                OnDDCPluginReady();
            }
        }


        #region Public methods

        /// <summary>
        /// The OSD thread is disposed before the mini OSD. Any exception is logged rather than
        /// rethrown, so base.Dispose still runs.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (_osdThread != null)
                {
                    _osdThread.Dispose();
                    _osdThread = null;
                }

                _MiniOsd.Dispose();
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            base.Dispose();
        }

        #endregion


        #region Event managment

        /// <summary>
        /// Acts only when the control display passes one of the two RALRALOR_SYSINFO system checks.
        /// It then enables the touch screen, reloads saved power-button values (which restores them
        /// when any were saved) and builds the scalar controller. A DTException from
        /// GetScalarController is caught and logged here.
        /// </summary>
        private void OnDDCPluginReady()
        {
            try
            {
                DisplayManager mgr = _config.GetPlugin(PluginNames.MonitorControls.ToString()) as DisplayManager;
                if (mgr != null)
                {
                    IDisplayInfo info = mgr.GetControlDisplayInfo();
                    if (RALRALOR_SYSINFO.IsBlasterSystem(info, _config) || RALRALOR_SYSINFO.IsVespoliSystem(info, _config))
                    {
                        // Enable Touch Screen.
                        melbeRel.DTuneService.enableTouchScreen(true);

                        // Settings stored by an earlier PowerButton.disable are written back here
                        // through loadFromFile and restore.
                        PowerButton.loadFromFile();
                        GetScalarController();
                    }
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }


        /// <summary>
        /// Only a Ready status from the DDC plugin triggers setup; notifications about any other
        /// plugin or status are ignored.
        /// </summary>
        private void OnPluginChangeNotification(object sender, PluginChangedArgs args)
        {
            try
            {
                if (args.Name == PluginNames.DDC
                    && args.Status == PluginStatus.Ready)
                {
                    OnDDCPluginReady();
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        /// <summary>
        /// Order of the branches matters: lock keys, media, scalar buttons, brightness, preset,
        /// then sync messages. Each known code takes exactly one branch, and unknown codes return
        /// before any display lookup. lparam is used only by the scalar-button branch.
        /// </summary>
        public void ParseScanCode(uint scancode, uint lparam)
        {
            ScanCode sc = _scancodesColl.Find(s => s.KeyCode == scancode);
            if (sc == null)
                return;

            // Read for every known code, even in branches that never place a panel.
            Size displaySize = GetPrimaryDisplaySize().ToSize();

            double xPanelPos = 0;
            double yPanelPos = 0;

            if (sc.Panel == OSDPanelType.LOCK_KEYS)         // normal and slim
            {
                // Lock-key panel sits 220 px from the right edge and 136 px from the bottom; on a
                // 1920x1080 display it lands at (1700, 944).
                xPanelPos = displaySize.Width - 220;
                yPanelPos = displaySize.Height - 136;

                // CheckKeysStatus runs inside the UI lambda, so toggle states are read on the UI
                // thread when the panel is activated.
                Execute.OnUI(() => { this._MiniOsd.ActivatePanel(sc.Panel, FadingTime, xPanelPos, yPanelPos, CheckKeysStatus()); });
            }
            else if (sc.Panel == OSDPanelType.MEDIA_ROW1)   // normal and slim
            {
                // Media panel is pinned 100 px from the left at the same bottom offset; on a
                // 1080-high display y is 944.
                xPanelPos = 100;
                yPanelPos = displaySize.Height - 136;

                OSDIndicators indicator = ScanCodeToIndicator(sc.KeyCode);
                Execute.OnUI(() => { this._MiniOsd.ActivatePanel(sc.Panel, FadingTime, xPanelPos, yPanelPos, indicator); });
            }
            else if (IsScalarButton(sc.Panel))             // normal and slim
            {
                // A true result means the scalar either switched from PC to Game or queued
                // navigation, so no panel is shown. A false result (DDC not Ready, or a non-Input
                // key in PC mode) falls through to the indicator panel, which on a 1920x1080
                // display sits at (1833, 687).
                if (ProcessScalarButtons(sc.Panel, scancode, Convert.ToInt32(lparam)))
                {
                    return;
                }

                xPanelPos = displaySize.Width - 87;
                yPanelPos = displaySize.Height - 393;

                OSDIndicators indicator = ScanCodeToIndicator(sc.KeyCode);
                Execute.OnUI(() => { this._MiniOsd.ActivatePanel(sc.Panel, FadingTime, xPanelPos, yPanelPos, indicator); });
            }
            else if (sc.Panel == OSDPanelType.BRIGHTNESS_MINUS_PLUS)   // slim only
            {
                // Showing the float OSD and changing the brightness both happen in one UI-thread
                // call.
                Execute.OnUI(() =>
                {
                    UIManagerRALRALOR uiMgr = _config.GetPlugin(PluginNames.UIManager.ToString()) as UIManagerRALRALOR;
                    uiMgr.ShowFloatOSD("FloatOSDPanel.xaml", sc.Panel);

                    // Handle the brightness & contrast OSD
                    IDataService brightness = _config.GetData("DisplayModeManager", "brightness");
                    if (brightness != null)
                    {
                        // The pdiPercentage comes wrapped, as in ParseScanCodeSilently.
                        pdiDataWrapper dataWrapper = brightness as pdiDataWrapper;
                        // The unwrapped service replaces the wrapper, so the pdiPercentage cast
                        // below sees the inner object.
                        if (dataWrapper != null)
                            brightness = dataWrapper.DataService;

                        // The low 16 bits pick the direction: 14680082 is 0xE00012 and masks to
                        // 0x12 (decrease), while 14680087 is 0xE00017 and masks to 0x17
                        // (increase). Any other value changes nothing.
                        uint keyCode = sc.KeyCode & 0xFFFF;
                        switch (keyCode)
                        {
                            case 0x12:	// brightness-
                                BrightnessDecreaseValue(brightness as pdiPercentage);
                                break;
                            case 0x17:  // brightness+
                                BrightnessIncreaseValue(brightness as pdiPercentage);
                                break;
                        }
                    }
                });
            }
            else if (sc.Panel == OSDPanelType.PRESET_BUTTON)               // slim only
            {
            	// Preset codes only open the float OSD; no value is changed here.
            	Execute.OnUI(() =>
            	             {
                    UIManagerRALRALOR uiMgr = _config.GetPlugin(PluginNames.UIManager.ToString()) as UIManagerRALRALOR;
                    uiMgr.ShowFloatOSD("FloatOSDPanel.xaml", sc.Panel);
            	             });
            }
            else if (IsOsdSyncMsg(sc.Panel))
            {
                // Each sync panel selects one DDC data item: brightness uses VCP20, contrast uses
                // VCP18 and color uses VCP220. If that item is not found, nothing is updated, not
                // even the extra items of the color case. Here BeginUpdate runs at once on the
                // caller's thread, while the silent path delays it.
                IDataService vcp = null;

                if (sc.Panel == OSDPanelType.BRIGHTNESS_PRESET_SYNC_MSG)
                {
                    vcp = _config.GetData(PluginNames.DDC.ToString(), "VCP20");
                }
                else if (sc.Panel == OSDPanelType.CONTRAST_PRESET_SYNC_MSG)
                {
                    vcp = _config.GetData(PluginNames.DDC.ToString(), "VCP18");
                }
                else if (sc.Panel == OSDPanelType.COLOR_PRESET_SYNC_MSG)
                {
                    vcp = _config.GetData(PluginNames.DDC.ToString(), "VCP220");
                }

                if (vcp != null)
                {
                    vcp.BeginUpdate();

                    // A color preset sync also calls BeginUpdate on VCP18 and VCP20, each skipped
                    // on its own if the lookup returns null.
                    if (sc.Panel == OSDPanelType.COLOR_PRESET_SYNC_MSG)
                    {
                        {
                            IDataService vcpContrast = _config.GetData(PluginNames.DDC.ToString(), "VCP18");
                            if (vcpContrast != null)
                            {
                                vcpContrast.BeginUpdate();
                            }
                        }
                        {
                            IDataService vcpColorTemp = _config.GetData(PluginNames.DDC.ToString(), "VCP20");
                            if (vcpColorTemp != null)
                            {
                                vcpColorTemp.BeginUpdate();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles only brightness, scalar buttons and sync messages. Lock, media and preset codes
        /// are matched but do nothing, and no panel is ever shown. The result of
        /// ProcessScalarButtons is ignored because there is no fallback panel to show.
        /// </summary>
        public void ParseScanCodeSilently(uint scancode, uint lparam)
        {
            ScanCode sc = _scancodesColl.Find(s => s.KeyCode == scancode);
            if (sc != null)
            {
                if (sc.Panel == OSDPanelType.BRIGHTNESS_MINUS_PLUS)   // slim only
                {
                    Execute.OnUI(() =>
                    {
                        // Handle the brightness & contrast OSD
                        IDataService brightness = _config.GetData("DisplayModeManager", "brightness");
                        if (brightness != null)
                        {
                            uint keyCode = sc.KeyCode & 0xFFFF;
                            switch (keyCode)
                            {
                                case 0x12:	// brightness-
                                    {
                                        // Unwrapping is repeated in each case so that both
                                        // directions accept either a wrapped or a bare
                                        // pdiPercentage.
                                        pdiDataWrapper dataWrapper = brightness as pdiDataWrapper;
                                        if (dataWrapper != null)
                                            BrightnessDecreaseValue(dataWrapper.DataService as pdiPercentage);
                                        else
                                            BrightnessDecreaseValue(brightness as pdiPercentage);
                                    }
                                    break;
                                case 0x17:  // brightness+
                                    {
                                        pdiDataWrapper dataWrapper = brightness as pdiDataWrapper;
                                        if (dataWrapper != null)
                                            BrightnessIncreaseValue(dataWrapper.DataService as pdiPercentage);
                                        else
                                            BrightnessIncreaseValue(brightness as pdiPercentage);
                                    }
                                    break;
                            }
                        }
                    });
                }
                else if (IsScalarButton(sc.Panel))
                {
                    ProcessScalarButtons(sc.Panel, scancode, Convert.ToInt32(lparam));
                }
                else if (IsOsdSyncMsg(sc.Panel))
                {
                    IDataService vcp = null;

                    if (sc.Panel == OSDPanelType.BRIGHTNESS_PRESET_SYNC_MSG)
                    {
                        vcp = _config.GetData(PluginNames.DDC.ToString(), "VCP20");
                    }
                    else if (sc.Panel == OSDPanelType.CONTRAST_PRESET_SYNC_MSG)
                    {
                        vcp = _config.GetData(PluginNames.DDC.ToString(), "VCP18");
                    }
                    else if (sc.Panel == OSDPanelType.COLOR_PRESET_SYNC_MSG)
                    {
                        vcp = _config.GetData(PluginNames.DDC.ToString(), "VCP220");
                    }

                    if (vcp != null)
                    {
                        if (sc.Panel == OSDPanelType.COLOR_PRESET_SYNC_MSG)
                        {
                            // BeginUpdate calls are moved to a background task after a 200 ms
                            // sleep. In the color case all three run in one task, in the order
                            // VCP220, VCP18, VCP20.
                            Execute.OnBackground(() =>
                                                 {
                                Thread.Sleep(200);
                                vcp.BeginUpdate();
                                {
                                    IDataService vcpContrast = _config.GetData(PluginNames.DDC.ToString(), "VCP18");
                                    if (vcpContrast != null)
                                    {
                                        vcpContrast.BeginUpdate();
                                    }
                                }
                                {
                                    IDataService vcpColorTemp = _config.GetData(PluginNames.DDC.ToString(), "VCP20");
                                    if (vcpColorTemp != null)
                                    {
                                        vcpColorTemp.BeginUpdate();
                                    }
                                }
                            });
                        }
                        else
                        {
                            // Brightness and contrast sync refresh only their own item, after the
                            // same 200 ms delay.
                            Execute.OnBackground( () =>
                                                 {
                                Thread.Sleep(200);
                                vcp.BeginUpdate();
                            });
                        }
                    }
                }
            }
        }

        #endregion


        #region Property access

        /// <summary>
        /// GetScalarController throws instead of returning null, so when the controller cannot be
        /// built this getter raises DTException rather than returning Unknown.
        /// </summary>
        public ScalarMode ScalarMode
        {
            get
            {
                ScalarMode mode = ScalarMode.Unknown;

                ScalarController scalar = GetScalarController();
                if (scalar != null)
                {
                    mode = scalar.GetMode();
                }

                return mode;
            }
        }

        #endregion


        /// <summary>
        /// Any mode other than PC, including Game and Unknown, switches to PC; only PC switches to
        /// Game. Throws DTException when no controller can be built.
        /// </summary>
        public void ToggleScalarMode()
        {
            ScalarController scalar = GetScalarController();
            ScalarMode mode = scalar.GetMode();

            pdiLog.Info("[OSD] Request to toggle Scalar Mode. Current Mode={0}. Platform={1}",
                        mode, scalar.Info.Platform);

            if (mode == ScalarMode.PC)
            {
                scalar.SetMode(ScalarMode.Game);
            }
            else
            {
                scalar.SetMode(ScalarMode.PC);
            }
        }

        /// <summary>
        /// The two ifs test disjoint sets of codes. 0xE00018 and 0xE00016 are converted through
        /// ScalarExtension.FromAutoSwitch, while 0 and 0xE0006E request SyncMode. Any other code is
        /// only logged.
        /// </summary>
        public void UpdateScalarMode(uint scancode)
        {
            ScalarController scalar = GetScalarController();

            // {0,8:X} writes the code as uppercase hex, right-aligned in eight characters.
            pdiLog.Info("[OSD] Request to Auto update Scalar Mode. Scancode={0,8:X}. Platform={1}",
                        scancode, scalar.Info.Platform);

            if (scancode == 0xE00018 || scancode == 0xE00016)
            {
                scalar.UpdateMode(ScalarExtension.FromAutoSwitch(scancode));
            }

            if (scancode == 0x0 || scancode == 0xE0006E)
            {
                scalar.SyncMode();
            }
        }


        #region Private methods

        /// <summary>
        /// These four panel types are the ones routed to ProcessScalarButtons.
        /// </summary>
        private bool IsScalarButton(OSDPanelType key)
        {
            if (key == OSDPanelType.MINUS
                || key == OSDPanelType.PLUS
                || key == OSDPanelType.EXIT
                || key == OSDPanelType.INPUT)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// These three panel types are the ones handled by the BeginUpdate sync branches.
        /// </summary>
        private bool IsOsdSyncMsg(OSDPanelType key)
        {
            if (key == OSDPanelType.COLOR_PRESET_SYNC_MSG
                || key == OSDPanelType.CONTRAST_PRESET_SYNC_MSG
                || key == OSDPanelType.BRIGHTNESS_PRESET_SYNC_MSG)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Built only when the MonitorControls plugin is a DisplayManager and returns non-null
        /// control display info; init is called once, right after construction. Until a build
        /// succeeds, every call retries and throws DTException.
        /// </summary>
        ScalarController GetScalarController()
        {
            if (_scalar == null)
            {
                DisplayManager mgr = _config.GetPlugin(PluginNames.MonitorControls.ToString()) as DisplayManager;
                if (mgr != null)
                {
                    IDisplayInfo info = mgr.GetControlDisplayInfo();
                    if (info != null)
                    {
                        _scalar = new ScalarController(_config, info);
                        _scalar.init();
                    }
                }
            }

            if (_scalar == null)
            {
                throw new DTException("Failed to initialize Scalar Controler", null);
            }

            return _scalar;
        }

        /// <summary>
        /// Returns false when DDC is not Ready or when a non-Input key arrives in PC mode. Returns
        /// true after switching PC to Game via Input, after queuing navigation in Game mode, and
        /// also in any other mode, where nothing is done.
        /// </summary>
        bool ProcessScalarButtons(OSDPanelType key, uint scancode, Int32 lparam)
        {
            IDdc ddcPlugin = _config.GetPlugin(PluginNames.DDC.ToString()) as IDdc;
            if (ddcPlugin.Status != PluginStatus.Ready)
            {
                pdiLog.Warning("[OSD] Ignoring OSD request, because DDC plugin isn't ready. Scancode={0,8:X}, lParam={1}",
                               scancode, lparam);
                return false;
            }

            ScalarController scalar = GetScalarController();

            ScalarMode mode = scalar.GetMode();

            // Ignore OSD request in Native Mode.
            if ((key != OSDPanelType.INPUT) && mode == ScalarMode.PC)
            {
                return false;
            }

            // Allow change Scalar Mode, by pressing Input key in Native Mode.
            if (key == OSDPanelType.INPUT && mode == ScalarMode.PC)
            {
                pdiLog.Info("[OSD] Request to set Scalar Input Mode. Current Mode={0}. Platform={1}",
                            mode, scalar.Info.Platform);
                scalar.SetMode(ScalarMode.Game);
            }
            else if (mode == ScalarMode.Game)
            {
                // Navigation runs later on the OSD thread with the captured scan code and lparam,
                // so this method returns before the scalar acts.
                _osdThread.BeginInvoke((() => scalar.Navigate( scancode, lparam) ));
            }

            return true;
        }

        /// <summary>
        /// Prefers the display whose DeviceName is \\.\DISPLAY1 and falls back to the first listed
        /// display. With no manager or no displays, it returns the default unset DisplayRes, and
        /// the next call tries again.
        /// </summary>
        DisplayRes GetPrimaryDisplaySize()
        {
            if (_PrimDispRes.IsValid)
            {
                return _PrimDispRes;
            }

            IDisplayManager mgr = _config.GetPlugin(PluginNames.MonitorControls.ToString()) as IDisplayManager;
            if (mgr != null)
            {
                List<IDisplayInfo> listDispInfo   =   mgr.GetDisplaysInfo();

                string valDispDevName = @"\\.\DISPLAY1";
                IDisplayInfo primDisplay = listDispInfo.Find(info => valDispDevName.Equals(info.DeviceName));
                if (primDisplay != null)
                {
                    _PrimDispRes = new DisplayRes(primDisplay.Resolution);
                }
                else if (listDispInfo.Count > 0)
                {
                    // Only the fallback construction is guarded; an error there is logged and
                    // leaves the cached value unset.
                    try
                    {
                        _PrimDispRes = new DisplayRes(listDispInfo[0].Resolution);
                    }
                    catch (Exception ex)
                    {
                        pdiLog.Add(ex);
                    }
                }
            }

            return _PrimDispRes;
        }


        /// <summary>
        /// Maps MINUS to "-" and PLUS to "+"; every other panel type gives "n/a".
        /// </summary>
        private string ScalarKeyToStr(OSDPanelType key)
        {
            if (key == OSDPanelType.MINUS)
                return "-";
            else if (key == OSDPanelType.PLUS)
                return "+";

            return "n/a";
        }

        /// <summary>
        /// Returns an all-zero indicator for codes not handled here; both rewind keys light
        /// FastRewind.
        /// </summary>
        private OSDIndicators ScanCodeToIndicator(uint scancode)
        {
            // Every field starts at zero and at most one is set per code. The shuttle codes from
            // the table set Rewind (14680123) and Forward (14680124).
            OSDIndicators ind = new OSDIndicators();

            // scalar buttons
            if (scancode == 14680184)
            {
                ind.NotifyMinus = 1;
            }
            else if (scancode == 14680185)
            {
                ind.NotifyPlus = 1;
            }
            else if (scancode == 14680187)
            {
                ind.NotifyExit = 1;
            }
            else if (scancode == 14680191)
            {
                ind.NotifyInput = 1;
            }

            // media control
            else if (scancode == 14680248)
            {
                ind.Eject = 1;
            }
            else if (scancode == 14680085)
            {
                ind.FastRewind = 1;
            }
            else if (scancode == 14680123)
            {
                ind.Rewind = 1;
            }
            else if (scancode == 14680124)
            {
                ind.Forward = 1;
            }
            else if (scancode == 14680080)
            {
                ind.FastRewind = 1;
            }
            else if (scancode == 14680100)
            {
                ind.Stop = 1;
            }
            else if (scancode == 14680098)
            {
                ind.Play = 1;
            }
            else if (scancode == 14680089)
            {
                ind.FastForward = 1;
            }

            return ind;
        }

        /// <summary>
        /// Each flag is 1 only when its key's WPF Toggled bit is set at the time of the call.
        /// </summary>
        private OSDIndicators CheckKeysStatus()
        {
            OSDIndicators ind = new OSDIndicators();

            if ((Keyboard.GetKeyStates(Key.NumLock) & KeyStates.Toggled) > 0)
            {
                ind.NumLock = 1;
            }

            if ((Keyboard.GetKeyStates(Key.Scroll) & KeyStates.Toggled) > 0)
            {
                ind.ScrollLock = 1;
            }

            if ((Keyboard.GetKeyStates(Key.Capital) & KeyStates.Toggled) > 0)
            {
                ind.CapsLock = 1;
            }

            return ind;
        }


        /// <summary>
        /// Steps down by Interval, clamped at Min; for example Value 5, Interval 10 and Min 0 give
        /// 0. A null argument or a failed conversion is logged and leaves the value as it was.
        /// </summary>
        private void BrightnessDecreaseValue(pdiPercentage brightness)
        {
            if (brightness == null)
            {
                pdiLog.Add("[OSD] Failed to cast brightness to pdiPercentage");
                return;
            }

            try
            {
                brightness.Value = Math.Max(Convert.ToDouble(brightness.Min),
                                            Convert.ToDouble(brightness.Value)-Convert.ToDouble(brightness.Interval));
            }
            catch (Exception ex)
            {
                pdiLog.Add("[OSD] Failed to convert brightness parameters to double. Exception={0}", ex.Message);
            }
        }

        /// <summary>
        /// Steps up by Interval, clamped at Max; for example Value 95, Interval 10 and Max 100 give
        /// 100. Failures are logged and leave the value unchanged.
        /// </summary>
        private void BrightnessIncreaseValue(pdiPercentage brightness)
        {
            if (brightness == null)
            {
                pdiLog.Add("[OSD] Failed to cast brightness to pdiPercentage");
                return;
            }

            try
            {
                brightness.Value = Math.Min(Convert.ToDouble(brightness.Max),
                                            Convert.ToDouble(brightness.Value)+Convert.ToDouble(brightness.Interval));
            }
            catch (Exception ex)
            {
                pdiLog.Add("[OSD] Failed to convert brightness parameter to double. Exception={0}", ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// The controller is fetched synchronously, so a failure to build it is caught and logged
        /// here. The send itself runs later on _osdThread with the captured flag.
        /// </summary>
        public void VespoliAudioPassThrough(int flag)
        {
            try
            {
                ScalarController controller = GetScalarController();

                // VCP 0xE8 carries the flag; the send is queued on the OSD thread with
                // navigation so the order is kept.
                Action passAudioAction = () => controller.SendScanCode(ScalarConsts.kVCPxE8_VESPOLI_AUDIO_PASS_THROUGH,flag);

                _osdThread.BeginInvoke(passAudioAction);
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }
    }
}
