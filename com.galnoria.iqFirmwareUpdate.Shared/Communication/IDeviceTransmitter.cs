using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using System;
using System.Collections.Generic;

namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{
    #region Enumerations

    /// <summary>
    /// Channels for packets
    /// </summary>
    public enum IQCommChannel
    {
        /// <summary>
        /// Error
        /// </summary>
        Error = 0x00,
        /// <summary>
        /// IoLink channel
        /// </summary>
        IOLink = 0x40,
        /// <summary>
        /// IQ channel
        /// </summary>
        IQMonitor = 0x80,
        /// <summary>
        /// IQ interface
        /// </summary>
        IQInterface = 0xc0
    }

    /// <summary>
    /// Current communication baudrate
    /// </summary>
    public enum IOLCommBaudrate
    {
        /// <summary>
        /// COM1
        /// </summary>
        COM1,
        /// <summary>
        /// COM2
        /// </summary>
        COM2,
        /// <summary>
        /// COM3
        /// </summary>
        COM3
    }

    /// <summary>
    /// Bootloader commands
    /// </summary>
    public enum IQCommandBoot
    {
        /// <summary>
        /// ENTER_BOOT
        /// </summary>
        ENTER_BOOT = 0x02,
        /// <summary>
        /// EXIT_BOOT
        /// </summary>
        EXIT_BOOT  = 0x03,
        /// <summary>
        /// ENTER_SF_MODE
        /// </summary>
        ENTER_SF_MODE = 0x04,                // only used in flash tool (SF_PORT)
        /// <summary>
        /// INIT_SF_MODE
        /// </summary>
        INIT_SF_MODE = 0x05,                 // only used in flash tool (SF_PORT)
        /// <summary>
        /// LEAVE_SF_MODE
        /// </summary>
        LEAVE_SF_MODE = 0x06,                // only used in flash tool (SF_PORT)
        /// <summary>
        /// INVERT_BOOTFLAG
        /// </summary>
        INVERT_BOOTFLAG = 0x07,              // only used for test purpose (set DEBUG_SENSOR2 in iqOWBL.c)
        /// <summary>
        /// UNLOCK
        /// </summary>
        UNLOCK =  0x08,                      // Unlock chip
        /// <summary>
        /// UPGRADE_MODES
        /// </summary>
        UPGRADE_MODES = 0x09,                // send version, firmware update
        /// <summary>
        /// RESET
        /// </summary>
        RESET = 0x0d,                        // software reset
        /// <summary>
        /// ERASE_FLASH
        /// </summary>
        ERASE_FLASH = 0x24,                  // initiate erase entire flash (application space)
        /// <summary>
        /// VERIFY_FLASH
        /// </summary>
        VERIFY_FLASH = 0x25,                 // initiate verify (application code checksum)
            
        // special commands, used only in IOL specific mode (IOLMaster/IOLDevice)
        /// <summary>
        /// IQCOMM_WRITE_APPL_CRC
        /// </summary>
        IQCOMM_WRITE_APPL_CRC = 0x30,
        /// <summary>
        /// IQCOMM_BOOTLOADER_VERSION
        /// </summary>
        IQCOMM_BOOTLOADER_VERSION = 0x31,
        /// <summary>
        /// IQCOMM_BOOTLOADER_READ_SERIAL_NUMBER
        /// </summary>
        IQCOMM_BOOTLOADER_READ_SERIAL_NUMBER = 0x32,
        /// <summary>
        /// IQCOMM_BOOTLOADER_READ_DEVICE_ID
        /// </summary>
        IQCOMM_BOOTLOADER_READ_DEVICE_ID = 0x33,
        /// <summary>
        /// IQCOMM_BOOTLOADER_WRITE_APP_CRC
        /// </summary>
        IQCOMM_BOOTLOADER_WRITE_APP_CRC = 0x3f,

        /// <summary>
        /// SEND_FLASH_BUFFER
        /// </summary>
        SEND_FLASH_BUFFER = 0x64,            // send flash block data
        /// <summary>
        /// WRITE_FLASH_BUFFER
        /// </summary>
        WRITE_FLASH_BUFFER = 0x65,           // write flash block to application space
        /// <summary>
        /// READ_FLASH_BLOCK_CRC16
        /// </summary>
        READ_FLASH_BLOCK_CRC16 = 0xa4        // read flash block crc for verify
    }

    /// <summary>
    /// Set/get data on commands and its code (set 0x10 or get 0x20 bit)
    /// </summary>
    public enum IQCommand
    {
        /// <summary>
        /// Codes group by high nibble. 0x1x reaches the IQ parameters listed in IQPar. 0x2x and
        /// 0x3x split the remaining operations, e.g. GetMstStatus 0x22 against GetDevStatus 0x31,
        /// and 0x4x holds GetTrace. Every value is explicit, so a new member must take an unused
        /// code instead of shifting existing ones.
        /// </summary>
        WriteIQPar = 0x11,
        ReadIQPar = 0x12,
        SetOperMode = 0x21,
        GetMstStatus = 0x22,
        SetPDOut = 0x23,
        /// <summary>
        /// Request and response codes come in pairs where the response is the request plus one:
        /// ODWriteReq 0x24 with ODWriteRsp 0x25, and ODReadReq 0x26 with ODReadRsp 0x27. Keep the
        /// pair adjacent if either value changes.
        /// </summary>
        ODWriteReq = 0x24,
        ODWriteRsp = 0x25,
        ODReadReq = 0x26,
        ODReadRsp = 0x27,
        GetEvent = 0x28,
        GetDevStatus = 0x31,
        SetPDIn = 0x32,
        GetODReq = 0x33,
        SendEvent = 0x34,
        AddISDU = 0x35,
        RemoveISDU = 0x36,
        RemoveAllISDU = 0x37,
        GetISDUVal = 0x38,
        SetISDUVal = 0x39,
        GetISDU = 0x3a,
        GetTrace = 0x42,
        /// <summary>
        /// ReadDM differs from WriteDM only in the top bit: 0x7D | 0x80 = 0xFD. Any new code that
        /// reuses this scheme must keep both halves free.
        /// </summary>
        WriteDM = 0x7D,
        ReadDM = 0xFD
    }

    /// <summary>
    /// Parameter identifier
    /// </summary>
    public enum IQPar
    {
        /// <summary>
        /// Reserved members fill every gap, so the codes run without holes from 0 to 135, and each
        /// reserved name ends in its own code. To add a parameter, rename the reserved member of
        /// that number rather than appending a new value, so no identifier is assigned twice.
        /// </summary>
        IQParReserved0 = 0,
        /// <summary>
        /// The stored value is an IQOperMode code, for instance 0x02 for IOLDevice or 0xFD for
        /// DirectMode.
        /// </summary>
        IQParIQIOperMode = 1, // see IQOperMode
        IQParBootVersion = 2,
        IQParApplVersion = 3,
        IQParTimeStamp = 4,
        IQParProductInfo = 5, //cutted product ID (503 from 503-900-dcSI-01)
        IQParFDSpeed = 6,
        IQParIOLPower = 7,
        IQParGadgetID = 8,
        IQParSWToolID = 9,
        IQParReserved10 = 10,
        IQParReserved11 = 11,
        IQParReserved12 = 12,
        IQParReserved13 = 13,
        IQParReserved14 = 14,
        IQParReserved15 = 15,
        IQParMstStackVersion = 16,
        IQParReserved17 = 17,
        IQParReserved18 = 18,
        IQParReserved19 = 19,
        /// <summary>
        /// Config and Real parameters pair by name, not by one fixed offset. ConfigRevisionID 24
        /// pairs with RealRevisionID 47 (offset 23). DeviceVendorID 26 through DeviceSernum 29 pair
        /// with 51 through 54 (offset 25, e.g. DeviceID 27 + 25 = RealDeviceID 52). Look each pair
        /// up by name rather than by arithmetic.
        /// </summary>
        IQParConfigCycleTimeStartup = 20,
        IQParConfigCycleTimePreoperate = 21,
        IQParConfigCycleTimeOperate = 22,
        IQParConfigRestOfCycleTime = 23,
        IQParConfigRevisionID = 24,
        IQParInspectionLevel = 25,
        IQParDeviceVendorID = 26,
        IQParDeviceID = 27,
        IQParDeviceFunctionID = 28,
        IQParDeviceSernum = 29,
        IQParReserved30 = 30,
        IQParReserved31 = 31,
        IQParReserved32 = 32,
        IQParReserved33 = 33,
        IQParReserved34 = 34,
        IQParReserved35 = 35,
        IQParReserved36 = 36,
        IQParReserved37 = 37,
        IQParReserved38 = 38,
        IQParReserved39 = 39,
        IQParMasterCycleTime = 40,
        IQParMinCycleTime = 41,
        IQParIsSIOSupported = 42,
        IQParODLengthPreoperate = 43,
        IQParFrameTypeOperate = 44,
        IQParODLengthOperate = 45,
        IQParIsISDUSupported = 46,
        IQParRealRevisionID = 47,
        IQParPDInLength = 48,
        IQParPDOutLength = 49,
        IQParIsInterleaveMode = 50,
        IQParRealDeviceVendorID = 51,
        IQParRealDeviceID = 52,
        IQParRealDeviceFunctionID = 53,
        IQParRealDeviceSernum = 54,
        IQParRealConnectionBaudrate = 55,
        IQParReserved56 = 56,
        IQParReserved57 = 57,
        IQParReserved58 = 58,
        IQParReserved59 = 59,
        /// <summary>
        /// The DS group sits at 60 to 62 with activation state first, then download enable and
        /// upload enable. Codes 63 to 127 are reserved.
        /// </summary>
        IQParDSActivState = 60,
        IQParDSDownloadEnable = 61,
        IQParDSUploadEnable = 62,
        IQParReserved63 = 63,
        IQParReserved64 = 64,
        IQParReserved65 = 65,
        IQParReserved66 = 66,
        IQParReserved67 = 67,
        IQParReserved68 = 68,
        IQParReserved69 = 69,
        IQParReserved70 = 70,
        IQParReserved71 = 71,
        IQParReserved72 = 72,
        IQParReserved73 = 73,
        IQParReserved74 = 74,
        IQParReserved75 = 75,
        IQParReserved76 = 76,
        IQParReserved77 = 77,
        IQParReserved78 = 78,
        IQParReserved79 = 79,
        IQParReserved80 = 80,
        IQParReserved81 = 81,
        IQParReserved82 = 82,
        IQParReserved83 = 83,
        IQParReserved84 = 84,
        IQParReserved85 = 85,
        IQParReserved86 = 86,
        IQParReserved87 = 87,
        IQParReserved88 = 88,
        IQParReserved89 = 89,
        IQParReserved90 = 90,
        IQParReserved91 = 91,
        IQParReserved92 = 92,
        IQParReserved93 = 93,
        IQParReserved94 = 94,
        IQParReserved95 = 95,
        IQParReserved96 = 96,
        IQParReserved97 = 97,
        IQParReserved98 = 98,
        IQParReserved99 = 99,
        IQParReserved100 = 100,
        IQParReserved101 = 101,
        IQParReserved102 = 102,
        IQParReserved103 = 103,
        IQParReserved104 = 104,
        IQParReserved105 = 105,
        IQParReserved106 = 106,
        IQParReserved107 = 107,
        IQParReserved108 = 108,
        IQParReserved109 = 109,
        IQParReserved110 = 110,
        IQParReserved111 = 111,
        IQParReserved112 = 112,
        IQParReserved113 = 113,
        IQParReserved114 = 114,
        IQParReserved115 = 115,
        IQParReserved116 = 116,
        IQParReserved117 = 117,
        IQParReserved118 = 118,
        IQParReserved119 = 119,
        IQParReserved120 = 120,
        IQParReserved121 = 121,
        IQParReserved122 = 122,
        IQParReserved123 = 123,
        IQParReserved124 = 124,
        IQParReserved125 = 125,
        IQParReserved126 = 126,
        IQParReserved127 = 127,
        /// <summary>
        /// Codes from 128 (0x80) upward have the top bit of a byte set. The GenDev group follows at
        /// 129 to 134, and 135 closes the list.
        /// </summary>
        IQParDevStackVersion = 128,
        IQParGenDevDirPage = 129,
        IQParGenDevSupportedBaudrate = 130,
        IQParGenDevODRspMoment = 131,
        IQParGenDevUploadReqFlag = 132,
        IQParGenDevISDUSetLength = 133,
        IQParGenDevMstCycTime = 134,
        IQParReserved135 = 135
    }

    /// <summary>
    /// State for device
    /// </summary>
    public enum IQDevState
    {
        /// <summary>
        /// Inactive
        /// </summary>
        Inactive = 0x00,
        /// <summary>
        /// SIO 
        /// </summary>
        SIO = 0x01,
        /// <summary>
        /// Communication is started
        /// </summary>
        Startup = 0x02,
        /// <summary>
        /// Preoperate state (parameter mode)
        /// </summary>
        Preoperate = 0x03,
        /// <summary>
        /// Operate state (process mode)
        /// </summary>
        Operate = 0x04
    }

    /// <summary>
    /// Request to write in the OD
    /// </summary>
    public enum IQODReqType
    {
        /// <summary>
        /// Write
        /// </summary>
        Write = 0,
        /// <summary>
        /// Write error
        /// </summary>
        WriteErr,
        /// <summary>
        /// Read
        /// </summary>
        Read,
        /// <summary>
        /// Read error
        /// </summary>
        ReadErr
    }

    /// <summary>
    /// Operational modes of service
    /// </summary>
    public enum IQOperMode
    {
        /// <summary>
        /// Boot mode
        /// </summary>
        Boot = 0x00,
        /// <summary>
        /// IOL-Master mode (with device only if PC is connected)
        /// </summary>
        IOLMaster = 0x01,
        /// <summary>
        /// IOL-Device mode - DEFAULT
        /// </summary>
        IOLDevice = 0x02,
        /// <summary>
        /// IOL-Monitor mode
        /// </summary>
        IOLMonitor = 0x03,
        /// <summary>
        /// Direct mode
        /// </summary>
        DirectMode = 0xFD
    }
    /// <summary>
    /// Master communication interface states
    /// </summary>
    public enum IQMstMode
    {
        /// <summary>
        /// State = Inactive
        /// </summary>
        Inactive = 0x00,
        /// <summary>
        /// State = DigitalOutput
        /// </summary>
        DO = 0x01,
        /// <summary>
        /// State = DigitalInput
        /// </summary>
        DI = 0x02,
        /// <summary>
        /// State = AutoDetect (default mode)
        /// </summary>
        Auto = 0x03,
        /// <summary>
        /// State = Preoperate (parameterization)
        /// </summary>
        Preoperate = 0x04,
        /// <summary>
        /// State = Operate (process state, exchange of process data)
        /// </summary>
        Operate = 0x05
    }

    /// <summary>
    /// State machine in the IOLinkMaster
    /// </summary>
    public enum IQMstState
    {
        /// <summary>
        /// State = Inactive
        /// </summary>
        Inactive = 0x00,
        /// <summary>
        /// State = DigitalOutput
        /// </summary>
        DO = 0x01,
        /// <summary>
        /// State = DigitalInput
        /// </summary>
        DI = 0x02,
        /// <summary>
        /// State = Wait before Preoperate (check SIO)
        /// </summary>
        CheckFault = 0x03,
        /// <summary>
        /// State = Preoperate (parameterization)
        /// </summary>
        Preoperate = 0x04,
        /// <summary>
        /// State = Operate (process state, exchange of process data)
        /// </summary>
        Operate = 0x05
    }

    #endregion

    /// <summary>
    /// IO-Link Master communicator
    /// </summary>
    public interface ITransmitComm: IDisposable
    {
        /// <summary>
        /// Connect to the IOL Master
        /// </summary>
        string Connect();

        /// <summary>
        /// Sends a packet to a device and waits for the response
        /// </summary>
        /// <param name="channel">Channel number</param>
        /// <param name="transmitData">A packet to send for transmission</param>
        /// <returns>A packet from the slave that responded to this command</returns>
        List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData);

        /// <summary>
        /// Sets a new time out for the receiving operation
        /// </summary>
        /// <param name="newTimeout">New timeout</param>
        /// <returns>Old timeout in ms</returns>
        int ChangeReceiveTimeout(int newTimeout);

        /// <summary>
        /// Current Gadget operating mode
        /// </summary>
        IQGadgetOperatingMode CurrentMode 
        { 
            // IQGadgetOperatingMode shares its numeric codes with IQOperMode where both have the
            // mode: Boot 0, IOLMaster 1, GenericDevice 2 as IOLDevice 2, IOLMonitor 3, DirectMode
            // 0xFD. A cast between the two enums maps only these modes. SSP_PNP 7, SSP_NPN 8,
            // EMCTester 9, TGA 10 and AutoDetect 0xFE have no IQOperMode member. AutoDetect is the
            // value documented as not initialized.
            get; 
        }
    }
}
