namespace com.galnoria.iqFirmwareUpdate.Shared.Bootloader
{
    /// <summary>
    /// Command codes sent as the command byte to the bootloader.
    /// </summary>
    internal enum IQCommandBoot
    {
        ENTER_BOOT = 0x02,
        EXIT_BOOT = 0x03,
        ENTER_SF_MODE = 0x04,
        INIT_SF_MODE = 0x05,
        LEAVE_SF_MODE = 0x06,
        INVERT_BOOTFLAG = 0x07,
        UNLOCK = 0x08,
        UPGRADE_MODES = 0x09,
        RESET = 0x0D,
        ERASE_FLASH = 0x24,
        VERIFY_FLASH = 0x25,

        IQCOMM_WRITE_APPL_CRC = 0x30,
        IQCOMM_BOOTLOADER_VERSION = 0x31,
        IQCOMM_BOOTLOADER_READ_SERIAL_NUMBER = 0x32,
        IQCOMM_BOOTLOADER_READ_DEVICE_ID = 0x33,
        IQCOMM_BOOTLOADER_WRITE_APP_CRC = 0x3F,

        SEND_FLASH_BUFFER = 0x64,
        WRITE_FLASH_BUFFER = 0x65,




        READ_FLASH_BLOCK_CRC16 = 0xA4,

    }
}
