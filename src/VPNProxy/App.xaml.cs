/*
 * Limits the app to one running instance with a named system mutex, and keeps in static fields the
 * window, navigation frame and subscription flag that the pages share.
 */
using System.Windows;
using WinCoreLib.Core.Tool;
using System.Threading;
using DrariLio.Managers;

namespace VPNProxy
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary> 
    public partial class App : Application
    {
        public static Window RootWindow;
        public static System.Windows.Controls.Frame RootFrame;
        public static bool IsSubscribe;
        private static Mutex mutex;

        /// <summary>
        /// 限制应用程序启动的实例个数一个
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            mutex = new Mutex(true, "UnlimitedVpnProxyOnly");
            // The first process creates and owns the mutex, so the zero-timeout wait succeeds; a
            // later process finds it held and shuts down.
            if (mutex.WaitOne(0, false))
            {
                base.OnStartup(e);
            }
            else
            {
                this.Shutdown();
            }
        }
    }
}
