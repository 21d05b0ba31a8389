using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.galnoria.iqFirmwareUpdate.Shared.Bootloader
{
    public class BitField
    {
        public String Name = "";
        public byte BitNumber;

        public BitField(String name, byte bitNumber)
        {
            Name = name;
            BitNumber = bitNumber;
        }

    }

    public class IQBoot
    {
        public const int UpgradeCodeLength = 22;

        public const int IllegalIQCommandDataErrCode = 0x1205;

        public const int ChNotSupportedErrCode = 0x1206;

        /// <summary>
        /// Update progress size is single step for each block
        /// </summary>
        public readonly static int UpdateProgressSize = FlashData.FLASH_MEMORY_MAX_SIZE_AS_BLOCKS;

        protected ProtocolCommunicator _gadgetCommunication;

        private readonly static byte[] ServiceUnlockCode = { 0x17, 0x0a, 0x13, 0x55 };

        /// <summary>
        /// In AutoDetect mode, every operation skips ENTER_BOOT and starts directly with
        /// INIT_SF_MODE.
        /// </summary>
        private IQGadgetOperatingMode _currentMode = IQGadgetOperatingMode.AutoDetect;

        public IQBoot(ProtocolCommunicator gadgetCommunication, IQGadgetOperatingMode currentMode)
        {
            _gadgetCommunication = gadgetCommunication;
            _currentMode = currentMode;
        }


        /// <summary>
        /// Runs action between entering service flash mode and the final reset; if action or any
        /// command throws, no reset is sent. The bootloaderVersion argument is also the value
        /// enterBootLoader compares against 2.0.3.4.
        /// </summary>
        public void BootAction(IQCommChannel ch, FirmwareFile firmwareFile, IQVersion bootloaderVersion, Action action)
        {
            if (_currentMode != IQGadgetOperatingMode.AutoDetect)
            {
                enterBootLoader(ch, firmwareFile, bootloaderVersion);
            }
            initSFMode(ch);
            action();
            if (bootloaderVersion.IsEqualOrGreater(3, 0, 0, 0))
            {
                WriteApplCrc(ch, firmwareFile);
            }
            resetIQI(ch);
        }

        public void updateFirmware(IQCommChannel ch, FirmwareFile firmwareFile, bool updateBootloader, IOperationProgress progress, IQVersion bootloaderVersion)
        {

            // Progress is initialised only off the IQMonitor channel. When the file carries a
            // monitor image, the total is 96 × 2 = 192, so a second pass of 96 blocks over
            // IQMonitor, which skips Init, can keep counting on the same progress object.
            BootAction(ch, firmwareFile, bootloaderVersion, () =>
            {
                if (ch != IQCommChannel.IQMonitor)
                {
                    if (firmwareFile.MonitorFirmwareFile != null)
                    {
                        progress.Init("Monitor update", (ulong)(firmwareFile.FirmwareData.Blocks.Length * 2)); // update gadget and monitor
                    }
                    else
                    {
                        progress.Init("", (ulong)firmwareFile.FirmwareData.Blocks.Length);
                    }

                }

                // Blocks are written in array order, with one progress step per block.
                foreach (FlashBlock block in firmwareFile.FirmwareData.Blocks)
                {
                    writeFlashBlock(ch, block, bootloaderVersion);
                    progress.Next();
                }

                if (updateBootloader && !bootloaderVersion.IsEqualOrGreater(3, 0, 0, 0))
                {
                    //Set the Boot Flag
                    invertBootFlag(ch);
                }
            });
        }

        /// <summary>
        /// Update single flash page on the bootloader connector
        /// </summary>
        /// <param name="gadgetID"></param>
        /// <param name="block"></param>
        public void UpdateFirmwarePage(IQCommChannel ch, IQGadgetID gadgetID, Iq2GadgetIdentity identity, FlashBlock block,
                                        IQVersion hardwareRevision, IQVersion activeApplVersion, IQVersion bootloaderVersion)
        {
            // Unlike updateFirmware, this sends the UNLOCK code before writing and sends no
            // application CRC afterwards.
            if (_currentMode != IQGadgetOperatingMode.AutoDetect)
            {
                enterBootLoader(ch, identity, hardwareRevision, activeApplVersion);
            }
            initSFMode(ch);
            _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.UNLOCK, new List<byte>(ServiceUnlockCode));
            writeFlashBlock(ch, block, bootloaderVersion);
            resetIQI(ch);
        }

        private void enterBootLoader(IQCommChannel ch, FirmwareFile firmwareFile, IQVersion activeApplVersion)
        {
            // The 2-byte HardwareRevision is handed to IQVersion as raw bytes so that
            // enterBootLoader can take Major and Minor from it.
            enterBootLoader(ch, firmwareFile.Identity, new IQVersion(BitConverter.GetBytes(firmwareFile.HardwareRevision), 2), activeApplVersion);
        }

        private void enterBootLoader(IQCommChannel ch, Iq2GadgetIdentity identity, IQVersion hardwareRevision, IQVersion activeApplVersion)
        {
            switch (_currentMode)
            {
                case IQGadgetOperatingMode.AutoDetect:
                    return;

                default:
                    List<byte> upgradeCode = new List<byte>();
                    switch (identity)
                    {
                        case Iq2GadgetIdentity.iqInterfaceR0:
                            break;
                        case Iq2GadgetIdentity.iqLinkG05:
                            if (activeApplVersion.IsEqualOrGreater(2, 0, 3, 4))
                            {
                                upgradeCode.Add((byte)hardwareRevision.Major);
                                upgradeCode.Add((byte)hardwareRevision.Minor);
                            }
                            else
                            {
                                upgradeCode.Add(0x34);
                                upgradeCode.Add(0x00);
                            }
                            upgradeCode.Add(0x2);
                            break;
                    }
                    _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.ENTER_BOOT, upgradeCode);
                    break;
            }
        }

        public void WriteApplCrc(IQCommChannel ch, FirmwareFile firmwareFile)
        {
            // The 10000 timeout applies only to this command; the finally block restores the
            // previous value even when sending fails.
            int oldTimeout = _gadgetCommunication.ChangeReceiveTimeout(10000);
            try
            {
                // The payload is 4 bytes: the bootloader CRC, then the application CRC. Files
                // without CRC fields send 0xFFFF for both.
                List<byte> applCrc = BitConverter.GetBytes(firmwareFile.BootloaderCRC).ToList();
                applCrc.AddRange(BitConverter.GetBytes(firmwareFile.ApplicationCRC).ToList());
                _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.IQCOMM_WRITE_APPL_CRC, applCrc);
            } finally
            {
                _gadgetCommunication.ChangeReceiveTimeout(oldTimeout);
            }
        }

        /// <summary>
        /// Switch into Service Flash Mode
        /// </summary>
        private void initSFMode(IQCommChannel ch)
        {
            //Init SF mode
            _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.INIT_SF_MODE, new List<byte>());
        }

        /// <summary>
        /// Erase flash data block
        /// </summary>
        /// <param name="blockNum">Data block number</param>
        private void eraseFlashBlock(IQCommChannel ch, byte blockNum)
        {
            _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.ERASE_FLASH, new List<byte>() { blockNum, 0x00 });
        }

        /// <summary>
        /// Verify bootloader flash block CRC
        /// </summary>
        /// <param name="blockNum"></param>
        private void verifyFlashBlock(IQCommChannel ch, byte blockNum)
        {
            _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.VERIFY_FLASH, new List<byte>() { blockNum, 0x00 });
        }

        /// <summary>
        /// Write data flash block: block preparing, erasing and writing
        /// </summary>
        /// <param name="block">Flash block object</param>
        public void writeFlashBlock(IQCommChannel ch, FlashBlock block, IQVersion bootloaderVersion)
        {
            // Erasing comes first; each buffer's pages reach the device before the
            // WRITE_FLASH_BUFFER that commits that buffer.
            eraseFlashBlock(ch, block.Number);
            foreach (FlashBuffer buffer in block.Buffers)
            {
                for (int pageIdx = 0; pageIdx < FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES; pageIdx += FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES)
                {
                    // Page numbers restart at 0 in every buffer: pageIdx 48 sends page 3, carrying
                    // buffer bytes 48 to 63.
                    sendFlashPage(ch, (byte)(pageIdx / FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES), buffer.Data.GetRange(pageIdx, FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES));
                }

                writeFlashBuffer(ch, buffer.Addr.FullAddr, buffer.CRC);
            }

            if (!bootloaderVersion.IsEqualOrGreater(3, 0, 0, 0))
            {
                verifyFlashBlock(ch, block.Number);
            }
        }

        private IQVersion readBootVersion(IQCommChannel ch)
        {
            return new IQVersion(_gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.IQCOMM_BOOTLOADER_VERSION, new List<byte>() { 0x00 }));
        }

        private void sendFlashPage(IQCommChannel ch, byte pageNum, List<byte> data)
        {
            // GetRange in the caller produced a new list, so inserting the page number in front
            // leaves the buffer's data unchanged; the payload is 17 bytes.
            data.Insert(0, pageNum);
            _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.SEND_FLASH_BUFFER, data);
        }

        /// <summary>
        /// The payload is 17 bytes: a leading 0, the 4-byte address, the 2-byte CRC, then 10 zero
        /// bytes.
        /// </summary>
        private void writeFlashBuffer(IQCommChannel ch, UInt32 addr, UInt16 CRC)
        {
            List<byte> buffData = new List<byte>();
            buffData.Add(0);
            buffData.AddRange(BitConverter.GetBytes(addr));
            buffData.AddRange(BitConverter.GetBytes(CRC));
            buffData.AddRange(new byte[10]);
            _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.WRITE_FLASH_BUFFER, buffData);
        }

        /// <summary>
        /// Change ‘Updated’ bit in ActiveAppl info structure in the Flash information block
        /// with changed ‘Boot Flag’ bit will lead to starting application at a new software download
        /// </summary>
        private void invertBootFlag(IQCommChannel ch)
        {
            _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.INVERT_BOOTFLAG, new List<byte>());
        }

        public void resetIQI(IQCommChannel ch)
        {
            _gadgetCommunication.SendRecvCommand(ch, (byte)IQCommandBoot.RESET, new List<byte>() { });
            // Blocks the calling thread for 2500 ms after the reset command.
            System.Threading.Thread.Sleep(2500);
        }
    }
}
