/*
 * Shows the caller's countries in a list with one row preselected. Picking a row reports its index
 * through didSelected and then navigates back. The back button only navigates, and the close
 * button raises Tick with type 1 for the host to act on.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using VPNProxy.Model;

namespace VPNProxy
{
    public class CountryNodePageEventArgs : EventArgs
    {
        /// <summary>
        /// 1: the close button was pressed.
        /// </summary>
        public int Type { get; set; }

        public CountryNodePageEventArgs(int type)
        {
            Type = type;
        }
    }

    /// <summary>
    /// The country list. Picking a country raises didSelected with its index and goes back.
    /// </summary>
    public partial class CountryNodePage : Page
    {
        public event EventHandler<int> didSelected;
        public event EventHandler<CountryNodePageEventArgs> Tick;

        public CountryNodePage(ObservableCollection<VPNCountryModel> countries, int selectedIndex)
        {
            InitializeComponent();
            DetailListView.ItemsSource = countries;
            // This runs before anyone can subscribe or the page is navigated to, so a selection
            // change reported here reaches no handler and GoBack does nothing.
            DetailListView.SelectedIndex = selectedIndex;
        }

        private void DetailListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection is not a choice.
            if (DetailListView.SelectedIndex == -1)
            {
                return;
            }
            didSelected?.Invoke(this, DetailListView.SelectedIndex);
            GoBack();
        }

        private void Backbtn_Click(object sender, RoutedEventArgs e)
        {
            GoBack();
        }

        private void Closebtn_Click(object sender, RoutedEventArgs e)
        {
            Tick?.Invoke(this, new CountryNodePageEventArgs(1));
        }

        private void GoBack()
        {
            // Outside a navigation host, or on the first page, going back is skipped.
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
