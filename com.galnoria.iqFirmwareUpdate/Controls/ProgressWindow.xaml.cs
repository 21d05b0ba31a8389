/*
 * A window that implements IOperationProgress by passing each progress call (Init, Report, Next,
 * Abort on cancel) on to one static IOperationProgressAction. The static DoProgressAction methods
 * create that action, either a separate UI thread or a background worker, store it, and run the
 * given ProgressAction through it. One of them must run before any instance method, because until
 * then the field is null and every forwarded call throws. The field is static, so the most recent
 * DoProgressAction call replaces the action for every ProgressWindow instance.
 */
using com.galnoria.iqFirmwareUpdate.Controls.Progress;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using System;
using System.Windows;
using static com.galnoria.iqFirmwareUpdate.Controls.Progress.OperationProgressActionBase;

namespace com.galnoria.iqFirmwareUpdate.Controls
{
    /// <summary>
    /// Interaktionslogik für ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window, IOperationProgress
    {

        /// <summary>
        /// Shared by all instances. It is assigned only by the static DoProgressAction methods,
        /// each call replacing the previous action.
        /// </summary>
        private static IOperationProgressAction _operationProgressAction;

        public ProgressWindow()
        {
            InitializeComponent();
        }

        private void onCancelClick(object sender, RoutedEventArgs e)
        {
            // Aborts the running action before setting the flag, so the action stops even when
            // nothing polls IsCanceled.
            _operationProgressAction.Abort();
            IsCanceled = true;
        }

        public int PercentProcessed { get; protected set; }

        public void Init(string taskName)
        {
            _operationProgressAction.Init(taskName);
        }

        public void Init(string taskName, UInt64 actionsQuantity)
        {
            _operationProgressAction.Init(taskName, actionsQuantity);
        }


        public static void DoProgressActionUiThread(Window window, ProgressAction action)
        {
            _operationProgressAction = new ProgressAsSeparateUiThread();
            _operationProgressAction.Execute(window, action);
        }


        public static void DoProgressActionBackgroundWorker(Window window, ProgressAction action)
        {
            _operationProgressAction = new ProgressAsBackgroundWorker();
            _operationProgressAction.Execute(window, action);
        }

        public static void DoProgressActionBackgroundWorker(ProgressAction action, IOperationProgress progress)
        {
            _operationProgressAction = new ProgressAsBackgroundWorker();
            _operationProgressAction.Execute(action, progress);
        }

        public void Report(int percentProcessed, string message="")
        {
            _operationProgressAction.Report(percentProcessed, message);
        }

        public void Next(string message="")
        {
            _operationProgressAction.Next(message);
        }

        public bool IsCanceled { get; set; }

        public void Error(string errorMessage)
        {
            // Dispatcher.Invoke runs the box on the application's UI thread and blocks the caller
            // until it is done. The action is aborted only after the user closes the modal message
            // box.
            Application.Current.Dispatcher.Invoke(new Action(() => {
                MessageBox.Show(this, "Firmware update was finished with error: " + errorMessage + " ", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                _operationProgressAction.Abort();
            }));

        }
    }
}
