/*
 * Holds a gadget's product description: hardware and firmware versions, serial number, interface
 * and role flags, a two-character software variant and a trigger flag. It converts this to and
 * from the byte layout of the product-info parameter. Every property setter calls UpdateView,
 * which raises PropertyChanged for the whole set of displayed names, so bound views refresh
 * whatever changed. FromBytes shortens the list it is given as it parses it. FirmwareVersion is
 * not part of the byte layout and must be set separately.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using com.galnoria.iqFirmwareUpdate.Shared.IoLink;
using com.galnoria.iqFirmwareUpdate.Shared.Utils;

namespace com.galnoria.iqFirmwareUpdate.Shared.DataTypes
{
    public class IQProductInfo : INotifyPropertyChanged
    {
        #region members
        private bool _hasEthernet;
        private bool _hasRS232;
        private bool _hasTrigger;
        private bool _hasUSB;
        private bool _isEMCTester;
        private bool _isGenericDevice;
        private bool _isIOLMaster;
        private bool _isIOLMonitor;
        private ulong _serialNumber;
        /// <summary>
        /// Both versions start as default objects, so the getters return non-null values before any
        /// parse.
        /// </summary>
        private IQVersion _hardwareVersion = new IQVersion();
        private IQVersion _firmwareVersion = new IQVersion();
        /// <summary>
        /// Defaults to two ASCII '0' characters, so SoftwareVariant reads "00".
        /// </summary>
        private byte[] _softwareVariant = new byte[2] { 0x30, 0x30 };
        #endregion
        public IQProductInfo() { }
        /// <summary>
        /// Parses at once. The passed list loses its first 18 bytes, so callers should not expect
        /// it unchanged.
        /// </summary>
        public IQProductInfo(List<byte> bytes)
        {
            FromBytes(bytes);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region properties
        public IQVersion HardwareVersion
        {
            get { return _hardwareVersion; }
            set { _hardwareVersion = value; UpdateView(); }
        }

        public IQVersion FirmwareVersion
        {
            get { return _firmwareVersion; }
            set { _firmwareVersion = value; UpdateView(); }
        }

        public bool HasEthernet
        {
            get { return _hasEthernet; }
            set { _hasEthernet = value; UpdateView(); }
        }

        public bool HasRS232
        {
            get { return _hasRS232; }
            set { _hasRS232 = value; UpdateView(); }
        }

        public bool HasTrigger
        {
            get { return _hasTrigger; }
            set { _hasTrigger = value; UpdateView(); }
        }

        public bool HasUSB
        {
            get { return _hasUSB; }
            set { _hasUSB = value; UpdateView(); }
        }

        public bool IsEMCTester
        {
            get { return _isEMCTester; }
            set { _isEMCTester = value; UpdateView(); }
        }

        public bool IsGenericDevice
        {
            get { return _isGenericDevice; }
            set { _isGenericDevice = value; UpdateView(); }
        }

        public bool IsIOLMaster
        {
            get { return _isIOLMaster; }
            set { _isIOLMaster = value; UpdateView(); }
        }

        public bool IsIOLMonitor
        {
            get { return _isIOLMonitor; }
            set { _isIOLMonitor = value; UpdateView(); }
        }

        public string SerialNumber
        {
            get { return _serialNumber.ToString(); }
            // UInt64.Parse throws for text that is not a non-negative integer within range, such
            // as "-1". When it throws, the stored serial number and the views are left unchanged.
            set { _serialNumber = UInt64.Parse(value); UpdateView(); }
        }

        public ulong SerialNumberInt
        {
            get { return _serialNumber; }
        }

        public string SoftwareVariant
        {
            get { return Encoding.ASCII.GetString(_softwareVariant); }
            set {
                // An empty string resets the variant to "00". Any other value must be exactly 2
                // characters or a FormatException is thrown. Non-ASCII characters are stored as
                // '?' by Encoding.ASCII.
                if (value == "") _softwareVariant = Encoding.ASCII.GetBytes("00");
                else
                {
                    if (value.Length != 2)
                        throw new FormatException("Wrong software variant length");
                    _softwareVariant = Encoding.ASCII.GetBytes(value);
                }
                UpdateView();
            }
        }
        #endregion
        #region enumerations
        /// <summary>
        /// Flag in the customer-specific byte; only Trigger is read and written.
        /// </summary>
        public enum CustomerSpecific
        {
            Empty = 0x00,
            Trigger = 0x01
        }

        /// <summary>
        /// Bits of the 16-bit mode word. FromBytes and ToBytes use only RS232, USB, Ethernet,
        /// Master, Device, Monitor and EMC; the other bits are ignored.
        /// </summary>
        public enum SupportedMode
        {
            Empty  = 0x00,
            RS232  = 0x01,
            USB  = 0x02,
            Ethernet  = 0x04,
            Reserved3  = 0x08,
            Master = 0x10,
            Device = 0x20,
            Monitor = 0x40,
            TGA = 0x80,
            FD = 0x100,
            EMC = 0x200,
            Reserved11 = 0x400,
            Reserved12 = 0x800,
        }
        #endregion
        #region public methods
        /// <summary>
        /// Needs at least 23 bytes: 2 for the version, 8 for the serial number and 8 unparsed
        /// bytes. These are followed by the 2-byte mode word, the 2-byte software variant and the
        /// customer-specific byte.
        /// </summary>
        public virtual void FromBytes(IList<byte> bytes)
        {
            _hardwareVersion = new IQVersion(bytes, 2);
            // Subtracting 0x30 turns ASCII digit bytes into numbers, so 0x31 becomes 1; ToBytes
            // adds it back.
            _hardwareVersion.Major -= 0x30;
            _hardwareVersion.Minor -= 0x30;
            bytes.RemoveRange(0, 2);
            _serialNumber = BitConverter.ToUInt64(bytes.GetRange(0, 8).Reverse().ToArray(), 0);
            // Drops the 8 serial bytes plus the 8 bytes after them, which are not parsed; ToBytes
            // writes filler in their place.
            bytes.RemoveRange(0, 16);
            // The mode word is read low byte first. For example, bytes 14 02 give 0x0214, which
            // sets Ethernet (0x04), Master (0x10) and EMC (0x200).
            UInt16 mode = bytes[0];
            mode |= (UInt16) (bytes[1] << 8);
            _hasRS232 = (mode & (UInt16)SupportedMode.RS232) != 0;
            _hasUSB = (mode & (UInt16)SupportedMode.USB) != 0;
            _hasEthernet = (mode & (UInt16)SupportedMode.Ethernet) != 0;
            _isIOLMaster = (mode & (UInt16)SupportedMode.Master) != 0;
            _isGenericDevice = (mode & (UInt16)SupportedMode.Device) != 0;
            _isIOLMonitor = (mode & (UInt16)SupportedMode.Monitor) != 0;
            _isEMCTester = (mode & (UInt16)SupportedMode.EMC) != 0;
            // After the mode word, offsets 2 and 3 hold the software variant and offset 4 holds
            // the customer-specific byte.
            _softwareVariant = bytes.GetRange(2, 2).ToArray();
            byte cspec = bytes[4];
            _hasTrigger = (cspec & (byte)CustomerSpecific.Trigger) != 0;

        }

        public virtual List<byte> ToBytes()
        {
            List<byte> result = new List<byte>();
            // Adds 0x30 back, so version 1.2 is written as the bytes 0x31 0x32.
            result.AddRange(new[] { (byte)(_hardwareVersion.Major + 0x30), (byte)(_hardwareVersion.Minor + 0x30) });
            // Reversing the BitConverter output gives the big-endian order FromBytes expects on a
            // little-endian host. For example, 300 is written as 00 00 00 00 00 00 01 2C.
            result.AddRange(BitConverter.GetBytes(_serialNumber).Reverse());
            // Fills the 8 bytes that FromBytes skips after the serial number.
            result.AddRange(IOLDataTypeExtensions.CreateEmptyByteArray(8, 0));
            UInt16 mode = (UInt16)(((HasRS232) ?  (UInt16)SupportedMode.RS232: (UInt16)SupportedMode.Empty) |
                                   ((HasUSB) ? (UInt16)SupportedMode.USB : (UInt16)SupportedMode.Empty) |
                                   ((HasEthernet) ? (UInt16)SupportedMode.Ethernet : (UInt16)SupportedMode.Empty) |
                                   ((IsIOLMaster) ? (UInt16)SupportedMode.Master : (UInt16)SupportedMode.Empty) |
                                   ((IsIOLMonitor) ? (UInt16)SupportedMode.Monitor : (UInt16)SupportedMode.Empty) |
                                   ((IsGenericDevice) ? (UInt16)SupportedMode.Device : (UInt16)SupportedMode.Empty) |
                                   ((IsEMCTester) ? (UInt16)SupportedMode.EMC : 0 ));
            result.AddRange(mode.AsByteList());
            result.AddRange(_softwareVariant);

            byte cspec = (byte)((HasTrigger) ? CustomerSpecific.Trigger : CustomerSpecific.Empty);
            result.Add(cspec);
            // Trailing byte after the customer-specific byte; FromBytes does not read it.
            result.Add(0);
            return result;
        }


        /// <summary>
        /// Raises PropertyChanged once for each listed name, so a single setter call makes bound
        /// views reread every field.
        /// </summary>
        public virtual void UpdateView()
        {
            OnPropertyChanged("HardwareVersion");
            OnPropertyChanged("SerialNumber");
            OnPropertyChanged("SoftwareVariant");
            OnPropertyChanged("MonitorApplicationVersion");
            OnPropertyChanged("HasRS232");
            OnPropertyChanged("HasUSB");
            OnPropertyChanged("HasEthernet");
            OnPropertyChanged("HasTrigger");
            OnPropertyChanged("IsIOLMaster");
            OnPropertyChanged("IsGenericDevice");
            OnPropertyChanged("IsIOLMonitor");
            OnPropertyChanged("IsEMCTester");
            OnPropertyChanged("FirmwareVersion");
        }
        #endregion
        #region helpers
        protected void OnPropertyChanged(string name)
        {
            // The null-conditional call does nothing when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
