/*
 * Backs the firmware update window, using firmware files loaded once and grouped by device
 * identity. ConnectToGadget toggles the connection: connecting picks a communicator from the
 * identity the device reports, or an emulator, and then CheckUpdateCompability fills the version
 * list; disconnecting disposes the communicator. ExecuteUpdate finds the file whose version string
 * matches the selection and runs the update, clearing IsUpdateNotInProgress around it. Most
 * displayed properties are derived from _deviceCommunicator, so connection changes are announced
 * with an empty property name. Static GadgetConnectionConfiguration flags switch every lookup to
 * emulation paths.
 */
using System;
using System.CommandLine.Invocation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using com.galnoria.iqFirmwareUpdate.MasterEmulator;
using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.iqLink;
using com.galnoria.iqFirmwareUpdate.Shared.Configuration;
using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using System.Windows;
using System.Runtime.CompilerServices;
using iqFirmwareUpdate.Utils;
using com.galnoria.iqFirmwareUpdate.iqInterface;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;

namespace com.galnoria.iqFirmwareUpdate
{
	public class FirmwareUpdateMainWindowViewModel : INotifyPropertyChanged
	{
		private const string NOT_CONNECTED_STRING = "Not connected";

		/// <summary>
		/// Filled once in the constructor and never replaced.
		/// </summary>
		private Dictionary<Iq2GadgetIdentity, List<FirmwareFile>> _firmwareDataDictionary;

		public GadgetConnectionConfiguration GadgetConnectionConfig { get; set; } = new GadgetConnectionConfiguration { ToolID = 1 };

		private CollectionView _firmwareFileEntries;

		public string BinBootloaderVersionString { get; private set; } = NOT_CONNECTED_STRING;
		public string BinFirmwareVersionString { get; private set; } = NOT_CONNECTED_STRING;

		private string _selectedFirmwareFileString = string.Empty;

		protected Window _attachedWindow;

		/// <summary>
		/// Null means disconnected; IsConnected, IsInBootloader and the status text all derive from
		/// it.
		/// </summary>
		private IDeviceCommunicator _deviceCommunicator;

		private bool _isUpdateNotInProgress = true;
		private int _progressValue;
		private double _progressValueTaskBar;

		public FirmwareUpdateMainWindowViewModel(Window window)
		{
			_attachedWindow = window;
			_firmwareDataDictionary = Files.Loader.LoadBinaryFiles();
		}

		public void ConnectToGadget()
		{
			if (!IsConnected)
			{
				_attachedWindow.UIAction("Cannot connect to iqMaster", () =>
				{
					if (!GadgetConnectionConfiguration.IsEmulation)
					{
						Communicator communicator = new Communicator(GadgetConnectionConfig);

						// Interface revisions R0/R1 and link variants G02/G05 get their own
						// communicator. Any other identity disposes the raw communicator and
						// throws.
						switch (communicator.DeviceIdentity)
						{
							case Iq2GadgetIdentity.iqInterfaceR0:
							case Iq2GadgetIdentity.iqInterfaceR1:
								_deviceCommunicator = new iqInterfaceCommunicator(communicator);
								break;
							case Iq2GadgetIdentity.iqLinkG02:
							case Iq2GadgetIdentity.iqLinkG05:
								_deviceCommunicator = new iqLinkCommunicator(communicator);
								break;
							default:
								_deviceCommunicator?.Dispose();
								communicator.Dispose();
								throw new NotSupportedException($"Device {communicator.DeviceIdentity} is not supportted");
						}
					}
					else
					{
						// Emulation flattens every device's files into one list.
						var firmwareFiles = _firmwareDataDictionary.Values.ToList();
						_deviceCommunicator = new EmulatorCommunicator(firmwareFiles.SelectMany(item => item).ToList());
					}

					CheckUpdateCompability();
				});
			}
			else
			{
				_attachedWindow.UIAction("Cannot disconnect from iqMaster", () =>
				{
					_deviceCommunicator?.Dispose();
					_deviceCommunicator = null;
				});
			}

			// An empty name signals WPF that all properties changed, which covers derived
			// properties that raise no notification of their own.
			OnPropertyChanged("");
		}

		public void ExecuteUpdate(IOperationProgress progress)
		{
			if (_deviceCommunicator == null)
				throw new InvalidProgramException("Device is not connected");

			FirmwareFile firmwareFile;

			if (!GadgetConnectionConfiguration.IsEmulation)
			{
				// First throws if no version string equals the selection, for example while the
				// selection is still empty. The indexer throws for an identity with no files.
				firmwareFile = _firmwareDataDictionary[_deviceCommunicator.DeviceIdentity].First(item =>
				 item.ApplicationVersion.ToString().Equals(_selectedFirmwareFileString)
			 );
			}
			else
			{
				// Emulation ignores the selection and takes the first file of the first list the
				// dictionary enumerates.
				firmwareFile = _firmwareDataDictionary.Values.ToList()[0][0];
			}

			IsUpdateNotInProgress = false;

			try
			{
				_deviceCommunicator.ExecuteUpdate(progress, firmwareFile);
			}
			finally
			{
				// Restored even when the update throws, so IsUpdatePossible can become true again.
				IsUpdateNotInProgress = true;
			}
		}

		public void CheckUpdateCompability()
		{
			// Same serial checks as IsUpdatePossible: missing, blank or numerically zero serial
			// numbers are rejected.
			if (_deviceCommunicator?.ProductInfo == null || string.IsNullOrWhiteSpace(_deviceCommunicator.ProductInfo.SerialNumber) || _deviceCommunicator.ProductInfo.SerialNumberInt == 0)
				throw new Exception("Invalid serial nummer: " + _deviceCommunicator?.ProductInfo?.SerialNumber);

			var firmwareFileList = GetFirmwareFileList(_deviceCommunicator.DeviceIdentity);
			// Sorts newest first, because x gets -1 whenever it is greater and 0 when equal. For
			// example, 1.0, 2.1, 2.0 become 2.1, 2.0, 1.0.
			firmwareFileList.Sort((x, y) => { return x.ApplicationVersion.IsEqual(y.ApplicationVersion) ? 0 : x.ApplicationVersion.IsEqualOrGreater(y.ApplicationVersion) ? -1 : 1; });

			var firmwareFileStringList = new List<string>();
			if (GadgetConnectionConfiguration.ShowAllFwVersions)
			{
				foreach (var item in firmwareFileList)
				{
					firmwareFileStringList.Add(item.ApplicationVersion.ToString());
				}
			}
			else
			{
				// Without ShowAllFwVersions, only the newest version is offered; an empty list
				// makes index 0 throw.
				firmwareFileStringList.Add(firmwareFileList[0].ApplicationVersion.ToString());
			}

			Application.Current.Dispatcher.Invoke(() =>
			{
				// The view is created and announced through the dispatcher, so WPF receives it on
				// the UI thread.
				_firmwareFileEntries = new CollectionView(firmwareFileStringList);
				OnPropertyChanged("FirmwareFileEntries");
			});
		}

		public List<FirmwareFile> GetFirmwareFileList(Iq2GadgetIdentity identity)
		{
			if (GadgetConnectionConfiguration.IsEmulation)
			{
				var files = _firmwareDataDictionary.Values.ToList();

				return files.SelectMany(item => item).ToList();
			}

			// Returns the stored list itself, so the Sort in CheckUpdateCompability reorders the
			// dictionary's list in place.
			return _firmwareDataDictionary[identity];
		}

		public void RaiseUiUpdate()
		{
			OnPropertyChanged("");
		}

		public bool IsConnected
		{
			get
			{
				if (_deviceCommunicator == null)
				{
					return false;
				}
				return true;
			}
		}
		public bool IsNotConnected => !IsConnected;

		public string ConnectedTextString
		{
			get
			{
				if (!IsConnected)
				{
					return NOT_CONNECTED_STRING;
				}

				// Identities R0 and R1 display as "CDSU"; every other identity displays as
				// "iqLink".
				string product = _deviceCommunicator?.DeviceIdentity == Iq2GadgetIdentity.iqInterfaceR0 || _deviceCommunicator?.DeviceIdentity == Iq2GadgetIdentity.iqInterfaceR1 ? "CDSU" : "iqLink";
				// A null SwVersion is treated as bootloader mode, the same test IsInBootloader
				// uses.
				return $"ID:{product}; FW:{_deviceCommunicator?.SwVersion?.ToString() ?? "Device in bootloader mode"}; SN:{_deviceCommunicator?.ProductInfo?.SerialNumber};";
			}
		}

		public bool IsInBootloader
		{
			get
			{
				if (!IsConnected)
				{
					// Throws rather than returning false, so callers must check IsConnected first.
					throw new Exception("Device is not connected");
				}
				return (_deviceCommunicator?.SwVersion == null);
			}
		}

		public bool IsUpdatePossible
		{
			get
			{
				// False during an update or without a usable serial number.
				if (!_isUpdateNotInProgress || _deviceCommunicator?.ProductInfo == null || string.IsNullOrWhiteSpace(_deviceCommunicator.ProductInfo.SerialNumber) || _deviceCommunicator.ProductInfo.SerialNumberInt == 0)
					return false;

				return true;
			}
		}

		public bool IsUpdateNotInProgress
		{
			get { return _isUpdateNotInProgress; }
			private set
			{
				if (value != _isUpdateNotInProgress)
				{
					_isUpdateNotInProgress = value;
					OnPropertyChanged(nameof(IsUpdateNotInProgress));
					// IsUpdatePossible reads _isUpdateNotInProgress, so it is re-announced too.
					OnPropertyChanged(nameof(IsUpdatePossible));
				}
			}
		}

		public CollectionView FirmwareFileEntries => _firmwareFileEntries;

		public string SelectedFirmwareFileString
		{
			get { return _selectedFirmwareFileString; }
			set
			{
				if (value != _selectedFirmwareFileString)
				{
					_selectedFirmwareFileString = value;
					OnPropertyChanged(nameof(SelectedFirmwareFileString));
				}
			}
		}

		public int ProgressValue
		{
			get { return _progressValue; }
			set
			{
				if (value != _progressValue)
				{
					_progressValue = value;
					OnPropertyChanged(nameof(ProgressValue));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public double ProgressValueTaskBar
		{
			get { return _progressValueTaskBar; }
			set
			{
				if (value != _progressValueTaskBar)
				{
					_progressValueTaskBar = value;
					OnPropertyChanged(nameof(ProgressValueTaskBar));
				}
			}
		}

		/// <summary>
		/// CallerMemberName supplies the calling property's name; null or "" refreshes every
		/// binding.
		/// </summary>
		public void OnPropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
