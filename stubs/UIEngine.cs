// Stand-in for the host application's UI engine (UIEngine, WPF): hosts, presenters and the lookup
// of the host's views. A plain stand-in that lets the product's UI code build; the host's pages
// are not rebuilt, and nothing here runs under Mono, which has no WPF.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DTuneInterface;

namespace UIEngine
{
    /// <summary>
    /// A window rectangle in screen pixels.
    /// </summary>
    public struct ScreenRect
    {
        public int left;
        public int top;
        public int width;
        public int height;

        public ScreenRect(int left, int top, int width, int height)
        {
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
        }
    }

    public class WindowMovedArgs : EventArgs
    {
        public WindowMovedArgs(double left, double top)
        {
            Left = left;
            Top = top;
        }

        public double Left { get; private set; }
        public double Top { get; private set; }
    }

    /// <summary>
    /// A window that shows the host's pages.
    /// </summary>
    public interface INavigation
    {
        Window window { get; }
        object Content { get; set; }
        bool IsWndClosed { get; }
        bool CanMoveWindow { get; set; }
        ScreenRect Position { get; set; }
        event RoutedEventHandler Loaded;
        event EventHandler Closed;
        event EventHandler<WindowMovedArgs> WindowMoved;
        void SetTransparent(double alpha);
        void SetWindowSize(double width, double height);
        void Show();
        void Hide();
        bool? ShowDialog();
    }

    public class HostWindow : Window, INavigation
    {
        public HostWindow()
        {
            CanMoveWindow = true;
            Closed += (s, e) => IsWndClosed = true;
            LocationChanged += (s, e) =>
            {
                EventHandler<WindowMovedArgs> handler = WindowMoved;
                if (handler != null)
                {
                    handler(this, new WindowMovedArgs(Left, Top));
                }
            };
        }

        public event EventHandler<WindowMovedArgs> WindowMoved;

        public Window window
        {
            get { return this; }
        }

        public bool IsWndClosed { get; private set; }

        public bool CanMoveWindow { get; set; }

        public ScreenRect Position
        {
            get { return new ScreenRect((int)Left, (int)Top, (int)Width, (int)Height); }
            set
            {
                Left = value.left;
                Top = value.top;
                Width = value.width;
                Height = value.height;
            }
        }

        public void SetTransparent(double alpha)
        {
            Opacity = alpha;
        }

        public void SetWindowSize(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Finds the host's views and resources by name.
    /// </summary>
    public static class pdiShell
    {
        /// <summary>
        /// The view whose type has that full name, in any loaded assembly, or null.
        /// </summary>
        public static object LoacateView(string name)
        {
            return CreateObject(name);
        }

        public static object CreateObject(string name)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                                 .Select(a => a.GetType(name, false))
                                 .FirstOrDefault(t => t != null);
            return type == null ? null : Activator.CreateInstance(type);
        }

        public static object GetResource(string name, Type type)
        {
            object resource = Application.Current == null ? null : Application.Current.TryFindResource(name);
            return type.IsInstanceOfType(resource) ? resource : null;
        }
    }

    public static class ViewModelBuilder
    {
        /// <summary>
        /// The page that holds the content: the content itself, or the page of a frame.
        /// </summary>
        public static Page FindRootPage(ref object content)
        {
            Frame frame = content as Frame;
            if (frame != null)
            {
                content = frame.Content;
            }
            return content as Page;
        }
    }

    public interface IPdiPresenter : IDisposable
    {
        object Host { get; }
        bool IsValid { get; }
        object Build(object view);
        void Navigate(string name, object content);
        void Reload();
        void Close();
    }

    /// <summary>
    /// Builds views into a host window.
    /// </summary>
    public class pdiPresenter : IPdiPresenter
    {
        private readonly INavigation m_host;

        public pdiPresenter(IConfigurationManager configMgr, INavigation host)
        {
            ConfigManager = configMgr;
            m_host = host;
        }

        public IConfigurationManager ConfigManager { get; private set; }

        public object Host
        {
            get { return m_host; }
        }

        public bool IsValid
        {
            get { return !m_host.IsWndClosed; }
        }

        /// <summary>
        /// A view name is looked up; a view object is used as it is.
        /// </summary>
        public object Build(object view)
        {
            string name = view as string;
            return name == null ? view : pdiShell.LoacateView(name);
        }

        public void Navigate(string name, object content)
        {
            m_host.Content = content;
        }

        /// <summary>
        /// Builds the shown view anew.
        /// </summary>
        public void Reload()
        {
            object content = m_host.Content;
            if (content != null)
            {
                m_host.Content = pdiShell.CreateObject(content.GetType().FullName) ?? content;
            }
        }

        public void Close()
        {
            m_host.window.Close();
        }

        public void Dispose()
        {
            if (!m_host.IsWndClosed)
            {
                Close();
            }
        }
    }
}
