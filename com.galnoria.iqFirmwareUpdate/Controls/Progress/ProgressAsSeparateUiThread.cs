/*
 * Runs the action on the calling thread while a ProgressWindow lives on its own STA thread with
 * its own dispatcher. Execute starts that thread and spins until the window exists. It then runs
 * the action and always closes the window afterwards. Report and Abort marshal their work onto the
 * window's dispatcher, because only that thread may touch the window.
 */
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace com.galnoria.iqFirmwareUpdate.Controls.Progress
{
    public class ProgressAsSeparateUiThread : OperationProgressActionBase
    {
        public override void Execute(Window window, ProgressAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action is empty");
            }

            BeforeExecute();

            // The thread body creates and shows the window, then runs a dispatcher loop so the
            // window stays responsive while the caller's thread is busy with the action.
            Thread t = new Thread((ThreadStart) delegate {
            if (_progressWindow != null)
                {
                    throw new Exception("It is prohibitet to start window, if previous has not finished yet");
                }

            _progressWindow = new ProgressWindow();

            // Show returns at once; the Closed handler below shuts down the dispatcher that
            // Dispatcher.Run keeps going until then.
            _progressWindow.Show();
            // When the window closes, both dispatchers shut down, which ends Dispatcher.Run and
            // the thread, and the field is cleared.
            _progressWindow.Closed += (sender, e) => {
                _progressWindow.Dispatcher.InvokeShutdown();
                Dispatcher.CurrentDispatcher.InvokeShutdown();
                _progressWindow = null;
            };
            Dispatcher.Run();
            });

            // WPF windows require a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            // Wait until _progressWindow will be correctly initialized in different thread.
            while (_progressWindow == null)
            {
                // Sleep(0) only yields the time slice, so this loop spins until the other thread
                // assigns the field.
                Thread.Sleep(0);
            }

            try
            {
                // The action gets the window as its progress sink but runs on the calling thread,
                // not the window thread.
                action(_progressWindow);
            }
            finally
            { 
                // This sits in finally so the window and its thread end even when the action
                // throws; the exception then propagates.
                Close();
                AfterExecute();
            }
        }

        public override void Report(int percentProcessed, string message = "")
        {
            if (percentProcessed > 0)
            {
                // Invoke waits for the window thread, so each report holds up the action until the
                // UI is updated.
                _progressWindow.Dispatcher.Invoke(
                    () =>
                    {
                        UpdateEstimation(percentProcessed);
                    });
            }
        }

        public override void Abort()
        {
            if (_progressWindow != null)
            {
                _progressWindow.Dispatcher.Invoke(
                    () =>
                    {
                        _progressWindow.IsCanceled = true;
                    });
            }
        }

        /// <summary>
        /// BeginInvoke queues the close on the window thread and returns at once; with an empty
        /// message, as Execute passes, no error box appears.
        /// </summary>
        private void Close(String errorMessage = "")
        {
            _progressWindow.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    if (!String.IsNullOrEmpty(errorMessage))
                    {
                        MessageBox.Show(_progressWindow, "Task was finished with error: " + errorMessage + " ",
                                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    // This runs on the window thread's dispatcher, so CurrentDispatcher here is
                    // the window's own dispatcher.
                    Dispatcher.CurrentDispatcher.InvokeShutdown();
                    _progressWindow.Close();

                }));
        }
    }
}
