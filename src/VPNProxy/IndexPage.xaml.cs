/*
 * Drives the main VPN screen: it shows the chosen country, starts connects and disconnects, and
 * mirrors the connection status in labels, images and button states. The constructor subscribes to
 * the VPNConnectManager and VPNDataManager ticks and to the country list page's events. Loaded
 * starts data loading, and each data tick redraws the country. selectedCountryIndex is an index
 * into VPNDataManager.Instance.dataList and is the state shared by these paths, with -1 treated as
 * no country. Connection events are moved to the UI thread before any control is touched, and
 * VPNProxyHelp also calls the Ui* methods directly.
 */
using System;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using VPNProxy.Model;
using VPNProxy.VpnHttp;

using Newtonsoft.Json;
using DrariLio.Managers;
using Windows.System;

namespace VPNProxy
{
    public partial class IndexPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Created once in the constructor with the same data list and starting index.
        /// CountryNodebtn_Click shows this same instance each time by placing it in App.RootFrame.
        /// </summary>
        public CountryNodePage g_CountryNodePage;
        /// <summary>
        /// Taken from the page resources under LoginBeginStoryboardKey. UIConnecting starts its
        /// storyboard, and UIConnectSuccess and UIConnectFailed stop it.
        /// </summary>
        public BeginStoryboard beginStoryboard;

        /// <summary>
        /// Matches the signature of _VPNConnectManagerHandler so that handler can be passed to
        /// Dispatcher.Invoke.
        /// </summary>
        private delegate void UpdateConnectStatusDelegate(object sender, VPNConnectManagerEventArgs e);
        /// <summary>
        /// A single dialog instance, created here and shown modally by Subscriptbtn_Click.
        /// </summary>
        private SubscribeWindow g_subwindow;
        /// <summary>
        /// The load and data-tick paths treat -1 as no selected country.
        /// </summary>
        private int selectedCountryIndex = 0;
        /// <summary>
        /// The node of the last connect attempt, null until the first one. It is handed to
        /// VIPNodeToConnect or FreeNodeToConnect as the previous choice.
        /// </summary>
        private VPNNodeModel currentNode=null;
        public IndexPage()
        {
            InitializeComponent();
            g_subwindow = new SubscribeWindow();
            // Both managers report through Tick. The connect handler marshals to the UI thread,
            // and the data handler refreshes the country display.
            VPNConnectManager.Instance.Tick += VPNConnectManagerHandler;
            VPNDataManager.Instance.Tick += VPNDataManagerHandler;
            // Starts on the index that IndexOfUS returns, before any data tick arrives.
            selectedCountryIndex=VPNDataManager.Instance.IndexOfUS();
            g_CountryNodePage = new CountryNodePage(VPNDataManager.Instance.dataList, selectedCountryIndex);
            g_CountryNodePage.Tick += CountryNodePageHandler;

            // didSelected passes the index of the country picked on the list page.
            g_CountryNodePage.didSelected += CountryNodePageDidSelected;

            Loaded += IndexPage_Loaded;
            beginStoryboard = Resources["LoginBeginStoryboardKey"] as BeginStoryboard;
        }

        private void CountryNodePageHandler(object sender, CountryNodePageEventArgs args)
        {
            if(args.Type==1)
            {
                ExitAPP();
            }
        }
        /// <summary>
        /// Picking the current country, or any country while a connect is in progress, does
        /// nothing. For a user without a subscription, a country with no free node clears the list
        /// selection and opens the subscribe dialog, keeping the old index. Otherwise the new index
        /// is shown, and an existing connection is dropped and dialled again to the new country.
        /// </summary>
        private void CountryNodePageDidSelected(object sender, int index)
        {
            if (index == selectedCountryIndex)
            {
                return;
            }
            if (VPNConnectManager.Instance.status == VPNConnectStatus.Connecting)
            {
                return;
            }
            bool hasFree= VPNDataManager.Instance.dataList[index].HasFreeNode();
            if (!App.IsSubscribe)
            {
                if (!hasFree)
                {
                    g_CountryNodePage.DetailListView.UnselectAll();
                    Subscriptbtn_Click(null, null);
                    return;
                }
            }
            selectedCountryIndex = index;
            CountryChange();

            if (VPNConnectManager.Instance.status ==VPNConnectStatus.Connected)
            {
                // Any exception from disconnecting or reconnecting is swallowed, and the new index
                // stays in place.
                try
                {
                    if (VPNConnectManager.Instance.status == VPNConnectStatus.Connected)
                    {
                        VPNConnectManager.Instance.Disconnect();
                    }
                    // Connectbtn_Click then branches on the status that Disconnect left. Any
                    // status other than Connected or Connecting starts a connection to the newly
                    // chosen country.
                    Connectbtn_Click(null, null);
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through VPNConnectManagerHandler and reacts only to Type 1 events.
        /// Each status sets the label and button text, and every status except Disconnecting also
        /// switches the animation and button states through a Ui* method.
        /// </summary>
        private void _VPNConnectManagerHandler(object sender, VPNConnectManagerEventArgs e)
        {
            if (e.Type != 1)
            {
                return;
            }
            switch (e.Status)
            {
                case VPNConnectStatus.Connected:
                    ConnectStateLabel.Text = "CONNECTED";
                    Connectbtn.Content = "DISCONNECT";
                    UIConnectSuccess();
                    break;
                case VPNConnectStatus.Disconnected:
                    ConnectStateLabel.Text = "DISCONNECTED";
                    Connectbtn.Content = "CONNECT";
                    UIConnectFailed();
                    break;
                case VPNConnectStatus.Connecting:
                    ConnectStateLabel.Text = "CONNECTING";
                    Connectbtn.Content = "CONNECTING";
                    UIConnecting();
                    break;
                case VPNConnectStatus.Disconnecting:
                    ConnectStateLabel.Text = "DISCONNECTING";
                    Connectbtn.Content = "DISCONNECTING";
                    break;
            }
        }
        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the thread that raised the event waits until the
        /// controls have been updated.
        /// </summary>
        private void VPNConnectManagerHandler(object sender, VPNConnectManagerEventArgs e)
        {
            UpdateConnectStatusDelegate update = new UpdateConnectStatusDelegate(_VPNConnectManagerHandler);
            Dispatcher.Invoke(update, new object[] { sender, e });
        }
        /// <summary>
        /// A reload can change the list length, so an index of -1 or one past the end falls back to
        /// IndexOfUS. For example, index 8 after a reload to 5 countries is reset.
        /// </summary>
        private void VPNDataManagerHandler(object sender, VPNDataManagerEventArgs e)
        {
            if(selectedCountryIndex==-1|| selectedCountryIndex>= VPNDataManager.Instance.dataList.Count)
            {
                selectedCountryIndex = VPNDataManager.Instance.IndexOfUS();
            }
            CountryChange();
        }
        /// <summary>
        /// Data loading starts first. The country is drawn here only if a starting index was found,
        /// and later data ticks draw it again.
        /// </summary>
        private void IndexPage_Loaded(object sender, RoutedEventArgs e)
        {
            
            VPNDataManager.Instance.startLoadData();
            if (selectedCountryIndex == -1)
            {
                return;
            }
            CountryChange();
        }
        /// <summary>
        /// Shows the selected country's flag and name. Needs selectedCountryIndex within dataList
        /// whenever the list is not empty.
        /// </summary>
        private void CountryChange()
        {
            // An empty list leaves the display unchanged, so no index is read.
            if (VPNDataManager.Instance.dataList.Count==0)
            {
                return;
            }
            VPNCountryModel selectModel = VPNDataManager.Instance.dataList[selectedCountryIndex];
            //当前连接国家的 图片
            BitmapImage bi0 = new BitmapImage(new Uri(selectModel.FlagInCode, UriKind.RelativeOrAbsolute));
            // The same flag image is used for the large status flag and for the country button.
            ConnectCountryFlagImage.Source = bi0;
            //连接选择按钮左侧图片
            Image btnImg = CountryNodebtn.Template.FindName("Nationalflagimg", CountryNodebtn) as Image;
            // FindName returns null when the template lacks the named part or has not been applied
            // yet, so each lookup is checked.
            if(btnImg!=null)
            {
                btnImg.Source = bi0;
            }
            //连接选择按钮text文本
            TextBlock CountryNodebtntext = CountryNodebtn.Template.FindName("CountryNametext", CountryNodebtn) as TextBlock;
            if(CountryNodebtntext!=null)
            {
                CountryNodebtntext.Text = selectModel.CountryName;
            }
            
        }
        private void Accountbtn_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// ShowDialog blocks this handler until the subscribe window closes.
        /// CountryNodePageDidSelected calls this handler with null arguments.
        /// </summary>
        private void Subscriptbtn_Click(object sender, RoutedEventArgs e)
        {
            g_subwindow.ShowDialog();
        }
        private void Feedbackbtn_Click(object sender, RoutedEventArgs e)
        {
            FeedBackWindow frmsub = new FeedBackWindow();
            frmsub.ShowDialog();
        }
        private void minimizebtn_Click(object sender, RoutedEventArgs e)
        {
            App.RootWindow.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Closing only hides the root window through ExitAPP. The process keeps running, and the
        /// Exit item of the tray icon in MainWindow shuts it down.
        /// </summary>
        private void Closebtn_Click(object sender, RoutedEventArgs e)
        {
            ExitAPP();
        }
        public void ExitAPP()
        {

            App.RootWindow.Hide();

        }
        /// <summary>
        /// Navigates by replacing the root frame's content with the shared country list page.
        /// </summary>
        private void CountryNodebtn_Click(object sender, RoutedEventArgs e)
        {
            App.RootFrame.Content = g_CountryNodePage;

        }
        /// <summary>
        /// Waits without freezing the UI, because each pass runs AppReviewHelper.DoEvents.
        /// Delay(1000) keeps handling dispatcher work until Environment.TickCount, which counts
        /// milliseconds, has moved 1000 past start.
        /// </summary>
        public static void Delay(int milliSecond)
        {
            int start = Environment.TickCount;
            while (Math.Abs(Environment.TickCount - start) < milliSecond)
            {
                AppReviewHelper.DoEvents();
            }

        }
        /// <summary>
        /// Acts on the current status. Connected disconnects and may ask for a store review,
        /// Connecting does nothing, and any other status connects to the selected country.
        /// </summary>
        private async void Connectbtn_Click(object sender, RoutedEventArgs e)
        {

            if (VPNConnectManager.Instance.status == VPNConnectStatus.Connected)
            {
                VPNConnectManager.Instance.Disconnect();
                // disconnecting
                Delay(1000);
                if (VPNDataManager.Instance.appNeedShowReview()){
                    if(MessageBox.Show("5-star praise is our greatest support, thank you!", "Rate Free Unlimited VPN", MessageBoxButton.YesNo)== MessageBoxResult.Yes)
                    {
                        // setUserReviewed runs only when LaunchUriAsync returns true, meaning the
                        // store page was launched. Declining the prompt calls setReviewLastShow
                        // instead.
                        if(await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-windows-store://review/?ProductId=YOUR_PRODUCT_ID")))
                        {
                            VPNDataManager.Instance.setUserReviewed();
                        }
                    }
                    else
                    {
                        VPNDataManager.Instance.setReviewLastShow();
                    }
                }
            }
            else if (VPNConnectManager.Instance.status == VPNConnectStatus.Connecting)
            {
            }
            else
            {
                // Without country data there is nothing to dial, so the click is ignored.
                if(VPNDataManager.Instance.dataList.Count==0)
                {
                    //没有数据
                    return;
                }
                if (selectedCountryIndex == -1)
                {
                    // Falls back to the first country when none was selected.
                    selectedCountryIndex = 0;
                }
                VPNCountryModel selectModel = VPNDataManager.Instance.dataList[selectedCountryIndex];
                //取出已选中的代理
                if(App.IsSubscribe)
                {
                    // Subscribers get a node from VIPNodeToConnect and other users from
                    // FreeNodeToConnect, and both are given the previous node.
                    currentNode = selectModel.VIPNodeToConnect(currentNode);
                }
                else
                {
                    currentNode = selectModel.FreeNodeToConnect(currentNode);
                }
                // With no node, nothing is dialled and the UI stays as it was.
                if(currentNode == null)
                {
                    return;
                }
                try
                {
                    VPNConnectManager.Instance.ConnectToNode(currentNode);
                }
                catch(Exception ee)
                {
                    // A failed start is shown to the user, and the image and buttons are reset.
                    MessageBox.Show(ee.Message);
                    UIConnectFailed();
                }

            }
        }

        /// <summary>
        /// Disables both buttons while dialling, so neither a second connect nor a country change
        /// can start. UIConnectSuccess or UIConnectFailed enables them again.
        /// </summary>
        public void UIConnecting()
        {
            beginStoryboard.Storyboard.Begin();
            Connectbtn.IsEnabled = false;
            CountryNodebtn.IsEnabled = false;
        }

        public void UIConnectSuccess()
        {
            LoginImage.Source = new BitmapImage(new Uri("/image/ljzt_3.png", UriKind.RelativeOrAbsolute));
            Connectbtn.IsEnabled = true;
            // The country button stays enabled while connected: the country list page reconnects
            // to the country chosen there.
            CountryNodebtn.IsEnabled = true;
            beginStoryboard.Storyboard.Stop();
        }
        public void UIConnectFailed()
        {
            LoginImage.Source = new BitmapImage(new Uri("/image/ljzt_0.png", UriKind.RelativeOrAbsolute));
            Connectbtn.IsEnabled = true;
            CountryNodebtn.IsEnabled = true;
            beginStoryboard.Storyboard.Stop();
        }
        /// <summary>
        /// Restores the idle image and buttons like UIConnectFailed but leaves the storyboard
        /// alone. VPNProxyHelp.DisConnect calls it after each hang-up.
        /// </summary>
        public void UIReturnConnect()
        {
            LoginImage.Source = new BitmapImage(new Uri("/image/ljzt_0.png", UriKind.RelativeOrAbsolute));
            Connectbtn.IsEnabled = true;
            CountryNodebtn.IsEnabled = true;
        }
        private void Homebtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the site with the system's default handler for the address.
            System.Diagnostics.Process.Start("https://www.lanrevik.example/");
        }
    }
}
