/*
 * Base for running a delegate while a progress window shows its state. Init sets how many steps
 * make up 100 percent. Next advances one step and passes the truncated total to the subclass's
 * Report. BeforeExecute and AfterExecute start and reset a stopwatch, which UpdateEstimation reads
 * to fill the bar and the remaining-time label of _progressWindow.
 */
using System;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using System.Windows;
using System.Diagnostics;

namespace com.galnoria.iqFirmwareUpdate.Controls.Progress
{
    public abstract class OperationProgressActionBase : IOperationProgressAction, IOperationProgress
    {
        protected ProgressWindow _progressWindow;

        protected string _taskName;
        protected UInt64 _actionsQuantity;
        protected double _step;
        protected double _actionsProcessed;

        public delegate void ProgressAction(IOperationProgress progress);

        public void Init(string taskName)
        {
            _taskName = taskName;
            _actionsQuantity = 0;
        }


        /// <summary>
        /// Splits 100 percent evenly over actionsQuantity; for 8 actions _step is 12.5, so
        /// successive Next calls report 12, 25, 37, 50 and so on.
        /// </summary>
        public void Init(string taskName, UInt64 actionsQuantity)
        {
            Init(taskName);
            // The count is unsigned, so only zero reaches this throw.
            if (actionsQuantity <= 0)
            {
                throw new Exception("operation process class was not correctly initialized. action quantity should be more, than zero");
            }
            _actionsQuantity = actionsQuantity;
            _actionsProcessed = 0;
            _step = 100D / _actionsQuantity;
        }

        public virtual void Execute(Window window, ProgressAction action)
        {
            throw new NotSupportedException();
        }

        public virtual void Execute(ProgressAction action, IOperationProgress progress)
        {
            throw new NotSupportedException();
        }


        public virtual void Report(int percentProcessed, string message = "")
        {
            throw new NotSupportedException();
        }

        public virtual void Abort()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// _actionsProcessed stays a double so fractional steps add up exactly; only the reported
        /// value is cast, which truncates.
        /// </summary>
        public void Next(String message = "")
        {
            _actionsProcessed += _step;
            
            Report((int)_actionsProcessed, message);
        }

        private Stopwatch _watchTimer = new Stopwatch();
        
        public bool IsCanceled { get; set; }

        protected void BeforeExecute()
        {
            _watchTimer = Stopwatch.StartNew();
        }

        protected void AfterExecute()
        {
            _watchTimer.Reset();
        }

        protected void UpdateEstimation(int percentage)
        {
            double estimated = 0;

            // With no progress yet the estimate stays zero, which also avoids dividing by zero.
            if (percentage > 0)
            {
                // Projects the total time from elapsed time and percentage, subtracts the time
                // already elapsed and adds one second; after 30000 ms at 25 percent this gives
                // 120000 - 30000 + 1000 = 91000 ms, shown as 00:01:31.
                estimated = (_watchTimer.Elapsed.TotalMilliseconds * 100 / percentage) - _watchTimer.Elapsed.TotalMilliseconds + 1000;
            }

            TimeSpan t = TimeSpan.FromMilliseconds(estimated);
            // Only hours, minutes and seconds are formatted, so whole days of an estimate are
            // dropped.
            string estimatedText = string.Format("{0:00}:{1:00}:{2:00}",
                            t.Hours,
                            t.Minutes,
                            t.Seconds);

            // This sets window controls, so it must run on the thread that owns _progressWindow.
            _progressWindow.ParsingProgressBar.Value = percentage;
            _progressWindow.EstimatedTimeLabel.Content = estimatedText;
        }

    }
}
