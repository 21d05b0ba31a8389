namespace com.galnoria.iqFirmwareUpdate.Shared.DataTypes
{
    /// <summary>
    /// Possible devices identities supported by utility
    /// </summary>
    public enum Iq2GadgetIdentity
    {
        /// <summary>
        /// If there was no possibility to identify device
        /// </summary>
        NotIdentified = 0,
        /// <summary>
        /// iq-interface_Rev0
        /// </summary>
        iqInterfaceR0,
        /// <summary>
        /// iq-link_G02
        /// </summary>
        iqLinkG02,
        /// <summary>
        /// iq-interface_Rev1
        /// </summary>
        iqInterfaceR1,
        /// <summary>
        /// iq-link_G05
        /// </summary>
        iqLinkG05,

        /// <summary>
        /// Emulator
        /// </summary>
        Emulator
    }
}
