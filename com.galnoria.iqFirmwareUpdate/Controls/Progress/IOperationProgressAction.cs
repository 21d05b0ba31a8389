/*
 * A progress reporter that can also run an action, given either a window or another progress
 * object, and abort it.
 */
using System.Windows;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;

namespace com.galnoria.iqFirmwareUpdate.Controls.Progress {
    internal interface IOperationProgressAction : IOperationProgress {
        void Execute (Window window, OperationProgressActionBase.ProgressAction action);
        void Execute (OperationProgressActionBase.ProgressAction action, IOperationProgress progress);
        void Abort();
    }
}
