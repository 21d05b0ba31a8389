namespace com.galnoria.iqFirmwareUpdate.Shared.IoLink
{
    /// <summary>
    /// Handler for an error response
    /// </summary>
    /// <param name="ErrCode">Error code</param>
    /// <param name="ErrMessage">Error message</param>
    public delegate void ErrRspHandler(ushort ErrCode, string ErrMessage);
}
