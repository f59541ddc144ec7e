/*
 * Code-behind for an about dialog. It mirrors the layout for right-to-left UI languages, binds to
 * an AboutViewModel, and opens that view model's links with the system's default handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using ZenriTra.Shell.ViewModels;

namespace ZenriTra.Shell
{
    public partial class AboutWindow : Window
    {
        public AboutWindow(AboutViewModel vm)
        {
            InitializeComponent();
            // Mirrors the whole window when the current UI language reads right to left.
            FlowDirection = UiLanguage.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            DataContext = vm;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        internal static string LatestLink => "https://downloads.example/download/";
        internal static string? StoreName => null;
        internal static string? RateLink => null;

        private void OnGetLatest(object sender, RoutedEventArgs e)
        {
            // Returns early when DataContext is not an AboutViewModel or its LatestLink is null.
            if (DataContext is not AboutViewModel { LatestLink: { } uri })
                return;
            try
            {
                // UseShellExecute lets the shell choose the handler for the link. Any failure is
                // silently ignored here.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void OnRate(object sender, RoutedEventArgs e)
        {
            if (DataContext is not AboutViewModel { RateLink: { } uri })
                return;
            try
            {
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Unlike OnGetLatest, a failure is shown to the user, with the exception message
                // inserted into the localized template.
                MessageBox.Show(this, string.Format(Strings.About_StoreOpenFailed, ex.Message),
                                "ZenriTra");
            }
        }

    }
}
