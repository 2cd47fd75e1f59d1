/*
 * Sets up the application's configuration manager: it registers plug-ins by name in a dictionary,
 * shares the main window handle with other processes, starts the OSD helper process and UAC
 * tracking, and answers plug-in, settings and version queries. The constructor runs in a fixed
 * order: critical components first, then the helper service, then plug-ins such as BrightnessSync
 * and the context menu that look up earlier ones through GetPlugin. Failure of the UI manager or
 * display manager aborts construction; any other plug-in failure is logged and that plug-in is
 * left out. Cleanup disposes all plug-ins before releasing shared memory, the context menu, the
 * tray icon and the window procedure.
 */
using System;
using System.Collections.Generic;
using DTuneInterface;
using DTuneInterface.VM;
using System.Diagnostics;
using System.Management;
using pdiWin32;
using melbeRel;
using System.Threading;
using System.Windows;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Runtime.Remoting;

namespace product
{
    class ConfigManager_RALRALOR : melbeRel.ConfigurationManagerBase
    {
        /// <summary>
        /// Name of the shared memory block that carries the main window handle; a reader in another
        /// process has to open the same name.
        /// </summary>
        private const String FileMapForHWND = "PDIDTUNEMAP0002";

        protected melbeRel.DTSysTrayIconBase m_SysTrayIcon;
        /// <summary>
        /// Static, so it holds one window procedure per process; Cleanup disposes and nulls it.
        /// </summary>
        static WndProc _RalralorWndProc;
        private ContextMenuRALRALOR _contextmenu = null;
        private SharedMemory _SharedHWND;
        private Window _aboutBox = null;

        /// <summary>
        /// Keyed either by a PluginNames value's string or by the plug-in's own PluginName;
        /// Dictionary.Add throws on a repeated key, which inside each try block is treated like a
        /// failed plug-in.
        /// </summary>
        protected Dictionary<string, PlugInBase> m_PlugIns = new Dictionary<string, PlugInBase>();

        public ConfigManager_RALRALOR(IPdiApp iApp)
            : base(iApp)
        {
            // m_bInitialized is set only after all plug-ins exist, and the main UI is created
            // last, only when the app is not started silently.
            Initialize();

            InitializeCriticalComponents();
            InitializeRALRALORService();

            // BrightnessSync and the context-menu check look up the DDC plug-in while being set
            // up, so this has to follow InitializeCriticalComponents.
            InitializePlugins(iApp.ShowSysTray);
            m_bInitialized = true;

            if (iApp.SilentStart == false)
            {
                m_UIManager.CreateMainUI();
            }
        }

        private void InitializeCriticalComponents()
        {
            IConfigurationManager manager = this;

            // Share Window Handle among all processes
            IntPtr ptrAppHwnd = (IntPtr)m_iApp.QueryAppInfo(AppInfo.MainWindowHandle);
            _RalralorWndProc = new WndProc(manager, ptrAppHwnd);
            // The handle is serialized and copied into the named block; the SharedMemory object is
            // kept in a field so it stays referenced until Cleanup disposes it.
            using (SharedMemoryWriter stream = new SharedMemoryWriter())
            {
                stream.AddIntPtr(ptrAppHwnd);
                _SharedHWND = new SharedMemory(stream.Size, FileMapForHWND);
                _SharedHWND.CopyTo(stream.Buffer, stream.Size);
            }

            // Create the mandatory components
            try
            {
                m_UIManager = new UIManagerRALRALOR(manager);
                m_PlugIns.Add(m_UIManager.PluginName, m_UIManager);
            }
            catch (Exception ex)
            {
                // A UI manager failure is wrapped in a DTException, which ends construction of
                // this manager.
                throw new DTException("[RALRALOR] failed to create 'UIManager'", ex, true);
            }

            try
            {
                // Like the UI manager, the display manager is required; every plug-in after it is
                // optional and only logged on failure.
                DisplayManager displayManager = new DisplayManager(manager);
                m_PlugIns.Add(PluginNames.DisplayMgr.ToString(), displayManager);
            }
            catch (Exception ex)
            {
                throw new DTException("[ralralor] failed to initialize 'DisplayManager' plug-in", ex, true);
            }

            try
            {
                PlugInBase hudsonusb = new Hudson(manager);
                m_PlugIns.Add(PluginNames.HudsonUSB.ToString(), hudsonusb);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to load and initialize 'HudsonPlugIn' plug-in. Exception='{0}'",ex.Message);
            }
        
            // Load (if available) DDC Plugin
            try
            {
                PlugInBase ddcPlugin = DDCPlugIn.PluginLoader.Load(manager);
                m_PlugIns.Add(PluginNames.DDC.ToString(), ddcPlugin);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to load and initialize 'DDCPlugIn' plug-in. Exception='{0}'", ex.Message);
            }
            // Load (if available) MMD Plugin
            try
            {
                mmdevice.mmdplugin mmdplugin = new mmdevice.mmdplugin(manager);
                m_PlugIns.Add(mmdplugin.PluginName, mmdplugin);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to initialize 'mmdevice.mmdplugin' plug-in. Exception='{0}'", ex.Message);
            }

            //Load PivotPlugin
            try
            {
                Pivot.PivotPlugin pivotPlugin = new Pivot.PivotPlugin(manager);
                m_PlugIns.Add(pivotPlugin.PluginName, pivotPlugin);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to initialize 'PivotPlugin' plug-in. Exception='{0}'", ex.Message);
            }

            try
            {
                wmiMonitor.WmiMonitorPlugin wmiMonitorPlugin = new wmiMonitor.WmiMonitorPlugin(manager);
                m_PlugIns.Add(wmiMonitorPlugin.PluginName, wmiMonitorPlugin);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to initialize 'wmimonitor' plug-in. Exception='{0}'", ex.Message);
            }
            // Load Display Library
            try
            {
                // Created as the product's GDI_RALRALOR but registered under the GDI plug-in's own
                // PluginName.
                GdiPlugin.GDI gdiPlugin = new GDI_RALRALOR(manager);
                m_PlugIns.Add(gdiPlugin.PluginName, gdiPlugin);

            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to initialize 'GDI' plug-in. Exception='{0}'", ex.Message);
            }

            try
            {
                DisplayModeManager displayModeMgr = new DisplayModeManager(manager);
                m_PlugIns.Add(displayModeMgr.PluginName, displayModeMgr);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to initialize 'DisplayModeManager' plug-in. Exception='{0}'", ex.Message);
            }
        }

        private void InitializePlugins(bool ShowSysTray)
        {
            IConfigurationManager manager = this;

            // Create the SysTrayIcon
            if (ShowSysTray)
            {
                // Created only when ShowSysTray is set; ActivateSysTrayIcon can create it later.
                try
                {
                    m_SysTrayIcon = new DTSysTrayIcon_RALRALOR(manager);
                }
                catch (Exception ex)
                {
                    pdiLog.Add("[RALRALOR] failed to create 'DTSysTrayIcon_RALRALOR'. Exception='{0}'", ex.Message);
                }
            }

            try
            {
                Preferences prefs = new PreferencesRALRALOR(manager);
                m_PlugIns.Add(DTuneInterface.PluginNames.Preferences.ToString(), prefs);
                IntPtr ptrWinForm = (IntPtr)m_iApp.QueryAppInfo(AppInfo.MainWindowHandle);
                _contextmenu = new ContextMenuRALRALOR(ptrWinForm, manager);
                
                // The menu attaches to preferences only if DDC is registered and On at this point;
                // otherwise ActivateContextMenu can attach it later. If creating Preferences
                // throws, _contextmenu stays null.
                IPlugin ddcPlugin = GetPlugin(PluginNames.DDC.ToString());
                if (ddcPlugin != null)
                {
                    if (ddcPlugin.Status == PluginStatus.On)
                    {
                        _contextmenu.AttachToPreferenceData(prefs);
                    }
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to initialize 'Preferences' plug-in. Exception='{0}'", ex.Message);
            }

            // Load the OSD manager. This will run the OSD proper in native code
            try
            {
                OSDManager mngr = new OSDManager(manager);
                m_PlugIns.Add(mngr.PluginName, mngr);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to create 'OSDManager'. Exception='{0}'", ex.Message);
            }

            // Load Wsh Plugin
            try
            {
                WshPlugin.WshPlugin wshPlugin = new WshPlugin.WshPlugin(manager);
                m_PlugIns.Add(DTuneInterface.PluginNames.WSH.ToString(), wshPlugin);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to initialize 'WshPlugin' plug-in. Exception='{0}'", ex.Message);
            }
            // Load BrightnessSync Plugin
            try
            {
                BrightnessSync filter = new BrightnessSync(manager);
                m_PlugIns.Add(DTuneInterface.PluginNames.BrightnessSync.ToString(), filter);
            }
            catch (Exception ex)
            {
                // BrightnessSync rethrows exceptions from its constructor; they land here and the
                // whole exception is logged.
                pdiLog.Add(ex);
            }
          
            // Load Updater Plugin
            try
            {
                Updater updater = new Updater(manager);
                m_PlugIns.Add(updater.PluginName, updater);
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] failed to initialize 'Updater' plug-in. Exception='{0}'", ex.Message);
            }
        }

        /// <summary>
        /// This method attaches the context menu to the preference data when user requests it.
        /// </summary>
        public void ActivateContextMenu()
        {
            // Does nothing when the context menu was never created; the attach result is only
            // logged.
            if (_contextmenu != null)
            {                
                PlugInBase prefs = this.GetPlugin(PluginNames.Preferences.ToString()) as PlugInBase;
                bool isActivated = _contextmenu.AttachToPreferenceData(prefs);
                pdiLog.Info("Context menu is activated. Result={0}", isActivated);
            }
        }

        public override void ActivateSysTrayIcon()
        {
            // Only one tray icon is kept; a second request logs a warning and leaves the existing
            // icon.
            if (m_SysTrayIcon != null)
            {
                pdiLog.Warning("[RALRALOR] Request to activate Sys Tray icon when it is already active");
            }
            else
            {
                try
                {
                    m_SysTrayIcon = new DTSysTrayIcon_RALRALOR(this);
                }
                catch (Exception ex)
                {
                    pdiLog.Add("[RALRALOR] failed to activate 'DTSysTrayIcon_RALRALOR'. Exception='{0}'", ex.Message);
                }
            }
        }


        /// <summary>
        /// Returnthe version information by way of URI
        /// </summary>
        public override object VersionInfo
        {
            // A new VersionInfo is built on every read.
            get { return GetVersionInfo(); }
        }


        /// <summary>Product name, short, used throughout the application</summary>
        public string ProductTitleShort
        {
            get
            {
                return GetLocalString("ProductName");
            }
        }

        /// <summary>Product name, long, used with updater &amp; error reports</summary>
        public string ProductTitleLong
        {
            get
            {
                // A non-empty machine-scope AppName registry value overrides the localized product
                // name; null or empty keeps the localized one.
                string prodName = GetLocalString("ProductName");
                string appName = GetRegString(DataScope.Machine, "AppName");
                if (string.IsNullOrEmpty(appName) == false)
                {
                    prodName = appName;
                }
                return prodName;
            }
        }

        /// <summary>
        /// Collects update-check parameters, each IncludeParam adding one name and value: app name,
        /// build strings, manufacturer, UI and installer languages, control display and adapter,
        /// application and OS versions, display count and current user.
        /// </summary>
        private VersionInfo GetVersionInfo()
        {
            VersionInfo info = new VersionInfo("http://updates.example/scripts/dt_version.php");

            string szAppName = this.GetRegString(DataScope.Machine, "AppName");
            info.IncludeParam("APPNAME", szAppName);

            // The build string hard-coded in Product.src
            string szBuild = GetRegString(DataScope.Machine, "BUILD_INFO");
            info.IncludeParam("BUILD", szBuild);

            //The build string for SDK
            szBuild = GetRegStringFromKey(DataScope.Machine, "SOFTWARE\\Portrait Displays\\SDK", "Build");
            info.IncludeParam("SDKBUILD", szBuild);

            //
            // Adding ManufacturerID and UserLanguage code
            //
            info.IncludeParam("MFGID", m_iApp.QueryAppInfo(AppInfo.ManufacturerId).ToString());

            // Along with MFGID above, MFG below carries the same manufacturer id.
            System.Globalization.CultureInfo cult = System.Threading.Thread.CurrentThread.CurrentUICulture;

            // Three-letter Windows language name of the current thread's UI culture, for example
            // "ENU".
            info.IncludeParam("ULANG",  cult.ThreeLetterWindowsLanguageName);
            szBuild = GetRegString(DataScope.Machine, "LangID"); // This is Installer Language
            info.IncludeParam("ILANG",  szBuild);

            // Manufacturer ID
            info.IncludeParam("MFG", m_iApp.QueryAppInfo(AppInfo.ManufacturerId).ToString());

            //
            // Monitor information
            //

            int nVirtualMonitorsCount = 0;
            // Without the display manager, COUNT is sent as "0" and the control display parameters
            // are left out.
            DisplayManager displayManager = (GetPlugin(PluginNames.DisplayMgr.ToString()) as DisplayManager);
            if (displayManager != null)
            {
                List<DTuneInterface.Displays.IDisplayInfo> _displaysInfoList = displayManager.GetDisplaysInfo();
                // Note - you can have VHM and no actual monitor on neither of desktops !
                nVirtualMonitorsCount = _displaysInfoList.Count;

                DTuneInterface.Displays.IDisplayInfo _deskCtrl =  displayManager.GetControlDisplayInfo();
                if (_deskCtrl != null)
                {
                    info.IncludeParam("NDevDesc", _deskCtrl.Description);
                    info.IncludeParam("NDrvDesc", _deskCtrl.AdapterDescription);
                    info.IncludeParam("NDrvDate", _deskCtrl.AdapterDriverDate);
                }  
            }
            //
            // Application version information
            //
            try
            {
                // GetEntryAssembly returns null when the process has no managed entry point; the
                // resulting exception is logged and VER and VERLONG are not added.
                Version ver = Assembly.GetEntryAssembly().GetName().Version;
                info.IncludeParam("VER", ver.ToUpdateParam());
                info.IncludeParam("VERLONG", ver.ToVerStringLong());
            }
            catch (Exception ex)
            {
                pdiLog.Add("[RALRALOR] GetVersionInfo failed to get version from assembly:'{0}'. Exception={1}",Assembly.GetExecutingAssembly().GetName(),ex);
            }

            //
            // OS information
            //
            OperatingSystem os = System.Environment.OSVersion;
            info.IncludeParam("OS", os.ToUpdateParam(Reg.Is64BitOS));

            // Read from the machine registry and sent unchanged.
            szBuild = GetRegStringFromKey(DataScope.Machine, "SOFTWARE\\Microsoft\\Internet Explorer", "Version");
            info.IncludeParam("IE", szBuild);

            //
            // Display mode
            //
            info.IncludeParam("COUNT", nVirtualMonitorsCount.ToString());
            info.IncludeParam("USER", WindowsIdentity.GetCurrent().Name);

            return info;
        }


        /// <summary>
        /// Call Cleanup on all registered plugins and clear the list
        /// </summary>
        protected internal void DisposeAllPlugins()
        {
            // lock(this) uses the manager's own monitor, so other code locking this object cannot
            // enumerate or change m_PlugIns while plug-ins are disposed.
            PlugInBase plugIn;

            lock (this)
            {
                foreach (KeyValuePair<string, PlugInBase> pair in m_PlugIns)
                {
                    plugIn = pair.Value;
                    // A failing Dispose is logged and the remaining plug-ins are still disposed.
                    try
                    {
                        plugIn.Dispose();
                    }
                    catch (Exception ex)
                    {
                        pdiLog.Add("RALRALOR: Failed to dispose plug-in '{0}'. Exception='{1}'", plugIn.PluginName, ex.Message);
                    }
                }

                // Cleared only after the loop, since changing a dictionary while enumerating it
                // throws.
                m_PlugIns.Clear();
            }
        }

        public override void Cleanup()
        {
            pdiLog.Info("RALRALOR: ConfigurationManager clean-up process");

            // Plug-ins are disposed before the shared resources below are released.
            DisposeAllPlugins();

            try
            {
                if (_SharedHWND != null)
                {
                    _SharedHWND.Dispose();
                }
                _SharedHWND = null;
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            // ContextMenuRALRALOR is never created when preferences failed to initialize.
            if (_contextmenu != null)
            {
                _contextmenu.Dispose();
            }
            // Removes the handler added in InitializeRALRALORService; the event is static and
            // would otherwise keep this manager reachable.
            melbeRel.DTuneService.UACPrompted -= new DTuneNotified(UACPromptHandler);

            try
            {
                if (m_SysTrayIcon != null)
                {
                    // Each release below is wrapped on its own, so one failure does not stop the
                    // next or base.Cleanup.
                    m_SysTrayIcon.Dispose(true);
                }
                m_SysTrayIcon = null;
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
            try
            {
                if (_RalralorWndProc != null)
                {
                    _RalralorWndProc.Dispose();
                }
                _RalralorWndProc = null;
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            base.Cleanup();
        }

        public override bool App_Exit()
        {
            return base.App_Exit();
        }

        public override void ShowAboutBox()
        {
            // Only one About box is kept; an open one is activated on the UI thread.
            if (_aboutBox != null)
            {
                Execute.OnUI(() => _aboutBox.Activate());
            }
            else
            {
                // The window comes from the UI engine's ShowChildWindow command; if a Window is
                // returned, its Closed event resets _aboutBox so the next call creates a new one.
                IPdiCommand show_dlg = GetCommand(PluginNames.UIEngine.ToString(), "ShowChildWindow");
                if (show_dlg != null)
                {
                    Execute.OnUI(() =>
                    {
                        _aboutBox = show_dlg.Execute("UI.AboutBox") as Window;
                        if (_aboutBox != null)
                        {
                            _aboutBox.Closed += _aboutBox_Closed;
                        }
                    });
                }
            }
        }

        private void _aboutBox_Closed(object sender, EventArgs e)
        {
            _aboutBox = null;
        }

        /// <summary>
        /// Show UserGuide docs in browser (at specified topic)
        /// </summary>
        /// <param name="arg">Either integer for direct Topic ID OR one of the text strings from UserGuideMap.xml file</param>
        public override void ShowUserGuide(object arg)
        {
            UserGuide.ShowTopic(arg);
        }

        /// <summary>
        /// Return the registered plug-in with the given name, or null if not found
        /// </summary>
        public override IPlugin GetPlugin( string _name )
        {
            // The name is lowercased before the lookup; a miss logs a warning and returns null
            // rather than throwing.
            string uName = _name.ToLower();
            if ( m_PlugIns.ContainsKey( uName) == true)
            {
                return m_PlugIns[ uName];
            }
            else
            {
                pdiLog.Warning("ConfigManager_RALRALOR::GetPlugin: Requested plug-in '{0}' not found. Returning NULL",uName);
                return null;
            }
        }

        public void UACPromptHandler(object sender, DTuneNotificationArgs args)
        {
            // Only the UACSecureThreatStatus notification is handled: it makes the GDI plug-in run
            // QueryDisplayAttribute, with a null argument passed by reference. Other notifications
            // are ignored.
            if (args.Msg == DTuneNotification.UACSecureThreatStatus)
            {
                Object argv = null;
                Call(PluginNames.GDI.ToString(),
                            GdiPlugin.GDI.PluginCommand.QueryDisplayAttribute.ToString(), ref argv);
            }
        }

        private void InitializeRALRALORService()
        {
            // Set-up file path string
            string filePathStr = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Run osdmanager as admin
            try
            {
                // osdmanager.exe is expected in this assembly's directory; if the elevated start
                // throws, Process.Start launches it without elevation.
                melbeRel.DTuneService.RunAsAdmin(filePathStr, "osdmanager.exe", "");
            }
            catch (Exception)
            {
                Process.Start(filePathStr + @"\osdmanager.exe");
            }
            
            // Set-up Notification listener. A callback for when UAC is clicked
            melbeRel.DTuneService.UACPrompted += new DTuneNotified(UACPromptHandler);
            
            // Set-up the UAC tracking on background thread
            Action act = () =>
            {
                // The handler is subscribed before tracking starts; TrackUAC runs on a thread-pool
                // thread through BeginInvoke, so the constructor does not wait for it.
                melbeRel.DTuneService.TrackUAC();
            };
            act.BeginInvoke(null, null);
        }

        public override object GetAppSettings(string name, object dftValue)
        {
            object value = null;
            try
            {
                 // Product settings take priority; the base class is asked only when the product
                 // returns null. Example: if neither knows the name, value stays null and dftValue
                 // is returned; an exception is logged and also ends in dftValue.
                 value = pdiProduct.GetProductSetting(name);
                 if (value == null)
                 {
                     value = base.GetAppSettings(name, dftValue);
                 }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            if (value == null)
            {
                return dftValue;
            }
            else
            {
                return value;
            }      
        }

        public override bool SetAppSettings(string name, object value)
        {
            bool bResult = false;
            try
            {
                // The product store is tried first and the base class only when it returns false;
                // an exception is logged and the result stays false.
                bResult = pdiProduct.SetProductSetting(name, value);
                if (bResult == false)
                {
                    bResult = base.SetAppSettings(name, value);
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            return bResult;
        }            
    }
}
