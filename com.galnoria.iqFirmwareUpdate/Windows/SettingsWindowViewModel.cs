/*
 * A bindable editor for a GadgetConnectionConfiguration. The constructor works on the object
 * returned by Clone(), builds the serial port choices and makes itself the window's DataContext.
 * Each property maps one UI field to a member of that working object. It casts the numbers between
 * int and uint and returns early when the value is unchanged, so no event fires. The serial port
 * text is translated both ways: "auto" is port 0, and "COMn" is port n. ConnectToGadget opens a
 * Communicator with the edited settings and switches the gadget's operating mode if it differs.
 * Try2ConnectToGadget runs that through UIAction and reports whether it completed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using iqFirmwareUpdate.Utils;

namespace com.galnoria.iqFirmwareUpdate.Windows
{
    using com.galnoria.iqFirmwareUpdate.Shared.Communication;
    using com.galnoria.iqFirmwareUpdate.Shared.Configuration;
    using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;

    public class SettingsWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The first entry of the port list. Selecting it stores SelectedPort 0, and a stored 0 is
        /// shown as this entry.
        /// </summary>
        public const string SerialPortAutoSelect = "auto";
        private GadgetConnectionConfiguration _connectionConfiguration;

        private CollectionView _serialPortsEntries;
        private Window _attachedWindow;
        /// <summary>
        /// Filled by createSerialPortsList in the constructor from the configured port, before any
        /// binding reads it.
        /// </summary>
        private string _selectedSerialPortString = String.Empty;

        public SettingsWindowViewModel(Window window, GadgetConnectionConfiguration connectionConfiguration)
        {
            // The edits go to the object returned by Clone(), so the caller's instance is only
            // replaced when it reads GetConfiguration back.
            this._connectionConfiguration = (GadgetConnectionConfiguration)connectionConfiguration.Clone();

            // createSerialPortsList reads the configuration to pick the initial selection, so it
            // must run after the clone is assigned.
            _serialPortsEntries = new CollectionView(createSerialPortsList());

            // Becoming the DataContext last means the bindings first read a fully built object.
            window.DataContext = this;
            _attachedWindow = window;
        }


        #region UI visible properties

        public bool IsGadgetConnectionAsSerialPortChecked
        {
            get
            {
                if (_connectionConfiguration.CommunicationType == CommunicationTypes.SerialPort)
                {
                    return true;
                }

                return false;
            }
            set
            {
                // Returns early when the requested checked state already matches the current type.
                // Only this property's change is raised.
                if (value == (_connectionConfiguration.CommunicationType == CommunicationTypes.SerialPort)) return;

                _connectionConfiguration.CommunicationType = CommunicationTypes.SerialPort;

                NotifyPropertyChanged();
            }
        }


        public bool IsGadgetConnectionAsEthernetPortChecked
        {
            get
            {
                if (_connectionConfiguration.CommunicationType == CommunicationTypes.EthernetPort)
                {
                    return true;
                }

                return false;
            }
            set
            {
                if (value == (_connectionConfiguration.CommunicationType == CommunicationTypes.EthernetPort)) return;

                _connectionConfiguration.CommunicationType = CommunicationTypes.EthernetPort;

                NotifyPropertyChanged();
            }
        }


        public string SerialNummerString
        {
            get { return _connectionConfiguration.SerialNummer; }
            set
            {
                if (value == _connectionConfiguration.SerialNummer) return;

                _connectionConfiguration.SerialNummer = value;

                NotifyPropertyChanged();
            }
        }





        public CollectionView SerialPortsEntries
        {
            get
            {
                return _serialPortsEntries;
            }
        }


        public string SelectedSerialPortString
        {
            get
            {
                return _selectedSerialPortString;
            }
            set
            {
                // Returns when the text is unchanged. The brace block that follows is an ordinary
                // scope, not part of the if.
                if (value == _selectedSerialPortString) return;
                {
                    // Case-insensitive, so "AUTO" or "Auto" also selects port 0.
                    if (value.Equals(SerialPortAutoSelect, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _selectedSerialPortString = value;
                        _connectionConfiguration.SerialConfig.SelectedPort = 0;
                    }
                    else
                    {
                        _selectedSerialPortString = value;
                        // Strips "COM" and parses the rest, for example "COM7" gives "7" and port
                        // 7. Replace is case-sensitive, so "com7" fails to parse.
                        if(Int32.TryParse(value.Replace("COM", ""), out int result))
                        {
                            _connectionConfiguration.SerialConfig.SelectedPort = result;
                        }
                        else
                        {
                            // The display text was already assigned above. After this throw,
                            // _selectedSerialPortString holds the new text while SelectedPort
                            // keeps its old number.
                            throw new InvalidProgramException("Cannot convert serial port into integer: " + value);
                        }
                        
                    }


                }

                NotifyPropertyChanged();
            }
        }



        public string EthernetAddressString
        {
            get
            {
                return _connectionConfiguration.EthernetConfig.IpAddress;

            }
            set
            {
                if (value == _connectionConfiguration.EthernetConfig.IpAddress) return;

                _connectionConfiguration.EthernetConfig.IpAddress = value;
                NotifyPropertyChanged();
            }
        }


        public uint EthernetPortInt
        {
            get
            {
                return (uint)_connectionConfiguration.EthernetConfig.IpPort;
            }
            set
            {
                // Comparing uint with int promotes both to long, so the check gives the right
                // answer for every value.
                if (value == _connectionConfiguration.EthernetConfig.IpPort)
                    return;

                _connectionConfiguration.EthernetConfig.IpPort = (int)value;
                NotifyPropertyChanged();
            }
        }




        public uint CommunicationTimeoutInt
        {
            get
            {
                // Read as an int from the configuration and shown as uint. The setter casts it
                // back with (int).
                return (uint)_connectionConfiguration.CommunicationConfig.CommunnicationTimeoutMS;
            }
            set
            {
                if (value == _connectionConfiguration.CommunicationConfig.CommunnicationTimeoutMS)
                    return;

                _connectionConfiguration.CommunicationConfig.CommunnicationTimeoutMS = (int)value;
                NotifyPropertyChanged();
            }
        }


        public uint ConnectTimeoutInt
        {
            get
            {
                return (uint)_connectionConfiguration.CommunicationConfig.ConnectTimeoutMS;
            }
            set
            {
                if (value == _connectionConfiguration.CommunicationConfig.ConnectTimeoutMS)
                    return;

                _connectionConfiguration.CommunicationConfig.ConnectTimeoutMS = (int)value;
                NotifyPropertyChanged();
            }
        }

        public uint ConnectSendRetryInt
        {
            get
            {
                return (uint)_connectionConfiguration.CommunicationConfig.ConnectSendRetry;
            }
            set
            {
                if (value == _connectionConfiguration.CommunicationConfig.ConnectSendRetry)
                    return;

                _connectionConfiguration.CommunicationConfig.ConnectSendRetry = (int)value;
                NotifyPropertyChanged();
            }
        }

        public uint CommunnicationRetryInt
        {
            get
            {
                return (uint)_connectionConfiguration.CommunicationConfig.CommunnicationRetry;
            }
            set
            {
                if (value == _connectionConfiguration.CommunicationConfig.CommunnicationRetry)
                    return;

                _connectionConfiguration.CommunicationConfig.CommunnicationRetry = (int)value;
                NotifyPropertyChanged();
            }
        }




        public uint StatusUpdateMSInt
        {
            get
            {
                // No cast here, unlike the neighbouring properties. The value is passed through as
                // is.
                return _connectionConfiguration.CommunicationConfig.StatusUpdateMS;
            }
            set
            {
                if (value == _connectionConfiguration.CommunicationConfig.StatusUpdateMS) return;

                _connectionConfiguration.CommunicationConfig.StatusUpdateMS = value;
                NotifyPropertyChanged();
            }
        }



        public uint InterbyteTimeoutMSInt
        {
            get
            {
                return (uint)_connectionConfiguration.SerialConfig.InterbyteTimeoutMS;
            }
            set
            {
                if (value == _connectionConfiguration.SerialConfig.InterbyteTimeoutMS) return;

                _connectionConfiguration.SerialConfig.InterbyteTimeoutMS = (int)value;
                NotifyPropertyChanged();
            }
        }


        #endregion




        /// <summary>
        /// Returns the live working object, not a copy. Later edits through the bindings still
        /// change what the caller holds.
        /// </summary>
        public GadgetConnectionConfiguration GetConfiguration()
        {
            return _connectionConfiguration;
        }

        /// <summary>
        /// Refreshes every binding at once by raising PropertyChanged with an empty name.
        /// </summary>
        public void ChangeConnectionType(CommunicationTypes connectionType)
        {
            NotifyPropertyChanged("");
        }

        /// <summary>
        /// Connects with the edited configuration, puts the gadget in requestedMode when it runs in
        /// another one, and releases the connection.
        /// </summary>
        public void ConnectToGadget(IQGadgetOperatingMode requestedMode)
        {
            // The using block disposes the Communicator on leaving, even when the mode write
            // throws.
            using (var communicator = new Communicator(_connectionConfiguration))
            {
                if (communicator.CurrentMode != requestedMode)
                {
                    // Writes one byte, the requested mode's enum value, to the operating-mode
                    // parameter. Nothing is written when the gadget already runs in that mode.
                    communicator.ProtocolCommunicator.writeIQCommPar(IQPar.IQParIQIOperMode, new List<byte> { (byte)requestedMode });
                }
            }
        }


        public bool Try2ConnectToGadget(IQGadgetOperatingMode requestedMode)
        {
            bool connected = false;
            // connected is assigned inside the lambda after ConnectToGadget returns, so a throw
            // there skips the assignment. The return value relies on UIAction having run the
            // lambda before it returns.
            _attachedWindow.UIAction("Cannot connect to the gadget", () =>
            {
                ConnectToGadget(requestedMode);
                connected = true;
            });
            return connected;
        }


        #region Helper methods

        private List<string> createSerialPortsList()
        {

            // A stored port 0 is shown as the "auto" entry. Any other number n is shown as "COMn",
            // for example 3 becomes "COM3".
            if (_connectionConfiguration.SerialConfig.SelectedPort == 0)
            {
                _selectedSerialPortString = SerialPortAutoSelect;
            }
            else
            {
                _selectedSerialPortString = String.Format("COM{0}", _connectionConfiguration.SerialConfig.SelectedPort);
            }


            string[] serialPort = SerialPort.GetPortNames();

            List<String> ports = new List<String>(serialPort);


            // Sorts by number when both names are COM plus digits, so "COM10" follows "COM9"
            // rather than falling between "COM1" and "COM2" as plain string order would.
            ports.Sort(delegate (string portA, string portB) {
                if(Int32.TryParse(portA.Replace("COM", ""), out int portNummerA ) && Int32.TryParse(portB.Replace("COM", ""), out int portNummerB))
                {
                    return portNummerA.CompareTo(portNummerB);
                }
                else
                {
                    // If either name does not parse, the two names are compared as strings
                    // instead.
                    return portA.CompareTo(portB);
                }


            });

            List<String> result = new List<string>();

            // "auto" is always first, ahead of the sorted ports, and it is present even when no
            // ports are found.
            result.Add(SerialPortAutoSelect);

            foreach (string port in ports)
            {
                result.Add(port);
            }

            return result;
        }



        #endregion


        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // The event is null when nothing is subscribed. The check avoids a
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion



    }
}
