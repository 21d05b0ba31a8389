namespace com.galnoria.iqFirmwareUpdate.Shared.DataTypes
{
    /// <summary>
    /// GadgetIDs code List VO.098 for iq-interface or iq-link
    /// </summary>
    public enum IQGadgetID
    {
        /// <summary>
        /// 0x00 = reserved ID
        /// </summary>
        ReservedID = 0x00,
        /// <summary>
        /// 0x01 = iq-interface
        /// </summary>
        IQInterface = 0x01,
        /// <summary>
        /// 0x02 = iq-link
        /// </summary>
        IQLink = 0x02
    }
}
