/*
 * Runs the action on a BackgroundWorker thread and relays its progress through the worker. One
 * Execute overload shows a modal ProgressWindow and blocks until the work ends, then rethrows any
 * exception from the action on the caller's thread. The other overload returns at once and
 * forwards progress to a given IOperationProgress. Report and Abort call the worker directly, so
 * the action uses them from the worker thread.
 */
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using System;
using System.ComponentModel;
using System.Windows;

namespace com.galnoria.iqFirmwareUpdate.Controls.Progress
{
    public class ProgressAsBackgroundWorker : OperationProgressActionBase
    {
        private BackgroundWorker _backgroundWorker = new BackgroundWorker();

        public override void Execute(Window window, ProgressAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action is empty");
            }
            BeforeExecute();

            if (_progressWindow != null)
            {
                throw new Exception("It is prohibitet to start window, if previous has not finished yet");
            }

            _progressWindow = new ProgressWindow();

            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            // The DoWork lambda captures this, so an exception raised on the worker thread can be
            // rethrown after the dialog closes.
            Exception ex = null;

            _backgroundWorker.DoWork += (sender, e) =>
            {
                try
                {
                    action(_progressWindow);
                }
                catch (Exception exception)
                {
                    ex = exception;
                }
            };

            // ProgressChanged is raised through the synchronization context captured by
            // RunWorkerAsync, here the UI thread, so UpdateEstimation may touch the window;
            // reports arriving after Abort are dropped.
            _backgroundWorker.ProgressChanged += (sender, e) =>
            {
                if (!_backgroundWorker.CancellationPending)
                {
                    UpdateEstimation(e.ProgressPercentage);
                }
            };

            // Closing the window ends ShowDialog below, which is what lets Execute return.
            _backgroundWorker.RunWorkerCompleted += (sender, e) =>
            {
                _progressWindow.Close();
            };

            _backgroundWorker.RunWorkerAsync();

            // ShowDialog blocks here but keeps pumping messages, so the progress and completion
            // handlers still run.
            _progressWindow.ShowDialog();
            AfterExecute();
            // An exception from the action surfaces only here, after the stopwatch has been reset.
            if (ex != null)
            {
                throw ex;
            }
        }

        /// <summary>
        /// This variant returns right after starting the worker, so the caller learns of progress
        /// and completion only through the handlers below.
        /// </summary>
        public override void Execute(ProgressAction action, IOperationProgress progress)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action is empty");
            }

            BeforeExecute();

            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            Exception ex = null;

            _backgroundWorker.DoWork += (sender, e) =>
            {
                try
                {
                    action(progress);
                }
                catch (Exception exception)
                {
                    ex = exception;
                }
            };

            _backgroundWorker.ProgressChanged += (sender, e) =>
            {
                if (!_backgroundWorker.CancellationPending)
                {
                    progress.Report(e.ProgressPercentage);
                }
            };

            _backgroundWorker.RunWorkerCompleted += (sender, e) =>
            {
                AfterExecute();
                if (ex != null)
                {
                    // The action's exception is wrapped as the inner exception and raised inside
                    // the completion handler, not returned to the caller of Execute.
                    throw (new Exception(ex.Message, ex));
                }
            };
            _backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// This only sets CancellationPending; the action has to stop by itself, and progress
        /// reports made after this are ignored.
        /// </summary>
        public override void Abort()
        {
            _backgroundWorker.CancelAsync();
        }

        public override void Report(int percentProcessed, string message = "")
        {
            _backgroundWorker.ReportProgress(percentProcessed);
        }
    }
}
