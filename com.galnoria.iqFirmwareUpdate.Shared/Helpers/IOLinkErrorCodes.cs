/*
 * Maps IO-Link ISDU error codes to text. Every listed code has high byte 0x80 and a low byte
 * naming the cause, such as 0x8011 for an index the device does not have.
 */
using System;
using System.Collections.Generic;

namespace com.galnoria.iqFirmwareUpdate.Shared.Helpers
{
    /// <summary>
    /// ISDU error codes of the IO-Link specification.
    /// </summary>
    public static class IOLinkErrorCodes
    {
        public static readonly Dictionary<UInt16, string> description = new Dictionary<UInt16, string>
        {
            { 0x8000, "Device application error - no details" },
            { 0x8011, "Index not available" },
            { 0x8012, "Subindex not available" },
            { 0x8020, "Service temporarily not available" },
            { 0x8021, "Service temporarily not available - local control" },
            { 0x8022, "Service temporarily not available - device control" },
            { 0x8023, "Access denied" },
            { 0x8030, "Parameter value out of range" },
            { 0x8031, "Parameter value above limit" },
            { 0x8032, "Parameter value below limit" },
            { 0x8033, "Parameter length overrun" },
            { 0x8034, "Parameter length underrun" },
            { 0x8035, "Function not available" },
            { 0x8036, "Function temporarily unavailable" },
            { 0x8040, "Invalid parameter set" },
            { 0x8041, "Inconsistent parameter set" },
            { 0x8082, "Application not ready" },
        };
    }
}
