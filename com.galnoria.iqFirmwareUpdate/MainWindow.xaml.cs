/*
 * Code-behind of the main window: it builds the view model as its data context and hands each
 * button click to it. Settings go through a modal dialog and replace the view model's
 * configuration only on confirmation. The update runs in ProgressWindow inside UIAction, which
 * turns a thrown exception into an error box.
 */
using com.galnoria.iqFirmwareUpdate.Controls;
using com.galnoria.iqFirmwareUpdate.Windows;
using iqFirmwareUpdate.Utils;
using System.Windows;

namespace com.galnoria.iqFirmwareUpdate
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private FirmwareUpdateMainWindowViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new FirmwareUpdateMainWindowViewModel(this);
            DataContext = _viewModel;
        }

        private void settingsButton_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow(_viewModel.GadgetConnectionConfig) { Owner = this };
            // ShowDialog returns a nullable bool; false or null, as on cancel or closing the
            // window, keeps the current configuration.
            if (settingsWindow.ShowDialog() == true)
            {
                _viewModel.GadgetConnectionConfig = settingsWindow.GadgetConnectionConfiguration;
            }
        }

        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ConnectToGadget();
        }

        private void updateButton_Click(object sender, RoutedEventArgs e)
        {
            this.UIAction("Firmware update failed", () =>
            {
                ProgressWindow.DoProgressActionBackgroundWorker(this, progress => _viewModel.ExecuteUpdate(progress));
            });
            // Runs after UIAction returns, including when it caught an exception, so the view is
            // refreshed after a failed update too.
            _viewModel.RaiseUiUpdate();
        }
    }
}
