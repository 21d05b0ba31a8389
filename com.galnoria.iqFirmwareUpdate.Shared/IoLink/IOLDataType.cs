using System.Xml.Serialization;

namespace com.galnoria.iqFirmwareUpdate.Shared.IoLink
{
    /// <summary>
    /// IOL datatypes
    /// </summary>
    public enum IOLDataType
    {
        /// <summary>
        /// xsd:hexbinary[]
        /// datatype of the parameter value, which is represented as hex-array of hexbinary
        /// </summary>
        hexar,
        /// <summary>
        /// xsd:Array
        /// datatype of the parameter value, which is represented as hex-array
        /// </summary>
        arr,
        /// <summary>
        /// xsd:hexBinary
        /// datatype of the parameter value, which is represented as hexadecimal number
        /// </summary>
        hex,
        /// <summary>
        /// xsd:string
        /// datatype of the parameter value, which is represented as text
        /// </summary>
        str,
        /// <summary>
        /// xsd:base64Binary
        /// datatype of the parameter value, which is represented as binary bit-sting
        /// </summary>
        bin,
        /// <summary>
        /// xsd:byte
        /// datatype of the parameter value, which is represented as int signed 8bits value
        /// </summary>
        int8,
        /// <summary>
        /// xsd:unsignedByte
        /// datatype of the parameter value, which is represented as int unsigned 8bits value
        /// </summary>
        uint8,
        /// <summary>
        /// xsd:short
        /// datatype of the parameter value, which is represented as int signed 16bits value
        /// </summary>
        int16,
        /// <summary>
        /// xsd:unsignedShort
        /// datatype of the parameter value, which is represented as int unsigned 16bits value
        /// </summary>
        uint16,
        /// <summary>
        /// xsd:int
        ///  datatype of the parameter value, which is represented as int signed 32bits value
        /// </summary>
        int32,
        /// <summary>
        /// xsd:unsignedInt
        /// datatype of the parameter value, which is represented as int unsigned 32bits value
        /// </summary>
        uint32,
        /// <summary>
        /// xsd:long
        /// datatype of the parameter value, which is represented as int signed 64bits value
        /// </summary>
        int64,
        /// <summary>
        /// xsd:unsignedLong
        /// datatype of the parameter value, which is represented as int unsigned 64bits value
        /// </summary>
        uint64,
        /// <summary>
        /// xsd:boolean
        /// datatype of the parameter value, which is represented as boolean (true/false-value)
        /// </summary>
        Bool
    }
}
