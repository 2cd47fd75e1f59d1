using System;
using System.Diagnostics;
using System.Linq;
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
                return Process.GetCurrentProcess().MainWindowHandle;
            }
            string mfg = _args.FirstOrDefault(a => a.StartsWith("/mfg:"));
            return mfg == null ? "0" : mfg.Substring("/mfg:".Length);
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            IConfigurationManager config = pdiProduct.Build(new ExampleApp(args));
            Console.WriteLine("{0} is running. Press Enter to quit.", config.GetLocalString("ProductName"));
            Console.ReadLine();
            config.Cleanup();
        }
    }
}
