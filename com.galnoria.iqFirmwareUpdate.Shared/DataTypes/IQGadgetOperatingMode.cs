namespace com.galnoria.iqFirmwareUpdate.Shared.DataTypes
{
    /// <summary>
    /// Device operating modes
    /// </summary>
    public enum IQGadgetOperatingMode
    {
        /// <summary>
        /// Boot mode
        /// </summary>
        Boot = 0,
        /// <summary>
        /// IOL-Master mode (with device only if PC is connected)
        /// </summary>
        IOLMaster = 1,
        /// <summary>
        /// IOL-Device mode
        /// </summary>
        GenericDevice = 2,
        /// <summary>
        /// IOL-Monitor mode
        /// </summary>
        IOLMonitor = 3,
        /// <summary>
        /// SSP_PNP
        /// </summary>
        SSP_PNP = 7,
        /// <summary>
        /// SSP_NPN
        /// </summary>
        SSP_NPN = 8,
        /// <summary>
        /// EMCTester
        /// </summary>
        EMCTester = 9,
        /// <summary>
        /// TGA
        /// </summary>
        TGA = 10,
        /// <summary>
        /// DirectMod
        /// </summary>
        DirectMode = 0xfd,
        /// <summary>
        /// Not initialized
        /// </summary>
        AutoDetect = 0xfe
    }
}
