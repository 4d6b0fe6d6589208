/*
 * Hosts every page in RootFrame and keeps the application in the tray as well as the taskbar. The
 * constructor builds the tray icon, publishes the window and frame through App.RootWindow and
 * App.RootFrame, and opens StartPage. The tray's Open item and a left double-click restore the
 * window. Its Exit item drops a live VPN connection and shuts the application down. The nested
 * FileAssociation class reads and writes file-extension registrations under HKEY_CLASSES_ROOT.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using VPNProxy.Model;
using BrendanGrant.Helpers.FileAssociation;
using Microsoft.Win32;
using DrariLio.Managers;

namespace VPNProxy
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Kept for the window's lifetime and disposed in Close, which removes the tray icon before
        /// shutdown.
        /// </summary>
        private NotifyIcon notifyIcon;
        public MainWindow()
        {
            InitializeComponent();
            //初始化 托盘
            InitNotifyIcon();
            // Set before the first page is created, since pages such as IndexPage navigate and
            // hide the window through these statics.
            App.RootWindow = this;
            App.RootFrame = RootFrame;
            if(App.RootFrame!=null)
            {
                App.RootFrame.Content = new StartPage();
            }
            FileAssociationInfo fileAssociationInfo = new FileAssociationInfo(".bob");

            bool boolResult = FileAssociation.IsAssociated(".torrent");
        }

        /// <summary>
        /// DragMove requires the left button to be down, hence the check.
        /// </summary>
        private void RootWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// The icon is taken from the running executable, and the balloon is shown once at startup
        /// with a timeout of 2000 ms.
        /// </summary>
        private void InitNotifyIcon()
        {
            this.notifyIcon = new System.Windows.Forms.NotifyIcon();
            this.notifyIcon.BalloonTipText = "Unlimited VPN";   //设置tip文字
            this.notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            this.notifyIcon.Visible = true;
            this.notifyIcon.ShowBalloonTip(2000);    //托盘起泡显示Tip文字

            System.Windows.Forms.MenuItem open = new System.Windows.Forms.MenuItem("Open");
            open.Click += new EventHandler(Show);
            System.Windows.Forms.MenuItem exit = new System.Windows.Forms.MenuItem("Exit");
            exit.Click += new EventHandler(Close);
            //关联托盘控件
            System.Windows.Forms.MenuItem[] children = new System.Windows.Forms.MenuItem[] { open, exit };
            // Open maps to Show and Exit maps to Close. The double-click handler below also calls
            // Show.
            notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(children);
            notifyIcon.MouseDoubleClick += (object o, System.Windows.Forms.MouseEventArgs e) =>
              {
                  // Only a left-button double-click restores the window.
                  if (e.Button == System.Windows.Forms.MouseButtons.Left) //双击左键
                  {
                      this.Show(o, e);
                  }
              };
        }

        /// <summary>
        /// Undoes the hide done by IndexPage.ExitAPP: the window becomes visible, returns to the
        /// taskbar and takes focus.
        /// </summary>
        private void Show(Object sender, EventArgs e)
        {
            this.Visibility = Visibility.Visible;
            this.ShowInTaskbar = true;
            this.Activate();
        }

        private void Hide(Object sender, EventArgs e)
        {
            this.ShowInTaskbar = false;
            this.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Disconnects first, but only if a connection is up. It then disposes the tray icon and
        /// ends the WPF application.
        /// </summary>
        private void Close(Object sender, EventArgs e)
        {
            if (VPNConnectManager.Instance.status == VPNConnectStatus.Connected)
            {
                VPNConnectManager.Instance.Disconnect();
            }
            notifyIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        public class FileAssociation
        {
            [DllImport("Kernel32.dll", EntryPoint = "GetShortPathName")]
            private static extern uint GetShortPathName(string lpszLongPath, [Out] StringBuilder lpszShortPath, uint cchBuffer);

            /// <summary>
            /// The extension key's default value names progID. The progID key then gets the
            /// description, a DefaultIcon key and a Shell\Open\Command value whose "%1" is replaced
            /// by the opened file's path. When progID is null or empty, only the extension key is
            /// written, and a null description, icon or application skips that part.
            /// </summary>
            public static void Associate(string extension, string progID, string description, string icon, string application)
            {
                using (RegistryKey extensionKey = Registry.ClassesRoot.CreateSubKey(extension))
                {
                    extensionKey.SetValue("", progID);
                }
                if (progID != null && progID.Length > 0)
                {
                    using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progID))
                    {
                        if (description != null)
                        {
                            key.SetValue("", description);
                        }
                        if (icon != null)
                        {
                            using (RegistryKey iconKey = key.CreateSubKey("DefaultIcon"))
                            {
                                iconKey.SetValue("", ToShortPathName(icon));
                            }
                        }
                        if (application != null)
                        {
                            using (RegistryKey commandKey = key.CreateSubKey("Shell\\Open\\Command"))
                            {
                                // The short form of the application path has no spaces, so it
                                // works unquoted in front of the quoted "%1" argument.
                                commandKey.SetValue("", ToShortPathName(application) + " \"%1\"");
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns true when any key for the extension exists, without checking which program
            /// it points to. The key is opened read-only and disposed.
            /// </summary>
            public static bool IsAssociated(string extension)
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(extension, false))
                {
                    return key != null;
                }
            }

            /// <summary>
            /// Converts through the Win32 GetShortPathName call, using a 1000-character buffer.
            /// </summary>
            private static string ToShortPathName(string longName)
            {
                StringBuilder shortName = new StringBuilder(1000);
                uint size = (uint)shortName.Capacity;
                GetShortPathName(longName, shortName, size);
                return shortName.ToString();
            }
        }
    }
}
