namespace com.galnoria.iqFirmwareUpdate.Shared.Configuration
{
    /// <summary>
    /// Connection settings of the gadget; the settings dialog edits a Clone of it.
    /// </summary>
    public class GadgetConnectionConfiguration : IGadgetConnectionConfiguration
    {
        /// <summary>
        /// Set from the command line (--emulation).
        /// </summary>
        public static bool IsEmulation { get; set; }

        /// <summary>
        /// Set from the command line (--show-all-versions).
        /// </summary>
        public static bool ShowAllFwVersions { get; set; }

        public CommunicationTypes CommunicationType { get; set; } = CommunicationTypes.SerialPort;

        public SerialConfiguration SerialConfig { get; set; } = new SerialConfiguration();

        public EthernetConfiguration EthernetConfig { get; set; } = new EthernetConfiguration();

        public CommunicationConfiguration CommunicationConfig { get; set; } = new CommunicationConfiguration();

        public byte ToolID { get; set; }

        public string SerialNummer { get; set; } = string.Empty;

        /// <summary>
        /// Deep copy: the parts are copied too.
        /// </summary>
        public object Clone()
        {
            var clone = (GadgetConnectionConfiguration)MemberwiseClone();
            clone.SerialConfig = SerialConfig.Copy();
            clone.EthernetConfig = EthernetConfig.Copy();
            clone.CommunicationConfig = CommunicationConfig.Copy();
            return clone;
        }
    }

    public class SerialConfiguration
    {
        /// <summary>
        /// Set from the command line (--serial-port); a new configuration starts on it.
        /// </summary>
        public static int PreferableSelectedPort { get; set; }

        /// <summary>
        /// COM port number; 0 searches all ports.
        /// </summary>
        public int SelectedPort { get; set; } = PreferableSelectedPort;

        public int InterbyteTimeoutMS { get; set; }

        internal SerialConfiguration Copy() => (SerialConfiguration)MemberwiseClone();
    }

    public class EthernetConfiguration
    {
        public string IpAddress { get; set; } = string.Empty;

        public int IpPort { get; set; }

        internal EthernetConfiguration Copy() => (EthernetConfiguration)MemberwiseClone();
    }

    public class CommunicationConfiguration
    {
        public int CommunnicationTimeoutMS { get; set; } = 1000;

        public int ConnectTimeoutMS { get; set; } = 1000;

        public int ConnectSendRetry { get; set; }

        public int CommunnicationRetry { get; set; }

        public uint StatusUpdateMS { get; set; }

        internal CommunicationConfiguration Copy() => (CommunicationConfiguration)MemberwiseClone();
    }
}
