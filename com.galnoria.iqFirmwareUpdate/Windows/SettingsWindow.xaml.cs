/*
 * A dialog for editing a gadget connection configuration. Its view model edits the object returned
 * by Clone() and makes itself the DataContext. The caller reads the result through
 * GadgetConnectionConfiguration after the dialog closes. OK always closes with DialogResult true.
 * Connect does so only when the connection attempt succeeds.
 */
using com.galnoria.iqFirmwareUpdate.Shared.Configuration;
using System.Windows;

namespace com.galnoria.iqFirmwareUpdate.Windows
{
    /// <summary>
    /// Interaktionslogik für SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private SettingsWindowViewModel _settingsWindowViewModel;
        public SettingsWindow(GadgetConnectionConfiguration gadgetConnectionConfiguration)
        {
            InitializeComponent();
            _settingsWindowViewModel = new SettingsWindowViewModel(this, gadgetConnectionConfiguration);

        }

        /// <summary>
        /// Returns the view model's working object, not the configuration passed to the
        /// constructor.
        /// </summary>
        public GadgetConnectionConfiguration GadgetConnectionConfiguration { get => _settingsWindowViewModel.GetConfiguration(); }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            // On failure the method returns false, and the dialog stays open for another attempt.
            if (_settingsWindowViewModel.Try2ConnectToGadget(Shared.DataTypes.IQGadgetOperatingMode.IOLMonitor))
            {
                DialogResult = true;
                Close();
            }
        }
    }
}
