using System;
using System.Collections.Generic;

namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{
    /// <summary>
    /// Status of the IO-Link master, as read by ProtocolCommunicator.getMstStatus.
    /// </summary>
    public class IQMstStatus
    {
        public IQMstState state;
        public bool isPDOutInvalid;
        public bool isPDInInvalid;
        public bool isEvent;
        public bool isODActive;
        public bool isNewPDOutSet;
    }

    /// <summary>
    /// Status of the IO-Link device side, as read by ProtocolCommunicator.getDevStatus.
    /// </summary>
    public class IQDevStatus
    {
        public IQDevState state;
        public bool isPDOutInvalid;
        public bool isPDInInvalid;
        public bool isEvent;
        public bool isODReq;
        public bool isNewPDInSet;
    }

    /// <summary>
    /// Object data request that the master sent to the device side.
    /// </summary>
    public class IQODRequest
    {
        public IQODReqType Type { get; set; }
        public UInt16 Index { get; set; }
        public byte SubIndex { get; set; }
        public UInt16 Error { get; set; }
        public List<byte> Data { get; set; }
    }

    /// <summary>
    /// IO-Link event: [qualifier][code high][code low], the qualifier holding instance (bits 0–2),
    /// source (bit 3), type (bits 4–5) and mode (bits 6–7).
    /// </summary>
    public class IOLEvent
    {
        public IOLEventInstance Instance { get; set; }
        public IOLEventSource Source { get; set; }
        public IOLEventType Type { get; set; }
        public IOLEventMode Mode { get; set; }
        public UInt16 Code { get; set; }

        public void parse(List<byte> bytes)
        {
            byte qualifier = bytes[0];
            Instance = (IOLEventInstance)(qualifier & 0x07);
            Source = (IOLEventSource)(qualifier & 0x08);
            Type = (IOLEventType)(qualifier & 0x30);
            Mode = (IOLEventMode)(qualifier & 0xC0);
            Code = (UInt16)((bytes[1] << 8) | bytes[2]);
        }

        public List<byte> pack()
        {
            byte qualifier = (byte)((int)Instance | (int)Source | (int)Type | (int)Mode);
            return new List<byte> { qualifier, (byte)(Code >> 8), (byte)(Code & 0xFF) };
        }
    }
}
