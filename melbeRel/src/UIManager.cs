using System;
using System.Collections.Generic;
using UIEngine;
using System.Windows.Controls;
using System.Windows;
using DTuneInterface;
using DTuneInterface.Plugin;
using pdiWin32;
using DTuneInterface.VM;
using System.Windows.Media;
using System.ComponentModel;
using DTuneInterface.Displays;



namespace melbeRel
{
    public class UIManager : DTuneInterface.PlugInBase
    {
        /// <summary>
        /// Null until CreateMainUI or LoadMainUI(string) creates it; MainUIClosed and Exit set it
        /// back to null, so every user must handle null.
        /// </summary>
        protected IPdiPresenter m_MainUIPresenter; //First level presenter, mainUI.
        /// <summary>
        /// Filled lazily by GetDisplayManager; if the lookup fails it stays null and the lookup is
        /// retried on the next call.
        /// </summary>
        protected IDisplayManager m_iDisp;

        /// <summary>
        /// Set by MainUIClosing to the root page shown at close time; the ShowMainUI command
        /// reopens this page, and while it is still null a new window starts on the default view.
        /// </summary>
        protected Page m_lastMainUIPage;

        /// <summary>
        /// Adapts ShowChildWindow to the command signature; a non-string argument becomes null, and
        /// ShowChildWindow then returns null without creating anything.
        /// </summary>
        public object ShowChildWindowProc(object arg)
        {
            return ShowChildWindow(arg as string);
        }

        #region Command Process

        /// <summary>
        /// Fills m_Commands with name-to-handler entries and then registers the collection with
        /// ConfigManager, so every command must be added before that registration. Most handlers
        /// hand their UI work to Execute.OnUI and return true whatever that work does, so their
        /// return value does not mean the window changed.
        /// </summary>
        protected void InitCommands()
        {
            // init command process routine
            m_Commands.Add("ShowMainUI", new pdiCommand(
                                    new Func<object, object>(param =>
                                    {
                                        // Reopens the last page captured by MainUIClosing; on the
                                        // first show this is null, and CreateMainUI falls back to
                                        // "UI.Index".
                                        Execute.OnUI(() =>
                                        {
                                            try
                                            {
                                                CreateMainUI(m_lastMainUIPage);
                                            }
                                            catch (Exception ex)
                                            {
                                                pdiLog.Add(ex);
                                            }
                                        });
                                        return true;
                                    })));
            // With no presenter this does nothing, and it returns true in both cases.
            m_Commands.Add("CloseMainUI", new pdiCommand(
                                    new Func<object, object>(param =>
                                    {
                                        if (m_MainUIPresenter != null)
                                            Execute.OnUI(() => m_MainUIPresenter.Close());
                                        return true;
                                    })));
            m_Commands.Add("ShowChildWindow", new pdiCommand(
                                    new Func<object, object>(ShowChildWindowProc)));
            m_Commands.Add("GetMainWindow", new pdiCommand(
                                    new Func<object, object>(param =>
                                    {
                                        // Stays null when no main window exists or reading it
                                        // throws; the exception is logged and null is returned.
                                        Window MainWnd = null;
                                        try
                                        {
                                            INavigation iHost = GetMainUI();
                                            MainWnd = iHost.window;
                                        }
                                        catch (Exception ex)
                                        {
                                            pdiLog.Add(ex);
                                        }
                                        return MainWnd;
                                    })));
            m_Commands.Add("AlwaysOnTop", new pdiCommand(
                                    new Func<object, object>(param =>
                                    {
                                        try
                                        {
                                            // Convert.ChangeType accepts a bool or a convertible
                                            // value such as the string "true"; a value it cannot
                                            // convert throws, the error is logged, and the command
                                            // still returns true.
                                            bool bOnTop = (bool)Convert.ChangeType(param, typeof(bool));
                                            Execute.OnUI(() => GetMainUI().window.Topmost = bOnTop);
                                        }
                                        catch (Exception ex)
                                        {
                                            pdiLog.Add(ex);
                                        }
                                        return true;
                                    })));
            m_Commands.Add("SetTransparency", new pdiCommand(
                                   new Func<object, object>(param =>
                                   {
                                       try
                                       {
                                           // Only a boxed double is used: an int such as 50 leaves
                                           // the value at 1, which SetTransparency maps to alpha
                                           // 1, fully opaque.
                                           double dblTransparency = 1;
                                           if (param is double)
                                               dblTransparency = (double)param;
                                           Execute.OnUI(() => SetTransparency(GetMainUI(), dblTransparency));
                                       }
                                       catch (Exception ex)
                                       {
                                           pdiLog.Add(ex);
                                       }
                                       return true;
                                   })));
               
            m_Commands.Add("Nav", new pdiCommand(
                                   new Func<object, object>(param =>
                                   {
                                       // True only when the parameter is a string; whether the
                                       // page then loads is not reflected in the result.
                                       bool bRet = false;
                                       try
                                       {
                                           string strPage = param as string;
                                           if (strPage != null)
                                           {
                                               Execute.OnUI(() =>
                                                   LoadMainUI(strPage));
                                               bRet = true;
                                           }
                                       }
                                       catch (Exception ex)
                                       {
                                           pdiLog.Add(ex);
                                       }
                                       return bRet;
                                   })));
            m_Commands.Add("ReloadUI", new pdiCommand(
                                   new Func<object, object>(param =>
                                   {
                                       // Takes the root page out of the current content before
                                       // closing, then rebuilds the window with that page, so the
                                       // reload keeps the user on the same page.
                                       INavigation mainUI = GetMainUI();
                                       if (mainUI != null)
                                           Execute.OnUI(() =>
                                            {
                                                object objContent= mainUI.Content;
                                                Page curPage = ViewModelBuilder.FindRootPage(ref objContent);
                                                m_MainUIPresenter.Close();
                                                CreateMainUI(curPage);
                                            });
                                       return true;
                                   })));
            m_Commands.Add("reloadall", new pdiCommand(
                                   new Func<object, object>(param =>
                                   {
                                       // Nothing to reload while no main window exists.
                                       Execute.OnUI(() => { if (m_MainUIPresenter != null) m_MainUIPresenter.Reload(); });
                                       return true;
                                   })));
           
            // The language is stored before the reload so that the reloaded pages pick it up; a
            // null reload is skipped when no window exists.
            m_Commands.Add("SetLanguage", new pdiCommand(
                                   new Func<object, object>(param =>
                                   {
                                       ConfigManager.SetAppLanguage(param as string);
                                       Execute.OnUI(() => { if (m_MainUIPresenter != null) m_MainUIPresenter.Reload(); });
                                       return true;
                                   })));
            m_Commands.Add("LoadPattern", new pdiCommand(
                                   new Func<object, object>(param =>
                                   {
                                       // True only when LoadPatterns finds a pattern window
                                       // containing the center of the control display; pattern
                                       // windows may still be shown when this is false.
                                       bool bRet = false;
                                       try
                                       {
                                           string strPatternName = param as string;
                                           if (strPatternName != null && LoadPatterns(strPatternName) != null)
                                               bRet = true;
                                       }
                                       catch (Exception ex)
                                       {
                                           pdiLog.Add(ex);
                                       }
                                       return bRet;
                                   })));
            m_Commands.Add("Minimize", new pdiCommand(
                                    new Func<object, object>(p =>
                                    {
                                        Execute.OnUI(() =>
                                        {
                                            if (m_MainUIPresenter != null)
                                            {
                                                // Minimizes only when the presenter's host is a
                                                // Window; any other host is left as it is.
                                                Window window = m_MainUIPresenter.Host as Window;
                                                if (window != null)
                                                    window.WindowState = WindowState.Minimized;
                                            }
                                        });
                                        return true;
                                    })));
            m_Commands.Add("IsVisible", new pdiCommand(
                                    new Func<object, object>(param =>
                                    {
                                        // Reports the presenter's IsValid flag, or false while no
                                        // presenter exists.
                                        return m_MainUIPresenter == null ? false : m_MainUIPresenter.IsValid;
                                    })));

            //register commands
            ConfigManager.Register(PluginName, typeof(ICmdCollection), this);
        }
        #endregion

        #region Main Branch
        /// <summary>
        /// Replaces the static default view-model provider used by VMBase, which affects every view
        /// model created afterwards, and then builds and registers the commands.
        /// </summary>
        public UIManager(IConfigurationManager iConfigMgr):
            base(PluginNames.UIManager, iConfigMgr)
        {
            VMBase._defaultVMProvider = new pdiVMProvider(iConfigMgr);
            InitCommands();
        }

        /// <summary>
        /// Returns null when there is no presenter or when its host does not implement INavigation.
        /// </summary>
        protected INavigation GetMainUI()
        {
            if (m_MainUIPresenter == null)
                return null;

            return m_MainUIPresenter.Host as INavigation;
        }

        protected IDisplayManager GetDisplayManager()
        {
            if (m_iDisp == null)
            {
                try
                {
                    m_iDisp = ConfigManager.GetPlugin(PluginNames.DisplayManager.ToString()) as IDisplayManager;
                }
                catch (Exception ex)
                {
                    pdiLog.Add(ex);
                }
            }
            return m_iDisp;
        }

        /// <summary>
        /// Each call makes a new host, so the main window, each message box and each pattern window
        /// all get separate windows.
        /// </summary>
        protected INavigation CreateHostWindow()
        { return new HostWindow(); }

        public bool CreateMainUI()
        {
            return CreateMainUI(null);
        }

        /// <summary>
        /// If the current window is valid and still open, it only navigates to content when content
        /// is given, activates the window and returns true. Otherwise it builds the window, sizes
        /// it from the page, sets the title, icon, topmost flag and transparency from
        /// configuration, attaches the lifetime handlers and loads the page. It returns whether a
        /// host exists afterwards, and exceptions are logged, not thrown.
        /// </summary>
        public virtual bool CreateMainUI(Page content)
        {
            try
            {
                // create presenter if not created 1st.
                if (m_MainUIPresenter == null)
                    m_MainUIPresenter = new pdiPresenter(ConfigManager, CreateHostWindow());
                else
                {
                    // window only get built once.
                    if (m_MainUIPresenter.IsValid && !GetMainUI().IsWndClosed)
                    {
                        if (content != null)
                            m_MainUIPresenter.Navigate("", content);

                        GetMainUI().window.Activate();
                        return true;
                    }
                }

                // A null page, for example on first start, means the "UI.Index" view.
                if (content == null)
                {
                    // start with default view
                    content = pdiShell.LoacateView("UI.Index") as Page;
                }

                // Build the main window
                m_MainUIPresenter.Build(content);

                INavigation nav = GetMainUI();
                // Sizing comes from the page's Width and Height before loading, falling back to
                // 300 for each one that is unset.
                SetWindowSize(nav, ref content);

                nav.window.Title = ConfigManager.GetLocalString("ProductName");
                try
                {
                    // A missing or wrong-type icon resource is logged and does not stop window
                    // creation.
                    nav.window.Icon = pdiShell.GetResource("DTuneIcon", typeof(ImageSource)) as ImageSource;
                }
                catch (Exception ex)
                {
                    pdiLog.Add(ex);
                }

                // The casts assume the stored values are a bool and a double; with no stored
                // transparency the 0.0 default maps to alpha 1.
                nav.window.Topmost = (bool)ConfigManager.GetDataValue(PluginNames.pdiApp.ToString(), "AlwaysOnTop", false);
                double transparency = (double)ConfigManager.GetDataValue(PluginNames.pdiApp.ToString(), "Transparency", 0.0);
                SetTransparency(nav, transparency);

                nav.Loaded += OnLoad;
                nav.window.Closing += MainUIClosing;
                // MainUIClosed disposes the presenter and clears it, so a later CreateMainUI builds
                // a new one.
                nav.Closed += MainUIClosed;

                // window size/position can not be reset when not windows loaded
                LoadMainUI(content);
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            return GetMainUI() != null;
        }

        /// <summary>
        /// Builds a separate presenter and host on each call and shows the page modally. It returns
        /// ShowDialog's result, or null if any step throws. It does not touch the main window
        /// presenter.
        /// </summary>
        public bool? ShowMsgBox(string MsgPage, string caption, string content)
        {
            bool? r = null;
            try
            {
                IPdiPresenter iPresenter = new pdiPresenter(ConfigManager, CreateHostWindow());
                INavigation iHost = iPresenter.Host as INavigation;
                Page page = iPresenter.Build(MsgPage) as Page;
                iHost.window.Title = caption;
                iHost.window.Icon = pdiShell.GetResource("DTuneIcon", typeof(ImageSource)) as ImageSource;
                pdiShell.LoacateView("Index");

                iHost.Loaded += OnLoad;
                iPresenter.Navigate("", page);
                r = iHost.ShowDialog();
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
            return r;
        }

        /// <summary>
        /// Hides the main window without closing it, so the presenter and its page stay alive; it
        /// returns true even when there is no window.
        /// </summary>
        public bool HideMainUI()
        {
            INavigation win = GetMainUI();
            if (win != null)
                win.Hide();
            return true;
        }

        /// <summary>
        /// Pattern windows are disposed first, then the main presenter is closed and cleared, so a
        /// later CreateMainUI starts from scratch.
        /// </summary>
        public bool Exit()
        {
            ClosePatterns();

            if (m_MainUIPresenter != null)
            {
                m_MainUIPresenter.Close();
                m_MainUIPresenter = null;
            }
            return true;
        }
        protected bool RedirectPage(ref Page view)
        {
            bool bRet = false;
            try
            {
                if (view != null)
                {
                    string cPageName = view.Tag as string;
                    if (cPageName != null)
                    {
                        string name = cPageName.ToLower();
                        string keyword = "redirect://";
                        int index = name.IndexOf(keyword);
                        if (index != -1)
                        {
                            string strPageName = cPageName.Substring(index + keyword.Length);
                            Page newPage = m_MainUIPresenter.Build(strPageName) as Page;
                            if (newPage != null)
                            {
                                view = newPage;
                                bRet = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                pdiLog.Add(ee);
            }
            return bRet;
        }
        /// <summary>
        /// Needs both a main host and a page, otherwise it returns false. After any redirect, a
        /// pattern page makes the main window owned by the pattern window that covers the control
        /// display, centered on it. A non-pattern page clears the owner, restores the configured
        /// AlwaysOnTop setting and closes the pattern windows. In both cases the page is then
        /// shown. It returns true even when no pattern window was found.
        /// </summary>
        public virtual bool LoadMainUI(Page page)
        {
            bool bRet = false;
            try
            {
                INavigation iHost = GetMainUI();
                if (iHost != null && page != null)
                {
                    RedirectPage(ref page);
                    string patternname = "";
                    // The pattern check runs on the page after redirection, so a redirect target
                    // can ask for a pattern itself.
                    if (NeedPattern(page, ref patternname))
                    {
                        INavigation patternHost = LoadPatterns(patternname);
                        if (patternHost != null)
                        {
                            //share owner with patternWnd
                            iHost.window.Owner = patternHost.window;
                            iHost.window.Topmost = patternHost.window.Topmost;
                            iHost.window.Focus();

                            //center the mainUI on patternWnd
                            double dblX = (patternHost.window.Width - page.Width) / 2;
                            double dblY = (patternHost.window.Height - page.Height) / 2;
                            iHost.window.Left = patternHost.window.Left + dblX;
                            iHost.window.Top = patternHost.window.Top + dblY;
                        }
                    }
                    else
                    {
                        iHost.window.Owner = null;
                        iHost.window.Topmost = (bool)ConfigManager.GetDataValue(PluginNames.pdiApp.ToString(), "AlwaysOnTop", false);
                        ClosePatterns();
                    }
                    m_MainUIPresenter.Navigate("", page);
                    iHost.Show();
                    bRet = true;
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Creates a bare presenter if none exists, without the sizing, title, icon and close
        /// handlers that CreateMainUI applies. It returns false when the name does not build to a
        /// Page.
        /// </summary>
        public bool LoadMainUI(string pagename)
        {
            bool bRet = false;
            try
            {
                if (m_MainUIPresenter == null)
                    m_MainUIPresenter = new pdiPresenter(ConfigManager, CreateHostWindow());

                Page page = m_MainUIPresenter.Build(pagename) as Page;
                if (page != null)
                    bRet = LoadMainUI(page);
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Creates a window by name through pdiShell and shows it without blocking. It is owned by
        /// the main host when a presenter exists and that host is a Window. It returns null for a
        /// null or empty name or when the created object is not a Window.
        /// </summary>
        public virtual Window ShowChildWindow(string wnd_name)
        {
            Window child_wnd = null;
            if (string.IsNullOrEmpty(wnd_name))
                return null;

            child_wnd = pdiShell.CreateObject(wnd_name) as Window;
            if (child_wnd != null)
            {
                if (m_MainUIPresenter != null)
                {
                    //set parent window
                    child_wnd.Owner = m_MainUIPresenter.Host as Window;
                }

                child_wnd.Show();
            }

            return child_wnd;
        }

        /// <summary>
        /// Intentionally empty; attached to the Loaded event of both the main window and message
        /// boxes.
        /// </summary>
        protected void OnLoad(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Order matters: pattern windows are closed while GetMainUI can still reach the host to
        /// detach the move handler, and only then is the presenter disposed and cleared. The forced
        /// collection and working-set trim then release the closed window's memory.
        /// </summary>
        protected void MainUIClosed(object sender, EventArgs e)
        {
            // close all refer windows, like patterns/2nd windows
            ClosePatterns();
            m_MainUIPresenter.Dispose();
            m_MainUIPresenter = null;
            GC.Collect();
            PSAPI.MinimizeWorkingSet();
        }

        /// <summary>
        /// Runs before Closed, while the content still exists, to remember the root page that
        /// ShowMainUI will reopen.
        /// </summary>
        protected virtual void MainUIClosing(object sender, CancelEventArgs e)
        {
            object curContent= GetMainUI().Content;
            m_lastMainUIPage = ViewModelBuilder.FindRootPage(ref curContent);
        }

        /// <summary>
        /// Maps a mode to opacity: 1 gives 0.5, 2 gives 0.01, and any other value, including 0,
        /// gives 1.0 (opaque).
        /// </summary>
        protected double GetAlpha(int nMode)
        {
            double dblAlpha = 1.0;
            if (nMode == 1) // 1 - mid
                dblAlpha = 0.5;
            else if (nMode == 2) // 2 - hight.
                dblAlpha = 0.01;
            return dblAlpha;
        }

        /// <summary>
        /// Treats the value as a percentage: below 50 gives alpha 1, 50 up to under 100 gives 0.75
        /// (so 60 gives 0.75), exactly 100 gives 0.5, and anything above 100 falls back to 1.
        /// </summary>
        protected void SetTransparency(INavigation iHost, double transparency)
        {
            double dblAlpha = 1;
            if (transparency >= 50 && transparency < 100)
            {
                dblAlpha = 0.75;
            }
            if (transparency == 100)
            {
                dblAlpha = 0.5;
            }

            iHost.SetTransparent(dblAlpha);
        }

        /// <summary>
        /// Walks down the logical tree from the page content, taking the first child at each level,
        /// until it reaches a Path. It stops without changes when a level has no children or the
        /// node is not a FrameworkElement. The Path's opacity comes from GetAlpha, for example 0.01
        /// for mode 2, and the window transparency is then set to match.
        /// </summary>
        protected void SetTransparency(int nMode, ref Page objPage)
        {
            try
            {
                System.Windows.Shapes.Path pth = null;
                object content = objPage.Content;
                while (content is FrameworkElement)
                {
                    System.Collections.IEnumerable childs = System.Windows.LogicalTreeHelper.GetChildren(content as FrameworkElement);
                    System.Collections.IEnumerator ischilds = childs.GetEnumerator();
                    object firstchild = null;
                    ischilds.Reset();  // initialize the enumerator
                    if (ischilds.MoveNext())  // advance to the next item
                        firstchild = ischilds.Current;
                    if (firstchild == null)  // empty collection?
                        break;  // yes move on to other checks
                    if (firstchild is System.Windows.Shapes.Path)
                    {
                        // yes  move forward with that
                        pth = (System.Windows.Shapes.Path)firstchild;
                        break;
                    }
                    content = firstchild;
                }                

                if (pth != null)
                {
                    pth.Opacity = GetAlpha(nMode);
                    GetMainUI().SetTransparent(pth.Opacity);
                }


            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        /// <summary>
        /// Each dimension falls back to 300 on its own when the page leaves it unset (NaN): Width
        /// 640 with Height NaN gives 640 by 300. A null page throws inside the try and also gives
        /// 300 by 300.
        /// </summary>
        protected void SetWindowSize(INavigation iHost, ref Page objPage)
        {
            double dblWidth = 300;
            double dblheight = 300;
            try
            {
                if (!Double.IsNaN(objPage.Width))
                    dblWidth = objPage.Width;
                if (!Double.IsNaN(objPage.Height))
                    dblheight = objPage.Height;
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
            
            iHost.SetWindowSize(dblWidth, dblheight);
        }

        protected bool NeedPattern(Page view, ref string patternname)
        {
            bool bRet = false;
            try
            {
                if (view != null)
                {
                    string cPageName = view.Tag as string;
                    if (cPageName != null)
                    {
                        string name = cPageName.ToLower();
                        string keyword = "pattern://";
                        int index = name.IndexOf(keyword);
                        if (index != -1)
                        {
                            patternname = cPageName.Substring(index + keyword.Length);
                            bRet = true;
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                pdiLog.Add(ee);
            }
            return bRet;
        }

        /// <summary>
        /// Resolves the view by name and applies the Page overload; a name that does not resolve to
        /// a Page gives false.
        /// </summary>
        protected bool NeedPattern(string viewname, ref string patternname)
        {
            bool bRet = false;
            try
            {
                Page view = pdiShell.LoacateView(viewname) as Page;
                bRet= NeedPattern(view, ref patternname);
            }
            catch (Exception ee)
            {
                pdiLog.Add(ee);
            }
            return bRet;
        }

        /// <summary>
        /// Disposes every pattern presenter and empties the list, so the next LoadPatterns creates
        /// fresh windows. It also detaches the main window's move handler, if a main window exists.
        /// </summary>
        protected void ClosePatterns()
        {
            try
            {
                foreach (IPdiPresenter iPresenter in m_patterns)
                {
                    iPresenter.Dispose();
                }
                m_patterns.Clear();

                INavigation iHost = GetMainUI();
                if (iHost != null)
                {
                    iHost.WindowMoved -= OnTrackPatternBinding;
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        /// <summary>
        /// One presenter per pattern window; an empty list tells LoadPatterns that the windows must
        /// be created first.
        /// </summary>
        protected List<IPdiPresenter> m_patterns = new List<IPdiPresenter>();
        /// <summary>
        /// Needs both the display manager and an existing main window; otherwise it creates nothing
        /// and returns false. For each display whose GetMonitorIndex returns 0, it creates a
        /// borderless, topmost, immovable host that is hidden from the taskbar and covers the whole
        /// display, and wraps it in a presenter.
        /// </summary>
        protected virtual bool CreatePatterns()
        {
            bool bRet = false;
            try
            {
                IDisplayManager iDisp = GetDisplayManager();
                if (iDisp != null)
                {
                    INavigation mainUI = GetMainUI();

                    List<IDisplayInfo> displays = iDisp.GetDisplaysInfo();
                    foreach (IDisplayInfo disp in displays)
                    {
                        if (disp.GetMonitorIndex(disp.DispID) == 0)
                        {
                            INavigation iHost = CreateHostWindow();
                            if (iHost != null && mainUI != null)
                            {
                                iHost.window.WindowStyle = WindowStyle.None;
                                iHost.window.Topmost = true;
                                iHost.window.ShowInTaskbar = false;
                                iHost.window.SizeToContent = SizeToContent.Manual;
                                iHost.CanMoveWindow = false;
                                // The window covers the display's position and resolution: a
                                // display at (1920, 0) at 1280 by 1024 spans x from 1920 to 3200.
                                ScreenRect rect = new ScreenRect(disp.Position.x, disp.Position.y, disp.Resolution.width, disp.Resolution.height);
                                iHost.Position = rect;

                                IPdiPresenter iPresenter = new pdiPresenter(ConfigManager, iHost);
                                m_patterns.Add(iPresenter);
                                bRet = true;
                            }
                        }
                        // Once any pattern window exists, every later loop pass runs this; the
                        // removal before the add keeps a single subscription.
                        if (bRet)
                        {
                            // This is inside the display loop, so the handler is removed before it
                            // is added: one subscription, which ClosePatterns removes.
                            mainUI.WindowMoved -= OnTrackPatternBinding;
                            mainUI.WindowMoved += OnTrackPatternBinding;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            return bRet;
        }

        /// <summary>
        /// Both edges count as inside: for a rectangle with left 0 and width 1920, x = 1920 is on
        /// the pattern.
        /// </summary>
        protected bool IsOnPattern(int x, int y, INavigation patternWnd)
        {
            bool bOnPattern = false;
            ScreenRect rect = patternWnd.Position;
            if (x >= rect.left && x <= (rect.left + rect.width)
                && y >= rect.top && y <= (rect.top + rect.height))
                bOnPattern = true;
            return bOnPattern;
        }

        /// <summary>
        /// Creates the pattern windows on first use, then builds the named page separately for each
        /// window and shows it. The window containing the center of the control display is the
        /// prime one; for a display at (0, 0) at 1920 by 1080 the center is (960, 540). If several
        /// windows contain that point, the last one wins. It returns null when none does or when an
        /// exception stops the work.
        /// </summary>
        protected INavigation LoadPatterns(string pagename)
        {
            INavigation primeWnd = null;
            try
            {
                if (m_patterns.Count == 0)
                {
                    CreatePatterns();
                }
                
                //Get control display rectangle info
                IDisplayInfo primeRect = GetDisplayManager().GetControlDisplayInfo();

                INavigation iHost;
                bool bPrime;
                Page page;
                foreach (IPdiPresenter iPresenter in m_patterns)
                {
                    iHost = iPresenter.Host as INavigation;
                    bPrime = false;
                    page = iPresenter.Build(pagename) as Page;
                    if (page != null)
                    {
                        iHost.window.Content = page;

                        // The width is converted to int before halving, so integer division drops
                        // a remainder: width 1365 gives 682.
                        int x = primeRect.Position.x + (int)Convert.ChangeType(primeRect.Resolution.width, typeof(int)) / 2;
                        int y = primeRect.Position.y + (int)Convert.ChangeType(primeRect.Resolution.height, typeof(int)) / 2;
                        if (IsOnPattern(x, y, iHost))
                        {
                            primeWnd = iHost;
                            bPrime = true;
                        }
                        ArrangePattern(iHost, bPrime);
                        iHost.Show(); //Should be done before trying to set its owner to mainUI because need to track change events.
                    }
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            return primeWnd;
        }

        /// <summary>
        /// Empty hook called for each pattern window just before it is shown, with whether it is
        /// the prime one.
        /// </summary>
        protected virtual void ArrangePattern(INavigation pattern, bool isprime)
        { 
        }
        /// <summary>
        /// On each move of the main window, the window's top-left corner picks the pattern window
        /// that should own it. The owner is reassigned and focus restored only when it actually
        /// changes. The same point then decides whether the control display moves.
        /// </summary>
        protected void OnTrackPatternBinding(object sender, WindowMovedArgs e)
        {
            try
            {
                INavigation mainUI = GetMainUI();
                if (mainUI != null)
                {
                    INavigation pattern;
                    foreach (IPdiPresenter iPresenter in m_patterns)
                    {
                        pattern = iPresenter.Host as INavigation;
                        if (IsOnPattern((int)e.Left, (int)e.Top, pattern))
                        {
                            if (mainUI.window.Owner != pattern.window)
                            {
                                mainUI.window.Owner = pattern.window;
                                mainUI.window.Focus();
                            }
                        }
                    }

                    ChangeControlDisplayByPos(new System.Windows.Point(e.Left, e.Top));
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        /// <summary>
        /// Does nothing while the point lies inside the current control display, with edges
        /// inclusive. Otherwise the display containing the point becomes the control display. A
        /// point on no display changes nothing.
        /// </summary>
        protected void ChangeControlDisplayByPos(System.Windows.Point pt)
        {
            try
            {
                IDisplayManager iDisp = GetDisplayManager();
                if (iDisp != null)
                {
                    IDisplayInfo cntlDisp = iDisp.GetControlDisplayInfo();
                    if (pt.X >= cntlDisp.Position.x && pt.X <= cntlDisp.Position.x + cntlDisp.Resolution.width &&
                        pt.Y >= cntlDisp.Position.y && pt.Y <= cntlDisp.Position.y + cntlDisp.Resolution.height)
                    { //target point is in the control display return;
                    }
                    else
                    {
                        //ｔａｒｇｅｔ　ｐｏｉｎｔ　ｊｕｍｐｓ　ｔｏ　ａ　ｏｔｈｅｒ　ｄｉｓｐｌａｙ，ｃｈｏｏｓｅ　ｔｏ　ｍａｋｅ　ｔｈａｔ　ｄｉｓｐｌａｙ　ｂｅｃｏｍｅ　ｔｈｅ　ｃｎｔｌ　ｄｉｓｐｌａｙ
                        IDisplayInfo targetDisp = iDisp.GetDisplayInfoByPos(pt);
                        if ( targetDisp != null )
                        {
                            iDisp.SetControlDisplay(targetDisp.DispID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }
        #endregion
    }
}
