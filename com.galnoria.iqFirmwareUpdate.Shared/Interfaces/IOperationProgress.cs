namespace com.galnoria.iqFirmwareUpdate.Shared.Interfaces
{
    /// <summary>
    /// interface for the operation progress
    /// Only the percentage is calculated - might be improved to show more info
    /// </summary>
    public interface IOperationProgress
    {
        /// <summary>
        /// initializes the progress information
        /// </summary>
        /// <param name="taskName">Name/description of the task</param>
        void Init(string taskName);
        /// <summary>
        /// initializes the four progress information
        /// </summary>
        /// <param name="taskName">Name/description of the task</param>
        /// <param name="actionsQuantity">The total number of actions with registered report </param>
        void Init(string taskName, ulong actionsQuantity);

        /// <summary>
        /// to be called for intermediate reports during single item import. Sets the current sub progress value
        /// </summary>
        /// <param name="percentProcessed"></param>
        /// <param name="message"></param>
        void Report(int percentProcessed, string message = "");

        /// <summary>
        /// to be called for single item done. When an action is done, the other progress number is incremnented accordingly
        /// User can cancel here the operation
        /// </summary>
        /// <param name="message"></param>
        void Next(string message = "");

        /// <summary>
        /// Allows to set/get the flag to cancel the operation
        /// </summary>
        bool IsCanceled { get; set; }
    }
}
