using System.ComponentModel.Design;
using System.Xml.Serialization;
using System;

namespace com.galnoria.iqFirmwareUpdate.Shared.Configuration
{
    /// <summary>
    /// Think about any non-IOLink Gadget as generic communication device
    /// </summary>
    [XmlRoot]
    public interface IGadgetConnectionConfiguration: ICloneable
    {
        /// <summary>
        /// Type of the port to be used
        /// </summary>
        [XmlElement]
        CommunicationTypes CommunicationType { get; set; }

        /// <summary>
        /// Serial port parameters
        /// </summary>
        [XmlElement]
        SerialConfiguration SerialConfig { get; set; }

        /// <summary>
        /// UDP/TCP port parameters
        /// </summary>
        [XmlElement]
        EthernetConfiguration EthernetConfig { get; set; }

        /// <summary>
        /// Common communication parameters
        /// </summary>
        [XmlElement]
        CommunicationConfiguration CommunicationConfig { get; set; }

        /// <summary>
        /// Tool ID for the IQ2Gadget
        /// </summary>
        [XmlElement]
        byte ToolID { get; set; }
    }
}
