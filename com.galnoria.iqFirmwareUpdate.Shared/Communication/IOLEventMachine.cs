namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{

    #region Enumerations
    /// <summary>
    /// IO-Link events: Instance.
    /// </summary>
    public enum IOLEventInstance
    {
        /// <summary>
        /// Illegal type or code.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Physical Layer
        /// </summary>
        PL = 0x01,
        /// <summary>
        /// Data Link Layer
        /// </summary>
        DL = 0x02,
        /// <summary>
        /// Application Layer
        /// </summary>
        AL = 0x03,
        /// <summary>
        /// none-IO-Link Applications
        /// </summary>
        Application = 0x04
    }

    /// <summary>
    /// IO-Links Mode.
    /// </summary>
    public enum IOLEventMode
    {
        /// <summary>
        /// Illegal type or code.
        /// </summary>
        Reserved = 0x00,
        /// <summary>
        /// Incoming Event, single shot
        /// </summary>
        SingleShot = 0x40,
        /// <summary>
        /// Outgoing Event, stays until fixed
        /// </summary>
        Disappears = 0x80,
        /// <summary>
        /// Incoming Event repeated, until fixed
        /// </summary>
        Appears = 0xC0
    }

    /// <summary>
    /// Originator of event.
    /// </summary>
    public enum IOLEventSource
    {
        /// <summary>
        ///  Master/Gateway = remote
        /// </summary>
        Remote = 0x00,
        /// <summary>
        /// Device
        /// </summary>
        Local = 0x08
    }

    /// <summary>
    /// IOL_Event type of the event
    /// </summary>
    public enum IOLEventType
    {
        /// <summary>
        /// Illegal type or code.
        /// </summary>
        Reserved = 0x00,
        /// <summary>
        /// Notification
        /// </summary>
        Notification = 0x10,
        /// <summary>
        /// Warning
        /// </summary>
        Warning = 0x20,
        /// <summary>
        /// Error
        /// </summary>
        Error = 0x30
    }

    #endregion
}
