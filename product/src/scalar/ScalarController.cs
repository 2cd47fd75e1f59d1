/*
 * Drives one display's scalar through its Scalar wrapper and reacts to mode changes from
 * ScalarModeManager, which the constructor creates and subscribes to before init starts it.
 * Entering Game mode locks or filters input, detaches master volume syncing on Superion systems
 * and moves the primary desktop to another attached display when the control display is primary.
 * It also disables sleep, touch and the power button. Leaving Game undoes each of these and may
 * sync RALRALOR settings. OSD key presses go through a chain of navigator objects, each Navigate
 * call returning the next one, and a display attached during Game mode repeats the primary swap.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

using DTuneInterface;
using DTuneInterface.Displays;
using DTuneInterface.Plugin;
using DTuneInterface.VM;
using DTunePlugins;
using product;
using Microsoft.Win32;




using System.ServiceProcess;
using melbeRel;
using pdiWin32;

namespace product.scalar
{
    public class ScalarController
    {
        private Scalar _scalar;
        private readonly ScalarInfo _info;
        /// <summary>
        /// Replaced from GetControlDisplayInfo on mode and display changes, so isSuperionSystem and
        /// the Blaster check use the latest control display.
        /// </summary>
        private IDisplayInfo _dispInfo;
        /// <summary>
        /// Set when Game mode moved the primary display away; the next non-Game mode change makes
        /// the control display primary again and clears it.
        /// </summary>
        private bool _restorePrimary;
        private readonly IConfigurationManager _config;
        /// <summary>
        /// Created on the first Navigate and replaced by each navigator's return value.
        /// </summary>
        private IScalarNavigator _navigator;
        private ScalarModeManager _scalarModeManager;
        private DTSrvcController _dtsrvc = new DTSrvcController();
        protected IDisplayManager _iDispMgr;


        
        /// <summary>
        /// Subscribes to mode changes, Windows session ending and display changes; the display
        /// subscription is skipped when no Display plugin implementing IDisplayManager is found.
        /// The mode manager is told whether the platform is Nisene.
        /// </summary>
        public ScalarController(IConfigurationManager config, IDisplayInfo dispInfo)
        {
            _config = config;
            _scalar = new Scalar(config, dispInfo.DispID);   
            _info = new ScalarInfo(_scalar);
            _iDispMgr = _config.GetPlugin(PluginNames.Display.ToString()) as IDisplayManager;
            _dispInfo = dispInfo;
            //scalar mgr here
            _scalarModeManager = new ScalarModeManager(this, unchecked((int)dispInfo.DispID), (_info.Platform == ScalarPlatform.Nisene));
            _scalarModeManager.ModeChanged += _scalarModeManager_ModeChanged;
           
            //Server shutdown: Windows notifies all foreground that it's shutting down...		
            SystemEvents.SessionEnding+=SystemEvents_SessionEnding;

            pdiLog.Info(@"ScalarController initialized. Scalar={0}, DispID={1}, Firmware={2}.{3}, Brightness100={4}, Win8={5}",
                _info.Platform, dispInfo.DispID, _info.FirmwareMajor, _info.FirmwareMinor, _info.IsBrightness101Steps, Environment.OSVersion.IsWindowsEightOrLater());

            //Subscribe to the monitor attached/detached event so we can adjust monitor's setting. 
            if (_iDispMgr != null)
            {
                _iDispMgr.DisplayChanged += DisplayChangedEventhandler;
            }
         
        }

        /// <summary>
        /// By the time this runs, the constructor has already attached the ModeChanged handler, so
        /// any change raised from the mode manager's init reaches OnScalarModeChanged.
        /// </summary>
        public void init()
        {
            _scalarModeManager.init();
        }

        void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            pdiLog.Info(@"Received SessionEnding event. Reason={0}, Current Mode={1}. Switching to PC", e.Reason, GetMode());
                      
            // Only Game mode triggers ForceSetPCMode(false); other modes are left as they are.
            if(GetMode() == ScalarMode.Game)
            {
                _scalarModeManager.ForceSetPCMode(false);
            }
        }

        public Scalar Scalar
        {
            get { return _scalar; }
        }

        void _scalarModeManager_ModeChanged(object sender, ScalarModeChangedArgs e)
        {
            OnScalarModeChanged(e.Mode);
        }

        public ScalarInfo Info
        {
            get { return _info; }
        }

        public IConfigurationManager Config
        {
            get { return _config; }
        }

        public IScalarNavigator Navigator
        {
            get { return _navigator; }
        }

        #region OSD control

        public void Navigate(uint scancode, int lparam)
        {
            // The command form is only logged; the navigator receives it together with the raw
            // scan code. If Navigate throws, the previous navigator stays. If it returns null, the
            // GetType log line throws, the error is logged and the null navigator makes the next
            // call build a fresh one from the factory.
            var command = scancode.ToCommand();
            pdiLog.Info(@"[OSD] Scalar Controler received Navigate command={0}, lParam={1}", command, lparam);

            if (_navigator == null)
            {
                _navigator = ScalarNavigatorFactory.CreateNavigator(this);
            }

            if (_navigator != null)
            {
                try
                {
                    _navigator = _navigator.Navigate(command, scancode, lparam);
                    pdiLog.Info(@"[OSD] New navigator={0}", _navigator.GetType());
                }
                catch (Exception e)
                {
                    pdiLog.Add(@"[OSD] Failed to navigate. Command={0}, lParam={1}. Exception={2}", command, lparam, e.Message);
                }
            }
            else
            {
                pdiLog.Add(@"[OSD] Failed to initialize ScalarNavigator");    
            }
        }

        #endregion

        #region Helper Functions

        public ScalarMode GetMode()
        {
            return _scalarModeManager.Mode;
        }

        public void SetMode(ScalarMode mode)
        {
            // app only initiate the change
            _scalarModeManager.Mode = mode;               
        }

        /// <summary>
        /// Mode change side effects run directly here, not through the ModeChanged event, and only
        /// when UpdateCachedMode returns a value other than newMode.
        /// </summary>
        public void UpdateMode(ScalarMode newMode)
        {
            if (_scalarModeManager.UpdateCachedMode(newMode) != newMode)
            {
                OnScalarModeChanged(newMode);
            }
        }


        public void SyncMode()
        {                                                                            
            // work around.  Sometimes when Superion is power up, during the very first time it's getting the scalar mode, it's return failure.  This could be timing
            // issue, due to start up sequence, Scalar mode manager pings Scalar to get the mode, it time out and default to pc mode, which turn out wrong.
            // we are going to make 10 attemps to get the current mode as a work-around, just here in this call to make sure the system has plenty of time to
            // stablized and then get the correct value
            var mode = ScalarMode.Unknown;
            int nretry = 10;
            // TryGetMode is evaluated before the counter, so the scalar is queried up to 11 times
            // with 10 pauses of 200 ms, about 2 seconds in all, before giving up.
            while ((!Scalar.TryGetMode(ref mode)) && nretry > 0)
            {
                Thread.Sleep(200);
                nretry--;
            }

            // Covers both a read that never succeeded and a successful read that maps to Unknown.
            if (mode == ScalarMode.Unknown)
            {
                pdiLog.Add(@"[OSD] Scalar Controller failed to Sync Scalar. Cached mode={0}. Fallback action: setting mode to PC", _scalarModeManager.Mode);
                UpdateMode(ScalarMode.PC);
                return;
            }

            // A pending change in the mode manager wins over the value just read, so an in-flight
            // switch is not overwritten.
            if (mode != _scalarModeManager.Mode && !_scalarModeManager.IsPending)
            {
                UpdateMode(mode);
            }            
        }

        /// <summary>
        /// Waits delayQueryState milliseconds before reading OSD status. A reply of 0xFF in both
        /// bytes is treated as Adjust on the input source item, which ScalarGameMenu maps to
        /// PCMode. Otherwise the high byte becomes the state through ToGameState and the low byte
        /// the VCP.
        /// </summary>
        public ScalarGameMenu GetGameState(int delayQueryState)
        {
            Thread.Sleep(delayQueryState);

            int vcp = 0;
            var state = Scalar.CheckState(ref vcp);
            if (state == 0xFFU && vcp == 0xFF)
            {
                return new ScalarGameMenu(ScalarGameState.Adjust, ScalarConsts.kVCPx60_InputSource);
            }

            return new ScalarGameMenu(state.ToGameState(), vcp);
        }
        #endregion

       #region RALRALOR commands 
  
        public void SendE1ScanCode(uint codevalue)
        {
            pdiLog.Info(@"ScalarController: Sending E1 Scan Code, Value={0,8:X}", codevalue);            
            // Only the low byte of codevalue is kept, under 0xE0 in the high byte; for example,
            // 0x1234 becomes 0xE034, which as an unchecked short is -8140. Being short, it picks
            // the SendVCPCommand overload that goes straight to the plugin.
            var scancode = unchecked((short)(0xe000 | (0xff & codevalue)));           
            _scalar.SendVCPCommand(ScalarConsts.kVCPxE1_RALRALOR_OSD_SCAN_CODE, scancode);
        }

        /// <summary>
        /// Same encoding as SendE1ScanCode, but sent to any VCP code.
        /// </summary>
        public void SendScanCode(int code, int codevalue)
        {
            pdiLog.Info(@"ScalarController: Sending '{0,8:X}' Scan Code, Value={1,8:X}", code, codevalue);
            var scancode = unchecked((short)(0xe000 | (0xff & codevalue)));
            _scalar.SendVCPCommand(code, scancode);
        }
        #endregion

        #region private functions

        private void OnScalarModeChanged(ScalarMode mode)
        {
            pdiLog.Info(@"[OSD] Scalar mode changed: New Mode={0}", mode);

            // do it first because the first navigate will expect it
            LockInput(mode);

            if(mode == ScalarMode.Game)
            {
                // On Superion, master volume stops being pushed to the scalar while in Game, and
                // the DMM plugin is told about the input switch with the new mode.
                if (isSuperionSystem())
                {
                    //Before swicthing input / volume, need to backup current mute changes if there any
                    _scalar.DetachFromVolumeDataService(_config);
                    var cmd = _config.GetCommand(PluginNames.DMM.ToString(), "OnSuperionInputSwitched");
                    if (cmd != null)
                    {
                        cmd.Execute(mode);
                    }

                }
                    
                //switching back to primary
                var bMainUIOpen = false;
                // The control display is re-read. The primary moves to the first other display
                // attached to the desktop only when the control display is primary and not cloned.
                var dispmgr = _config.GetPlugin(PluginNames.Display.ToString()) as IDisplayManager;
                if (dispmgr != null)
                {
                    _dispInfo = dispmgr.GetControlDisplayInfo();

                    if (_dispInfo.IsPrimary && !_dispInfo.IsCloneMode)
                    {
                        //before switch, see if there are more than 1 monitor, and consider if this display is the primary one  
                        var list = _iDispMgr.GetDisplaysInfo();
                        foreach (var d in list)
                        {
                            if (d.IsAttachedToDektop && d.DispID != _dispInfo.DispID)
                            {
                                var cmdIsVisible = _config.GetCommand(PluginNames.UserInterface.ToString(), "IsVisible");
                                if (cmdIsVisible != null && (bool)cmdIsVisible.Execute(null))
                                {
                                    var cmdClose = _config.GetCommand(PluginNames.UserInterface.ToString(), "CloseMainUI");
                                    if (cmdClose != null)
                                    {
                                        cmdClose.Execute(null);
                                        bMainUIOpen = true;
                                    }
                                }

                                // Set before the SetPrimary lookup, so the restore path later runs
                                // even if that command is not found here.
                                _restorePrimary = true;
                                var cmd = _config.GetCommand(PluginNames.Display.ToString(), "SetPrimary");                            
                            
                                if (cmd == null) break;
                                cmd.Execute(d.DispID);
                                break;
                            }
                        }
                    }
                }

                //disable sleep and touch button
                Win32.EnableSleep(false);
                DTuneService.enableTouchScreen(false);

                // Paired with PowerButton.restore in the non-Game branch.
                PowerButton.disable();

                //restart Main UI to ensure high fidelity in scalar game mode
                if (bMainUIOpen)
                {
                    // The UI was closed only for the primary switch. BeginInvoke reopens it after
                    // 2 seconds on a thread pool thread, so this handler does not wait.
                    Action action = () =>
                    {
                        //even with normal/low fidelity, still need to have 2sex wait, otherwise, sometime, ui is not able to open when require.
                        Thread.Sleep(2000);
                        var cmdShow = _config.GetCommand(PluginNames.UserInterface.ToString(), "ShowMainUI");
                        if (cmdShow != null)
                        {
                            cmdShow.Execute(null);
                        }
                    };
                    action.BeginInvoke(null, null);
                }
                          
            }
            else
            {
                // Reverse of the Game branch: master volume syncing is re-subscribed before DMM is
                // notified.
                if (isSuperionSystem())
                {
                    //Before swicthing input / volume, need to backup current mute changes if there any
                    //Resume one way sync with audiocontrol volume change to superion input change
                    _scalar.AttachToVolumeDataService(_config);
                    var cmd = _config.GetCommand(PluginNames.DMM.ToString(), "OnSuperionInputSwitched");
                    if (cmd != null)
                    {
                        cmd.Execute(mode);
                    }
                }
                //switching back to primary
                if (_restorePrimary)
                {
                    // Cleared first, then the freshly read control display is made primary again.
                    _restorePrimary = false;
                    var dispmgr = _config.GetPlugin(PluginNames.Display.ToString()) as IDisplayManager;
                    if (dispmgr != null)
                    {
                        _dispInfo = dispmgr.GetControlDisplayInfo();
                        var cmd = _config.GetCommand(PluginNames.Display.ToString(), "SetPrimary");
                        if (cmd != null)
                        {
                            cmd.Execute(_dispInfo.DispID);
                        }
                    }
                }

                //enable sleep and touch button
                Win32.EnableSleep(true);
                DTuneService.enableTouchScreen(true);

                PowerButton.restore();

                //write ralralor settings to scalar upon switch out of game mode (and must be a blaster)
                if (RALRALOR_SYSINFO.IsBlasterSystem(_dispInfo, _config))
                {
                    // Run through ExecuteAsync without waiting, and only on systems
                    // RALRALOR_SYSINFO reports as Blaster.
                    var cmd = _config.GetCommand(PluginNames.DMM.ToString(), "SyncRALRALORSettings");
                    if (cmd != null)
                    {
                        cmd.ExecuteAsync(null);
                    }
                }
            }
        }

        /// <summary>
        /// Counts displays attached to the desktop, then picks a lock level. On Superion, Game with
        /// two or more displays uses "filter", Game on one display uses "lock" and any other mode
        /// "unlock". On other systems input is locked or unlocked by bool only with fewer than two
        /// displays, so with several monitors the current lock is left as is. Exceptions are
        /// logged, not thrown.
        /// </summary>
        private void LockInput(ScalarMode mode)  
        {
            try
            {
                var cnt = 0;
                var  list = _iDispMgr.GetDisplaysInfo();
                foreach (var d in list)
                {
                    if (d.IsAttachedToDektop)
                    {
                        cnt++;
                    }
                }
                
                //checking extended mode / multiple monitor attached to desktop
                
                if (isSuperionSystem())
                {
                    if (mode == ScalarMode.Game)
                    {
                        if (cnt > 1)
                        {
                            _dtsrvc.LockInput("filter");
                        }
                        else
                        {
                            _dtsrvc.LockInput("lock");
                        }
                    }
                    else
                    {
                        _dtsrvc.LockInput("unlock");
                    }

                }
                else
                {
                    if (cnt < 2)
                    {
                        _dtsrvc.LockInput(mode == ScalarMode.Game);
                    }
                }
            }
            catch (Exception e)
            {
                pdiLog.Add(e);
            }
        }

        /// <summary>
        /// Acts only when a display is attached during Game mode and more than one display is then
        /// on the desktop. Input is unlocked, and Superion systems apply a "filter volume" lock
        /// after 1 second on a background thread. The primary swap and UI reopen from
        /// OnScalarModeChanged are then repeated with the list already read.
        /// </summary>
        private void DisplayChangedEventhandler(object sender, DisplayChangedArgs e)
        {
            if (e.Type == DisplayEvent.Attached && _scalarModeManager.Mode == ScalarMode.Game)
            {
                try
                {
                    //detect how many monitors attached to desktop
                    var cnt = 0;
                    var list = _iDispMgr.GetDisplaysInfo();
                    foreach (var d in list)
                    {
                        if (d.IsAttachedToDektop)
                        {
                            cnt++;
                        }
                    }

                    
                    if (cnt > 1)
                    {
                        //unlock input filter - be transparent for multiple monitors in game mode
                        _dtsrvc.LockInput(false);

                        //unlock input filter and sync volume control changes made 
                        if (isSuperionSystem())
                        {
                            //massive chatters initiated from volume in and out of game mode, delay 1 sec here
                            Action action = () =>
                            {
                                Thread.Sleep(1000);
                                _dtsrvc.LockInput("filter volume");
                            };
                            Execute.OnBackground(action);

                        }
                        //switching back to primary
                        var bMainUIOpen = false;
                        var dispmgr = _config.GetPlugin(PluginNames.Display.ToString()) as IDisplayManager;
                        if (dispmgr != null)
                        {
                            _dispInfo = dispmgr.GetControlDisplayInfo();

                            if (_dispInfo.IsPrimary && !_dispInfo.IsCloneMode)
                            {
                                //before switch, see if there are more than 1 monitor, and consider if this display is the primary one  
                                foreach (var d in list)
                                {
                                    if (d.IsAttachedToDektop && d.DispID != _dispInfo.DispID)
                                    {
                                        var cmdIsVisible = _config.GetCommand(PluginNames.UserInterface.ToString(), "IsVisible");
                                        if (cmdIsVisible != null && (bool)cmdIsVisible.Execute(null))
                                        {
                                            var cmdClose = _config.GetCommand(PluginNames.UserInterface.ToString(), "CloseMainUI");
                                            if (cmdClose != null)
                                            {
                                                cmdClose.Execute(null);
                                                bMainUIOpen = true;
                                            }
                                        }

                                        _restorePrimary = true;
                                        var cmd = _config.GetCommand(PluginNames.Display.ToString(), "SetPrimary");

                                        if (cmd == null) break;
                                        cmd.Execute(d.DispID);
                                        break;
                                    }
                                }
                            
                            
                            }


                            // Here the reopen only runs when the Display plugin was found, because
                            // it sits inside that check.
                            if (bMainUIOpen)
                            {
                                Action action1 = () =>
                                {
                                    Thread.Sleep(2000);
                                    var cmdShow = _config.GetCommand(PluginNames.UserInterface.ToString(), "ShowMainUI");
                                    if (cmdShow != null)
                                    {
                                        cmdShow.Execute(null);
                                    }
                                };
                                action1.BeginInvoke(null, null);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    pdiLog.Add(ex);
                }
            }
      
        }

        /// <summary>
        /// Uses the current _dispInfo, which mode and display changes replace, so the answer
        /// follows the latest control display.
        /// </summary>
        public bool isSuperionSystem()
        {
            return RALRALOR_SYSINFO.IsSuperionSystem(_dispInfo, _config);
        }

 
        
        #endregion
    }
}
