/*
 * Acts as the launch gate of the app. On load it starts a spinning icon and fetches store products
 * in the background, then decides whether to open IndexPage through App.RootFrame. A passed in-app
 * review or an active add-on license sets App.IsSubscribe and navigates at once. An IP check
 * result of 1 or -2 disables the buttons and shows a not-supported message; otherwise the user can
 * buy the one-year product or continue free with the later button. The spinner timer, the product
 * fields and the button state are shared between the load handler and the click handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Windows.Services.Store;
using WinCoreLib.Core.Store;
using System.Diagnostics;
using WinCoreLib.Core.Tool;

namespace VPNProxy
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary> 
    public partial class StartPage : Page
    {
        /// <summary>
        /// Filled by GetProduct according to each store product's offer token code; they stay null
        /// until the store answers, which the subscribe handler checks for.
        /// </summary>
        private StoreProduct productOneMon;
        private StoreProduct productOneYear;
        private StoreProduct productThreeMon;
        private StoreProduct productOneMonDurable;
        /// <summary>
        /// Ticks every 30 ms while the loading icon is shown; each tick turns the icon 7 degrees,
        /// so a full turn takes about 52 ticks, roughly 1.5 seconds.
        /// </summary>
        System.Windows.Threading.DispatcherTimer DataTiming;
        // IP检查助手实例，用于检查用户IP是否在中国大陆
        public VPNProxy.CheckIp.ChinaIpCheck ipcheckhelper = new VPNProxy.CheckIp.ChinaIpCheck();
        /// <summary>
        /// Constructor method
        /// </summary>
        public StartPage()
        {
            // 初始化本地商店
            _ = LocalStore.Instance;
            InitializeComponent();
            // Both buttons start disabled and are enabled only once Page_Loaded has passed the IP
            // check.
            SetBtnEnable(false);

            DataTiming = new System.Windows.Threading.DispatcherTimer();
            DataTiming.Interval = TimeSpan.FromMilliseconds(30);
            DataTiming.Tick += DataTiming_Tick;
        }

        private void DataTiming_Tick(object sender, EventArgs e)
        {
            RotateRight(loadimg);
        }

        /// <summary>
        /// 图片旋转执行方法
        /// </summary>
        /// <param name="img"></param>
        public void RotateRight(Image img)
        {
            // Works on a modifiable copy of the image's transform group and sets it back
            // afterwards; the rotation is expected to be the group's third child.
            var tg = (img.RenderTransform as TransformGroup).CloneCurrentValue();
            if (tg != null)
            {
                RotateTransform rotate = tg.Children[2] as RotateTransform;
                // A centred origin makes the icon spin in place instead of swinging around its
                // corner.
                img.RenderTransformOrigin = new Point(.5d, .5d);
                rotate.Angle += 7d;
            }
            img.RenderTransform = tg;
        }

        /// <summary>
        ///  Icon rotating open method
        /// </summary>
        public void Turnon()
        {
            loadimg.Visibility = Visibility.Visible;
            // Shows the status text together with the spinner; ExceptionTurnoff differs from
            // Turnoff by leaving this text visible.
            ConfigTextblock.Visibility = Visibility.Visible;
            DataTiming.Start();
        }

        /// <summary>
        /// Icon rotating closed method
        /// </summary>
        public void Turnoff()
        {
            loadimg.Visibility = Visibility.Collapsed;
            ConfigTextblock.Visibility = Visibility.Collapsed;
            DataTiming.Stop();
        }

        /// <summary>
        /// Icon rotating exception closed method
        /// </summary>
        public void ExceptionTurnoff()
        {
            // ConfigTextblock is left visible so a message written to it, such as the
            // not-supported text, stays on screen after the spinner stops.
            loadimg.Visibility = Visibility.Collapsed;
            DataTiming.Stop();
        }

        /// <summary>
        ///  Minimize form button click event method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void minimizebtn_Click(object sender, RoutedEventArgs e)
        {
            App.RootWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Setting Subscribebtn and Keep Free Versionbtn button enable method
        /// </summary>
        /// <param name="openstate"></param>
        public void SetBtnEnable(bool openstate)
        {
            if (openstate)
            {
                Subscribebtn.IsEnabled = true;
                Maybebtn.IsEnabled = true;
            }
            else
            {
                Subscribebtn.IsEnabled = false;
                Maybebtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// Close form button click event method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Closebtn_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process at once rather than closing only the page's window.
            Environment.Exit(0);
        }

        private async void Subscribebtn_Click(object sender, RoutedEventArgs e)
        {
            // Page_Loaded does not await GetProduct, so the product may not be loaded yet when the
            // button is clicked.
            if (productOneYear == null)
            {
                MessageBox.Show("Purchase Data Loading.Please wait a moment!");
            }
            else
            {
                // Only a purchase reported as successful marks the user subscribed and replaces
                // the frame content with IndexPage; otherwise the page stays as it is.
                var ret = await SubScribe.PurFlyManage.Instance.PurchaseProduct(productOneYear);
                if (ret)
                {
                    App.IsSubscribe = true;

                    App.RootFrame.Content = new IndexPage();
                }
            }
        }

        #region InAppReview 打开应用后检查评论产品状态并跳转页面
        /// <summary>
        /// Page Loaded Event Method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Turnon();
            // Started without awaiting, so product loading runs alongside the review, IP and
            // license checks below.
            GetProduct();

            // 启动评论检查后，进入主页面
            if (await AppVersion.InAppReview())
            {
                // A true review result counts as subscribed and skips the IP and license checks
                // and the start counters below.
                App.IsSubscribe = true;
                Turnoff();
                App.RootFrame.Content = new IndexPage();
                return;
            }

            // 检查IP是否在中国大陆
            int intcheck = await ipcheckhelper.Checkip();
            // A result of 1 or -2 blocks the app: both buttons stay disabled and the message stays
            // visible; any other value goes on to the license check.
            if (intcheck == 1 || intcheck == -2)
            {
                SetBtnEnable(false);
                ConfigTextblock.Text = "Sorry! Not Support.";
                ExceptionTurnoff();
            }
            else
            {
                SetBtnEnable(true);
                // 检查是否订阅
                bool isSubscription = await CheckIfUserHasSubscriptionAsync();

                // VPN数据管理器
                var dataManager = DrariLio.Managers.VPNDataManager.Instance;

                // 有订阅直接跳转主页面
                if (isSubscription)
                {
                    App.IsSubscribe = true;
                    App.RootFrame.Content = new IndexPage();
                }
                else
                {
                    // Without a subscription the later button can be hidden, leaving subscribing
                    // as the only way forward from this page.
                    if (dataManager.appNeedHideLaterButton())
                    {
                        Maybebtn.IsEnabled = false;
                        Maybebtn.Visibility = Visibility.Hidden;
                    }
                }

                // These run after the subscription branch, so launches that pass the IP check are
                // counted even when an active license has already opened IndexPage.
                dataManager.appStartTimesAdd();
                dataManager.appFirstStart();

                // 关闭WaitLoading
                Turnoff();
            }
        }

        /// <summary>
        /// Get Products By Store Method
        /// </summary>
        public async void GetProduct()
        {
            // Each product is sorted by its offer token code; tokens CheckProducts does not
            // recognise give -1, match no case and are ignored.
            IReadOnlyList<StoreProduct> products = await SubScribe.PurFlyManage.Instance.GetProductsAsync();
            foreach (var item in products)
            {
                switch (CheckProducts(item.InAppOfferToken))
                {
                    case 1:
                        productThreeMon = item;
                        break;

                    case 2:
                        productOneMon = item;
                        break;

                    case 3:
                        productOneYear = item;
                        break;

                    case 4:
                        productOneMonDurable = item;
                        break;
                }
            }
        }

        /// <summary>
        /// Check Purchase Product method
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public int CheckProducts(string s)
        {
            // Returns 1, 2 or 3 for the three known subscription tokens by exact, case-sensitive
            // comparison, and -1 for anything else.
            int iProducts = -1;
            if (s.Equals("com.mellano.OneMonthSubscription"))
            {
                iProducts = 1;
                return iProducts;
            }

            if (s.Equals("com.mellano.ThreeMonthSubscription"))
            {
                iProducts = 2;
                return iProducts;
            }

            if (s.Equals("com.mellano.OneYearSubscription"))
            {
                iProducts = 3;
                return iProducts;
            }
            return iProducts;
        }

        // 用于将 StoreContext 与窗口句柄关联的 COM 接口
        [ComImport]
        [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IInitializeWithWindow
        {
            /// <summary>
            /// StoreContext is cast to this COM interface so it can be given a window handle,
            /// because a desktop process has no app window of its own for store dialogs.
            /// </summary>
            void Initialize(IntPtr hwnd);
        }

        /// <summary>
        /// Checks if the current user has a subscription.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckIfUserHasSubscriptionAsync()
        {
            // 已安装应用程序的许可证
            var context = StoreContext.GetDefault();

            // 对于通用 Win32 应用平台
            var hwnd = Process.GetCurrentProcess().MainWindowHandle;

            // Win32 Interop
            var initializeWithWindow = (IInitializeWithWindow)(object)context;
            // Binds the store context to the process main window so store UI opened through this
            // context has an owner.
            initializeWithWindow.Initialize(hwnd);

            var license = await context.GetAppLicenseAsync();

            // 检查加载项许可证
            // StoreAppLicense.AddOnLicenses
            // IReadOnlyDictionary<string, Windows.Services.Store.StoreLicense>
            foreach (var item in license.AddOnLicenses)
            {
                // One active add-on license is enough to return true; with no add-on licenses, or
                // none active, the result is false.
                var addonLicense = item.Value;
                // StoreLicense
                if (addonLicense.IsActive)
                {
                    // 加载项有激活的许可证，启用加载项对应的功能服务。
                    return true;
                }
            }

            return false;
        }

        #endregion

        private void Maybebtn_Click(object sender, RoutedEventArgs e)
        {
            // Continues with the free version by clearing the subscription flag before showing
            // IndexPage.
            App.IsSubscribe = false;
            App.RootFrame.Content = new IndexPage();
        }
    }
}
