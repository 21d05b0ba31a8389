/*
 * A base view model that keeps the connected gadget's id and operating mode and exposes them as
 * display strings and boolean flags for binding. AutoDetect and ReservedID are the sentinels for
 * "no gadget connected". The disconnect handler resets the mode, the id and most text properties
 * to "Not connected". Change notification is coarse. The connect, disconnect and RaiseUiUpdate
 * paths each raise PropertyChanged with an empty name, which WPF treats as "all properties
 * changed". The text setters themselves raise nothing, so new values only reach the UI after one
 * of those calls.
 */
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows; 

namespace com.galnoria.iqFirmwareUpdate.ViewModel
{


    /// <summary>
    /// Base class for all view models
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        protected const string NotConnectedString = "Not connected";

        /// <summary>
        /// AutoDetect here means not connected. ConnectedModeString and GadgetManager_Disconnected
        /// both rely on this sentinel.
        /// </summary>
        protected IQGadgetOperatingMode _connectedMode = IQGadgetOperatingMode.AutoDetect;
        /// <summary>
        /// ReservedID means no gadget. With it, IsIqInterface and IsIqLink both return false.
        /// </summary>
        protected IQGadgetID _connectedGadgetId = IQGadgetID.ReservedID;

        /// <summary>
        /// Set by the constructor and replaceable through AttachWindow, so derived classes can
        /// rebind to another window.
        /// </summary>
        protected Window _attachedWindow;


        protected const string LoadingString = "Loading";


        /// <summary>
        /// AutoDetect shows as "Not connected"; any other mode shows its enum name.
        /// </summary>
        public string ConnectedModeString
        {
            get
            {
                // For example, with the mode at IOLMaster the property returns "IOLMaster"; with
                // AutoDetect it returns "Not connected".
                if (IQGadgetOperatingMode.AutoDetect == _connectedMode)
                    return NotConnectedString;

                return _connectedMode.ToString();
            }
        }



        public bool IsIqInterface
        {
            get
            {
                if (IQGadgetID.IQInterface == _connectedGadgetId)
                    return true;

                return false;
            }
        }

        public bool IsIqLink
        {
            get
            {
                if (IQGadgetID.IQLink == _connectedGadgetId)
                    return true;

                return false;
            }
        }

        public bool IsConnectedAsMaster
        {
            get
            {
                if (_connectedMode == IQGadgetOperatingMode.IOLMaster)
                    return true;

                return false;
            }
        }

        public bool IsConnectedAsGenericDevice
        {
            get
            {
                if (_connectedMode == IQGadgetOperatingMode.GenericDevice)
                    return true;

                return false;
            }
        }

        public bool IsConnectedAsMonitor
        {
            get
            {
                if (_connectedMode == IQGadgetOperatingMode.IOLMonitor)
                    return true;

                return false;
            }
        }




        /// <summary>
        /// The text properties start as "Not connected" and have no change notification of their
        /// own. Refresh them with an empty-name notification.
        /// </summary>
        public String ConnectedDeviceString { get; private set; } = NotConnectedString;


        /// <summary>
        /// Unlike its neighbours, this setter is public, so code outside the class can also write
        /// the serial number.
        /// </summary>
        public String SerialNumberString { get; set; } = NotConnectedString;

        public String BootloaderVersionString { get; private set; } = NotConnectedString;

        public String FirmwareVersionString { get; private set; } = NotConnectedString;

        public String MasterStackVersionString { get; private set; } = NotConnectedString;

        public String GenericDeviceStackVersionString { get; private set; } = NotConnectedString;

        public String MonitorFirmwareVersionStringString { get; private set; } = NotConnectedString;



        public ViewModelBase(Window window)
        {
            _attachedWindow = window;
        }


        public void AttachWindow(Window attachedWindow)
        {
            _attachedWindow = attachedWindow;
        }


        /// <summary>
        /// Resets id and mode first, so the flag properties read false and ConnectedModeString
        /// reads "Not connected" when the refresh below fires.
        /// </summary>
        protected virtual void GadgetManager_Disconnected()
        {
            _connectedGadgetId = IQGadgetID.ReservedID;
            _connectedMode = IQGadgetOperatingMode.AutoDetect;

            ConnectedDeviceString = NotConnectedString;
            SerialNumberString = NotConnectedString;
            BootloaderVersionString = NotConnectedString;
            FirmwareVersionString = NotConnectedString;
            MasterStackVersionString = NotConnectedString;
            MonitorFirmwareVersionStringString = NotConnectedString;


            // An empty property name makes WPF re-read every binding on this object in one event.
            NotifyPropertyChanged("");
        }

        protected virtual void GadgetManager_Connected()
        {
            // Only raises the refresh. Any connect-time values must already be stored before this
            // runs, or the UI shows the old ones.
            NotifyPropertyChanged("");
        }


        /// <summary>
        /// Lets outside code force all bindings to re-read after changing fields that raise no
        /// notification of their own.
        /// </summary>
        public void RaiseUiUpdate()
        {
            NotifyPropertyChanged("");
        }


        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // The event is null while no binding has subscribed, so the check keeps the raise from
            // throwing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
