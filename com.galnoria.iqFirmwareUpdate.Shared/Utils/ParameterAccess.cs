namespace com.galnoria.iqFirmwareUpdate.Shared.Utils
{
    /// <summary>
    /// Flags of parameter for access via ISDU
    /// L bit means ISDU Long Write (more than 16 bytes...)
    /// </summary>
    public enum ParameterAccess
    {
        /// <summary>
        /// 0x00 Parameter is either not yet initialized or not accessible via ISDU at all.
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// 0x10 Parameter is accessible via ISDU to read only.
        /// </summary>
        ReadOnly = 1,
        /// <summary>
        /// 0x20 Parameter is accessible via ISDU to write only.
        /// </summary>
        WriteOnly = 2,
        /// <summary>
        /// 0x30 Parameter is accessible via ISDU to read or write.
        /// </summary>
        ReadWrite = 3
    }
}
