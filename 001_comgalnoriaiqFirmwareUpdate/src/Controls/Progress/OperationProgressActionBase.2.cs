using System.Windows;
using com.galnoria.iqFirmwareUpdate.Shared.Delegates;
using com.galnoria.iqFirmwareUpdate.Shared.Helpers;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using com.galnoria.iqFirmwareUpdate.Shared.Types;
using System;
using System.Threading;
using System.Windows.Threading;

namespace com.galnoria.iqFirmwareUpdate.Controls.Progress {
    internal partial class OperationProgressActionBase : Window, IOperationProgressAction {
        public delegate void ProgressAction();

        protected ProgressAction _action;
        protected IOperationProgress _progress;

        public OperationProgressActionBase() : base() {
            Title = string.Empty;

            InitializeComponent();
        }

        #region IOperationProgress
        /// <summary>
        /// These setters use Invoke and block the worker until the UI thread applies the value; the
        /// other members post with BeginInvoke and return at once.
        /// </summary>
        public string Caption { set { Dispatcher.Invoke (new ThreadStart (() => Title = value)); } }
        public string ItemName { set { Dispatcher.Invoke (new ThreadStart (() => _itemName.Text = value)); } }
        public uint ItemIndex { set { Dispatcher.Invoke (new ThreadStart (() => _itemIndex.Content = string.Format ("{0}", value))); } }
        public uint ItemsCount { set { Dispatcher.Invoke (new ThreadStart (() => _itemsCount.Content = string.Format ("{0}", value))); } }

        /// <summary>
        /// Each member forwards to _progress first and only then updates the window, so the
        /// controls read Minimum, Maximum and BeginTime from _progress after it has recorded them.
        /// </summary>
        public void Begin (uint minimum, uint maximum) {
            _progress.Begin (minimum, maximum);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _date.Content = DateTime.Now.ToLongDateString();
                _totalProgress.Minimum = _progress.MinimumTotalProgress;
                _totalProgress.Maximum = _progress.MaximumTotalProgress;
                _totalProgress.Value = 0;
            }));
        }

        public void BeginItem (uint minimum, uint maximum) {
            _progress.BeginItem (minimum, maximum);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _minimumTime.Content = Formatter.FormatTimeLong (DateTime.Now - BeginTime);

                _itemProgress.Minimum = _progress.MinimumItemProgress;
                _itemProgress.Maximum = _progress.MaximumItemProgress;
                _itemProgress.Value = 0;
            }));
        }

        public void EndItem (iqFirmwareUpdateResult result) {
            _progress.EndItem (result);
        }

        public void End (iqFirmwareUpdateResult result) {
            _progress.End (result);

            // Setting DialogResult only works on a window opened with ShowDialog; Execute opens it
            // with Show.
            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _minimumTime.Content = Formatter.FormatTimeLong (DateTime.Now - BeginTime);

                if (result == iqFirmwareUpdateResult.OK) {
                    DialogResult = true;
                }
            }));
        }

        public void Status (string status) {
            _progress.Status (status);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _status.Text = status;
            }));
        }

        public void ItemStatus (string status) {
            _progress.ItemStatus (status);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _itemStatus.Text = status;
            }));
        }
        
        /// <summary>
        /// MessageBox.Show runs on the calling thread, usually the worker, so the box is not owned
        /// by this window.
        /// </summary>
        public void ResultMessage (string message) {
            _progress.ResultMessage (message);
            MessageBox.Show (message);
        }

        public void ItemResultMessage (string message) {
            _progress.ItemResultMessage (message);
            MessageBox.Show (message);
        }

        public void SetTotalValue (uint progress) {
            _progress.SetTotalValue (progress);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _totalProgress.Value = progress;
            }));
        }

        public void SetItemValue (uint value) {
            _progress.SetItemValue (value);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _itemProgress.Value = value;
            }));
        }

        public void SetTotalStatus (uint progress, double speed) {
            _progress.SetTotalStatus (progress, speed);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _totalProgress.Value = progress;
                // Percent assumes a zero minimum; with Value 512 of Maximum 2048 it shows "25%". A
                // Maximum of 0 divides by zero.
                _speed.Content = string.Format ("{0:0}% ({1:0.##} bps)", _totalProgress.Value * 100 / _totalProgress.Maximum, speed);
            }));
        }

        public void SetItemStatus (uint progress, double speed) {
            _progress.SetItemStatus (progress, speed);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _itemProgress.Value = progress;
                _itemSpeed.Content = string.Format ("{0:0}% ({1:0.##} bps)", _itemProgress.Value * 100 / _itemProgress.Maximum, speed);
            }));
        }

        public void SetTotalStatus (uint progress, TimeSpan time) {
            _progress.SetTotalStatus (progress, time);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _totalProgress.Value = progress;
                // P0 multiplies by 100 itself, so only the fraction is passed: Minimum 100,
                // Maximum 300 and Value 200 give 0.5, shown as "50 %" or similar by culture.
                _speed.Content = string.Format ("{0:P0} (ETA {1})", (_totalProgress.Value - _totalProgress.Minimum) / (_totalProgress.Maximum - _totalProgress.Minimum), Formatter.FormatTimeShort (time));
            }));
        }

        public void SetItemStatus (uint progress, TimeSpan time) {
            _progress.SetItemStatus (progress, time);

            Dispatcher.BeginInvoke (new ThreadStart (() => {
                _itemProgress.Value = progress;
                _itemSpeed.Content = string.Format ("{0:P0} (ETA {1})", (_itemProgress.Value - _itemProgress.Minimum) / (_itemProgress.Maximum - _itemProgress.Minimum), Formatter.FormatTimeShort (time));
            }));
        }
        #endregion IOperationProgress

        #region IOperationProgressAction
        public void Execute (Window window, ProgressAction action) {
            Owner = window;
            Execute (action);
        }

        /// <summary>
        /// Without a separate sink the window forwards to itself, and every forwarding call would
        /// then recurse into the same member.
        /// </summary>
        public void Execute (ProgressAction action, IOperationProgress progress = null) {
            _progress = progress != null ? progress : this;

            _action = action;

            // Show is not modal, so Execute returns while the action is still running on the new
            // thread.
            Show();

            // The thread is a foreground thread and nothing keeps a reference to it, so it cannot
            // be joined and it keeps the process alive until the action returns.
            new Thread (new ThreadStart (executeThread)).Start();
        }

        public void Abort() {
        }
        #endregion IOperationProgressAction

        private void executeThread() {
            _action.Invoke();
        }

        private void OnAbort(object sender, RoutedEventArgs e) {
            Abort();
        }
    }
}
