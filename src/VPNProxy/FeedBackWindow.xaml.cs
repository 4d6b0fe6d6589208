/*
 * Posts the trimmed, non-empty feedback text to the backend's feedback route. A null reply counts
 * as failure and leaves the window open with the text for another try, while success thanks the
 * user and closes the window.
 */
using System.Windows;
using DrariLio;
using VPNProxy.Tool;

namespace VPNProxy
{
    /// <summary>
    /// Sends the user's text to the backend's feedback route.
    /// </summary>
    public partial class FeedBackWindow : Window
    {
        public FeedBackWindow()
        {
            InitializeComponent();
        }

        private async void Sendbtn_Click(object sender, RoutedEventArgs e)
        {
            string text = FeedbackTextBox.Text.Trim();
            if (text.Length == 0)
            {
                MessageBox.Show("Please enter your feedback.");
                return;
            }
            // The button is disabled during the wait so a second click can't post the text twice,
            // and it is enabled again on both outcomes.
            Sendbtn.IsEnabled = false;
            string url = DataAPI.FeedbackApi();
            string result = await new BaseHttpService(url).SendPostRequest(url, text);
            Sendbtn.IsEnabled = true;
            if (result == null)
            {
                MessageBox.Show("Sending failed. Please try again later.");
                return;
            }
            MessageBox.Show("Thank you for your feedback!");
            Close();
        }

        private void Closebtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
