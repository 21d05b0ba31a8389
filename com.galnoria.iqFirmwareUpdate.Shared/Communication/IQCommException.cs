using System;
using System.Collections.Generic;

namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{
    /// <summary>
    /// Failure of the framed protocol; ErrCode is the gadget's error code, 0 when it sent none.
    /// </summary>
    public class IQCommException : Exception
    {
        public IQCommException(string message) : base(message)
        {
        }

        public IQCommException(UInt16 errCode, string message) : base(message)
        {
            ErrCode = errCode;
        }

        public UInt16 ErrCode { get; }
    }

    /// <summary>
    /// Error codes of a negative reply from the gadget.
    /// </summary>
    public static class IQCommErrorCodes
    {
        public static readonly Dictionary<UInt16, string> description = new Dictionary<UInt16, string>
        {
            { 0x1205, "illegal IQ command data" },
            { 0x1206, "channel not supported" },
            { 0x1501, "IQ parameter not supported" },
        };
    }
}
