/*
 * Pricing window that lists the subscription offers and starts a store purchase when one is
 * clicked. On load it shows a spinning icon, fetches the store products, keeps each in a field
 * chosen by its offer token code and writes a price into the matching text blocks, then stops the
 * spinner even if loading fails. The purchase handlers read those fields and show a wait message
 * while they are still null; the purchase results are not used here. Closing only hides the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Windows.Services.Store;

namespace VPNProxy
{
    /// <summary>
    /// SubscribeWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SubscribeWindow : Window
    {
        /// <summary>
        /// Set in Window_Loaded; null until the store products arrive, which the click handlers
        /// check before buying.
        /// </summary>
        private Windows.Services.Store.StoreProduct productOneMon;
        private Windows.Services.Store.StoreProduct productOneYear;
        private Windows.Services.Store.StoreProduct productThreeMon;
        private Windows.Services.Store.StoreProduct productOneMonDurable;
        /// <summary>
        /// Drives the loading icon one 7-degree step every 30 ms, about 1.5 seconds per full turn.
        /// </summary>
        System.Windows.Threading.DispatcherTimer DataTiming;
        public SubscribeWindow()
        {
            InitializeComponent();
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
            // Copies the transform group so it can be changed, turns its third child, expected to
            // be a RotateTransform, and sets the copy back on the image.
            var tg = (img.RenderTransform as TransformGroup).CloneCurrentValue();
            if (tg != null)
            {
                RotateTransform rotate = tg.Children[2] as RotateTransform;
                img.RenderTransformOrigin = new Point(.5d, .5d);
                rotate.Angle += 7d;
            }
            img.RenderTransform = tg;
        }

        /// <summary>
        /// Icon rotates open method
        /// </summary>
        public void Turnon()
        {
            loadimg.Visibility = Visibility.Visible;
            DataTiming.Start();
        }

        /// <summary>
        /// Icon rotates closed method
        /// </summary>
        public void Turnoff()
        {
            loadimg.Visibility = Visibility.Collapsed;
            DataTiming.Stop();
        }

        /// <summary>
        /// Form moving method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, since WPF raises an error
            // when it is called otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Subscription form close button click event method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Closebtn_Click(object sender, RoutedEventArgs e)
        {
            // Hides instead of closing, so the same window object and its loaded products can be
            // shown again; a closed WPF window cannot be reopened.
            this.Hide();
        }

        #region InAppReview
        /// <summary>
        /// Form Loaded Event Method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Turnon();
                // A failure while fetching or walking the products is caught below, which still
                // stops the spinner.
                IReadOnlyList<StoreProduct> products = await SubScribe.PurFlyManage.Instance.GetProductsAsync();
                foreach (var item in products)
                {
                    switch (CheckProducts(item.InAppOfferToken))
                    {
                        case 1:
                            productOneMon = item;
                            try
                            {
                                // Splits the formatted price at the dot: "$4.99" gives "$4" for
                                // the main text and ".99" for the smaller text. A price with no
                                // dot makes split[1] throw, and the catch shows "N" and "aN".
                                string[] split = item.Price.FormattedRecurrencePrice.Split(new char[] { '.' });
                                pricetext1.Text = split[0];
                                pointtext1.Text = "." + split[1];
                            }
                            catch (Exception)
                            {
                                pricetext1.Text = "N";
                                pointtext1.Text = "aN";
                            }
                            break;
                        case 2:
                            productThreeMon = item;
                            try
                            {
                                string s = item.Price.FormattedRecurrencePrice;
                                // Removes every character outside the bracket class, so digits and
                                // dots remain and "$14.99" becomes "14.99".
                                string s1 = Regex.Replace(s, @"[^((0-9)|\.)]", "");
                                // Divides by three and truncates to a whole monthly part: 14.99 /
                                // 3 = 4.99…, giving "4".
                                string s2 = ((int)(Convert.ToDouble(s1) / 3)).ToString();
                                // Puts the whole part back in place of the number, so "$14.99"
                                // shows as "$4", with the fixed ".99" beside it.
                                pricetext2.Text = Regex.Replace(s, s1, s2);
                                pointtext2.Text = ".99";
                            }
                            catch (Exception)
                            {
                                pricetext2.Text = "N";
                                pointtext2.Text = "aN";
                            }

                            break;
                        case 3:
                            productOneYear = item;
                            try
                            {
                                string s = item.Price.FormattedRecurrencePrice;
                                string s1 = Regex.Replace(s, @"[^((0-9)|\.)]", "");
                                // Spreads the yearly price over twelve months: "$29.99" gives
                                // 29.99 / 12 = 2.49…, truncated to "2" and shown as "$2" next to
                                // ".99".
                                string s2 = ((int)(Convert.ToDouble(s1) / 12)).ToString();
                                pricetext3.Text = Regex.Replace(s, s1, s2);
                                pointtext3.Text = ".99";
                            }
                            catch (Exception)
                            {
                                pricetext3.Text = "N";
                                pointtext3.Text = "aN";
                            }

                            break;

                        case 4:
                            productOneMonDurable = item;
                            break;
                    }
                }

                // Reached only after every product has been handled; the catch below repeats it so
                // a failure does not leave the icon spinning.
                Turnoff();
            }
            catch (Exception ex)
            {
                ex.ToString();
                Turnoff();
            }
        }

        /// <summary>
        /// Check Purchase Product method
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public int CheckProducts(string s)
        {
            // Maps the three known subscription offer tokens to 1, 2 and 3 by exact,
            // case-sensitive comparison; any other token gives -1 and is skipped by the switch in
            // Window_Loaded.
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
        #endregion

        #region BuyNow 内购
        /// <summary>
        /// Subscribe One MonthGrid click event method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OneMonthGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (productOneMon == null)
            {
                MessageBox.Show("Purchase Data Loading.Please wait a moment!");
            }
            else
            {
                // The purchase result is awaited but not used; the window stays open whatever the
                // outcome.
                await SubScribe.PurFlyManage.Instance.PurchaseProduct(productOneMon);
            }
        }

        /// <summary>
        /// Subscribe  ThreeMonthGrid click event method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ThreeMonthGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (productThreeMon == null)
            {
                MessageBox.Show("Purchase Data Loading.Please wait a moment!");
            }
            else
            {
                await SubScribe.PurFlyManage.Instance.PurchaseProduct(productThreeMon);
            }
        }

        /// <summary>
        /// Subscribe OneYearGrid click event method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OneYearGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (productOneYear == null)
            {
                MessageBox.Show("Purchase Data Loading.Please wait a moment!");
            }
            else
            {
                await SubScribe.PurFlyManage.Instance.PurchaseProduct(productOneYear);
            }
        }

        /// <summary>
        /// Subscribe Button click event method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Subscribebtn_Click(object sender, RoutedEventArgs e)
        {
            // Buys the same one-year product as the one-year grid, with the same wait message
            // while it is still loading.
            if (productOneYear == null)
            {
                MessageBox.Show("Purchase Data Loading.Please wait a moment!");
            }
            else
            {
                await SubScribe.PurFlyManage.Instance.PurchaseProduct(productOneYear);
            }
        }
        #endregion
    }
}
