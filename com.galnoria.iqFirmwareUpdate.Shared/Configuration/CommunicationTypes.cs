using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace com.galnoria.iqFirmwareUpdate.Shared.Configuration
{
    /// <summary>
    /// Enumerates the supported communication types
    /// </summary>
    [XmlRoot]
    public enum CommunicationTypes
    {
        /// <summary>
        /// Communiction over serial port
        /// </summary>
        [EnumMember]
        SerialPort = 0,

        /// <summary>
        /// Communication over ethernet port
        /// </summary>
        [EnumMember]
        EthernetPort = 1,
    }
}
