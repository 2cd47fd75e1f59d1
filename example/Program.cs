using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using DTuneInterface;
using product;

namespace example
{
    /// <summary>
    /// The host application's part: answers the product's questions about the application.
    /// Usage: example.exe [/systray] [/silent] [/mfg:ID]
    /// </summary>
    class ExampleApp : IPdiApp
    {
        private readonly string[] _args;
        private Form _mainWindow;

        public ExampleApp(string[] args)
        {
            _args = args;
        }

        public bool ShowSysTray
        {
            get { return _args.Contains("/systray"); }
        }

        public bool SilentStart
        {
            get { return _args.Contains("/silent"); }
        }

        public object QueryAppInfo(AppInfo info)
        {
            if (info == AppInfo.MainWindowHandle)
            {
                // The host's main window, never shown: it receives the messages of other processes.
                if (_mainWindow == null)
                {
                    _mainWindow = new Form();
                }
                return _mainWindow.Handle;
            }
            string mfg = _args.FirstOrDefault(a => a.StartsWith("/mfg:"));
            return mfg == null ? "0" : mfg.Substring("/mfg:".Length);
        }
    }

    static class Program
    {
        /// <summary>
        /// The main thread is the UI thread: it runs the message loop until Enter is pressed.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Dispatcher ui = Dispatcher.CurrentDispatcher;
            Execute.UIThread = ui;
            IConfigurationManager config = pdiProduct.Build(new ExampleApp(args));
            Console.WriteLine("{0} is running. Press Enter to quit.", config.GetLocalString("ProductName"));

            DispatcherFrame frame = new DispatcherFrame();
            Thread enter = new Thread(() =>
            {
                Console.ReadLine();
                ui.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false));
            });
            enter.IsBackground = true;
            enter.Start();
            Dispatcher.PushFrame(frame);
            config.Cleanup();
        }
    }
}
