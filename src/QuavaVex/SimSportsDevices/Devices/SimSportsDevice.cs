/*
 * Keeps the shared state of a simulator device reached through Win32 HID handles, WinUSB or a CAN
 * link behind a wheelbase, and runs its start-up and teardown. Each constructor stores the path,
 * derives a hash id from it and records the connection type. Initialize runs one background
 * sequence: an optional setup hook, a wait for firmware updates and the update manager, a
 * device-info request, the PreInitialize hook and a wait for the communicator queue to drain. It
 * then checks the firmware and either stops early or runs PostInitialize. Failures discard the
 * instance, which removes it from GlobalDeviceManager by hash id and disposes it on another task.
 */
using QuavaVex.Services;
using QuavaVex.Services.DAO;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices.Manager;
using QuavaVex.SimSportsDevices.Devices.Wheel;
using Assets.Race_Hub_Scripts.SimSportsDevices;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions;
using Microsoft.Win32.SafeHandles;
using MadWizard.WinUSBNet;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using QuavaVex.Services.USBHandler;
using Race_Hub_Scripts.Events;
using System.Threading;

namespace QuavaVex.SimSportsDevices.Devices
{
	public abstract class SimSportsDevice : ISimSportsDevice, IDisposable
	{
		private string USBPath;
		/// <summary>
		/// Key used by DiscardDeviceInstance to remove this device from GlobalDeviceManager; set
		/// once from the path hash in every constructor.
		/// </summary>
		private int hashId;
		private USBDevice UsbDevice;
		private PidVidHolder pidVidHolder;

		/// <summary>
		/// Static, so one list is shared by every device instance of every subclass.
		/// </summary>
		protected static List<int> GamepadCollectionNumbers { get; } = new List<int>();

		public bool connected;
		private Color rgb;

		/// <summary>
		/// Communications
		/// </summary>
		protected DeviceUsbCommunicator deviceCommunicator;
		protected ICommunicationService communicationService;

		public string SerialNumber { get; protected set; } = string.Empty;

		public bool disposed = false;

		public bool disposeRunning = false;

		public bool initializingCurrently = false;

		public bool AwaitingFirmwareDataAfterUpdate = false;

		/// <summary>
		/// Each handle is closed and disposed in Dispose(true).
		/// </summary>
		protected Dictionary<int, SafeFileHandle> GamepadCollectionHandles { get; set; } = new Dictionary<int, SafeFileHandle>();

		public int inputDeviceId;

		/// <summary>
		/// Copies the caller's entries into this instance's own dictionary, so later changes to the
		/// caller's dictionary do not reach it; a null dictionary means no gamepad collections.
		/// </summary>
		public SimSportsDevice(string USBPath, SafeFileHandle writeHandle, SafeFileHandle readHandle, uint hidReportId = 1, Dictionary<int, SafeFileHandle> gamepadCollectionHandles = null)
		{
			connected = true;
			this.USBPath = USBPath;
			// A null path makes GetHashCode throw here, as in the other constructors, so a
			// constructed device always has a non-null path.
			hashId = USBPath.GetHashCode();
			UsbConnectionType = SimDeviceUsbConnectionType.Win32;

			if (gamepadCollectionHandles != null)
			{
				foreach (var entry in gamepadCollectionHandles)
				{
					GamepadCollectionHandles.Add(entry.Key, entry.Value);
				}
			}
		}

		public SimSportsDevice(USBDevice usbDevice, PidVidHolder pidVidHolder, string usbPath)
		{
			connected = true;
			USBPath = usbPath;
			hashId = USBPath.GetHashCode();
			UsbDevice = usbDevice;
			this.pidVidHolder = pidVidHolder;
			UsbConnectionType = SimDeviceUsbConnectionType.WinUsb;
		}

		/// <summary>
		/// Stores the same holder in both fields; the assignment to pidVidHolder compiles only
		/// because CanPidVidHolder is a PidVidHolder, and UsbDevice stays null.
		/// </summary>
		public SimSportsDevice(string usbPath, CanPidVidHolder pidVidHolder)
		{
			connected = true;
			USBPath = usbPath;
			hashId = USBPath.GetHashCode();
			this.pidVidHolder = pidVidHolder;
			CanPidVidHolder = pidVidHolder;
			UsbConnectionType = SimDeviceUsbConnectionType.HiCan;
		}

		public int GetDeviceHashId()
		{
			return hashId;
		}

		public string GetDeviceUSBPath()
		{
			if (USBPath == null) return "";
			return USBPath;
		}

		public virtual bool SetSerialNumber(string serial)
		{
			// Only exactly 10 characters are accepted; on rejection SerialNumber keeps its
			// previous value and only the flag goes false, and a null serial throws.
			if (serial.Length != 10)
			{
				SerialNumberValid = false;
				return false;
			}
			SerialNumber = serial;
			SerialNumberValid = true;
			return true;
		}

		public void ParseFirmwareVersionStruct(USB_FIRMWARE_VERSION_RESP firmwareVersionStruct)
		{
			// The first struct layout carries no bootloader build, so 0 is used for it.
			FirmwareVersion = new VersionBasedFirmwareVersion(firmwareVersionStruct.Version.MAJOR, firmwareVersionStruct.Version.MINOR, firmwareVersionStruct.Version.BUILD);
			BootloaderVersion = new VersionBasedFirmwareVersion(firmwareVersionStruct.BootloaderVersion.MAJOR, firmwareVersionStruct.BootloaderVersion.MINOR, 0);
		}

		public void ParseFirmwareVersionStruct(USB_FIRMWARE_VERSION_RESP_V2 firmwareVersionStruct)
		{
			FirmwareVersion = VersionBasedFirmwareVersion.FromFirmwareVersionStruct(firmwareVersionStruct.FirmwareVersion);
			BootloaderVersion = VersionBasedFirmwareVersion.FromFirmwareVersionStruct(firmwareVersionStruct.BootloaderVersion);
		}

		public void ParseDateBasedFirmwareVersion(string firmwareString)
		{
			// The result is not a VersionBasedFirmwareVersion, so Initialize skips
			// CheckFirmwareVersionState for date-based devices.
			FirmwareVersion = DateBasedFirmwareVersion.FromSTMDateTimeMacro(firmwareString);
		}

		public abstract void CheckFirmwareVersionState();

		/// <summary>
		/// Function to generate the String presented to the user for firmware version
		/// </summary>
		/// <returns></returns>
		public abstract string GetFirmwareString();

		public abstract string GetDeviceName();

		public abstract string GetDeviceUiName();

		public abstract SimSportsDeviceIdentifier GetDeviceIdentifier();

		public abstract List<Enum> GetFirmwareIdentifiers();

		public abstract Color DefaultSolidColor { get; }

		public abstract SimDeviceType GetSupportedDeviceType();

		/// <summary>
		/// Check if a device has leds
		/// </summary>
		/// <returns></returns>
		public abstract bool HasLeds();
		/// <summary>
		/// An expression body fixed at 0 for every device.
		/// </summary>
		public int NUMBER_OF_ANALOG_PINS => 0;

		public CanPidVidHolder CanPidVidHolder { get; }

		public bool SerialNumberValid
		{
			get;
			protected set;
		}

		public IFirmwareVersion FirmwareVersion { get; protected set; }
		public IFirmwareVersion BootloaderVersion { get; protected set; }

		public SimDeviceUsbConnectionType UsbConnectionType { get; private set; }
		public virtual bool SelfUpgradable => false;

		public virtual DeviceUsbCommunicator DeviceCommunicator => deviceCommunicator;

		public bool ReadyToDispose { get; protected set; }
		public event EventHandler<DevicePropertyEventArgs> PropertyChangedEvent;
		public event EventHandler<DeviceFirmwareUpdateStateChangedArgs> UpdateStateChangedEvent;
		public bool Initialized { get; protected set; } = false;

		public List<SimDeviceLed> Leds { get; protected set; }

		public Color RGB
		{
			get
			{
				return rgb;
			}
			set
			{
				rgb = value;
				// Raises the event on every set, even when the colour is unchanged; -1 is passed
				// as the index argument.
				OnPropertyChangedEvent(new DevicePropertyEventArgs(DevicePropertyEventType.RGB, -1, value));
			}
		}

		public virtual void Initialize(bool setup = true)
		{
			// The flag is set before the task starts, so a repeat call returns at once; this class
			// clears it only on the pending or deprecated path below.
			if (initializingCurrently)
				return; // dont initialize same device twice
			initializingCurrently = true;
			_ = Task.Run(() =>
			{
				try
				{
					if (setup)
						SetupForInitialize();
					// Polls every 5 ms, holding a pool thread with no timeout, until no firmware
					// update runs and the update service reports it is initialized.
					while (SoftwareUpdateService.IsUpdatingFirmware || !ServicesAndManagers.SoftwareUpdateManager.SoftwareUpdateServiceInitialized)
						Thread.Sleep(5);
					// Order matters: request info, run the subclass hook, then wait for the queue
					// and its tasks to finish before FirmwareVersion is read.
					communicationService.GetDeviceInfoAndStatus();
					PreInitialize();
					deviceCommunicator.WaitForQueueToEmptyAndTasksToFinish();
					// Still null after the wait means no version was parsed, so the instance is
					// dropped instead of initialized.
					if (FirmwareVersion == null)
					{
						ErrorInformer.AddErrorWithTrace($"{GetDeviceName()} firmware version was null - discarding", null);
						DiscardDeviceInstance();
						return;
					}
					LogInitializationStart();

					// Exact type comparison, so a subclass of VersionBasedFirmwareVersion would
					// not be checked here.
					if (FirmwareVersion != null && FirmwareVersion.GetType() == typeof(VersionBasedFirmwareVersion))
						CheckFirmwareVersionState();

					// Pending or deprecated firmware ends start-up here: PostInitialize is skipped
					// and the device is moved to the manager's connected set uninitialized.
					if (FirmwareVersion?.UpdateState is UpdateState.pending or UpdateState.deprecated)
					{
						initializingCurrently = false;
						Initialized = false;
						ErrorInformer.AddMessageWithTrace($"{GetDeviceName()} firmware is {FirmwareVersion.UpdateState} - stopping initialization", null);
						try
						{
							GlobalDeviceManager.MoveFromInitializingToConnected(this);
						}
						catch (Exception e)
						{
							ErrorInformer.AddException(e);
							DiscardDeviceInstance();
						}
						return;
					}

					PostInitialize();
				}
				catch (Exception e)
				{
					ErrorInformer.AddException(e);
					DiscardDeviceInstance();
				}
			});
		}

		protected void LogInitializationStart()
		{
			ErrorInformer.AddMessage($"Initializing {GetDeviceName()} | FW version {FirmwareVersion?.PresentableString} | BL version {BootloaderVersion?.PresentableString} | Serial Num {SerialNumber}");
		}

		/// <summary>
		/// Override this for receiving handlers from Hid Listener - after wait
		/// </summary>
		protected virtual void SetupForInitialize()
		{

		}

		/// <summary>
		/// Override this for PreInitialize actions
		/// </summary>
		protected virtual void PreInitialize()
		{

		}

		/// <summary>
		/// Override this for PostInitialize actions
		/// </summary>
		protected virtual void PostInitialize()
		{

		}

		public virtual void UpdateFirmware()
		{
			SoftwareUpdateService.UpdateSimSportsDeviceFirmware(this);
		}

		public virtual void EnterBootloaderMode()
		{
			DiscardDeviceInstance();
		}

		/// <summary>
		/// The removal result is ignored and the method returns true in every case; Dispose runs on
		/// a pool thread so the caller is not blocked by teardown.
		/// </summary>
		public virtual bool DiscardDeviceInstance()
		{
			_ = GlobalDeviceManager.TryRemoveDevice(GetDeviceHashId(), out _);
			_ = Task.Run(Dispose);
			ErrorInformer.AddErrorWithTrace($"Discarded {GetDeviceName()}", null);
			return true;
		}

		public void Dispose()
		{
			// Dispose of unmanaged resources.
			Dispose(true);
			// Suppress finalization.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed guard covers only the managed cleanup; the WinUSB deregistration below runs
		/// on every call, including the finalizer's.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					try
					{
						disposeRunning = true;
						connected = false;
						deviceCommunicator?.Dispose();
						if (GamepadCollectionHandles != null)
						{
							foreach (var entry in GamepadCollectionHandles)
							{
								// Close followed by Dispose on each handle; an exception from one
								// handle stops the loop and goes to the catch, leaving disposed
								// false.
								entry.Value.Close();
								entry.Value.Dispose();
							}
						}

						// Dropping all subscribers means no property or update-state events reach
						// anyone after disposal.
						PropertyChangedEvent = null;
						UpdateStateChangedEvent = null;
						disposeRunning = false;
						disposed = true;
						if (UsbConnectionType == SimDeviceUsbConnectionType.HiCan)
						{
							foreach (var wheelbase in USBDeviceService.CanCapableWheelbases)
							{
								// The device is removed from the first wheelbase listing it, then
								// the search stops.
								if (!wheelbase.ConnectedCanDevices.Contains(this)) continue;
								wheelbase.ConnectedCanDevices.Remove(this);
								break;
							}
						}
					}
					catch (Exception e)
					{
						ErrorInformer.AddErrorMessage($"Error during disposal of {GetDeviceName()}");
						ErrorInformer.AddException(e);
					}
				}
			}
			// Runs whether or not the managed cleanup ran or threw.
			if (UsbConnectionType == SimDeviceUsbConnectionType.WinUsb)
			{
				USBDeviceService.RemoveExistingWinUsbDevice(this);
			}
		}

		/// <summary>
		/// Only raises the flag; no resource is released here.
		/// </summary>
		public virtual void PrepareForDispose()
		{
			ReadyToDispose = true;
		}

		~SimSportsDevice()
		{
			// With disposing false only the WinUSB deregistration runs, since managed members may
			// already be finalized.
			Dispose(false);
		}

		public virtual void OnPropertyChangedEvent(DevicePropertyEventArgs e)
		{
			// Does nothing once Dispose has cleared the event or when nobody subscribed.
			PropertyChangedEvent?.Invoke(this, e);
		}

		public virtual void OnFirmwareUpdateStateChanged(DeviceFirmwareUpdateStateChangedArgs e)
		{
			UpdateStateChangedEvent?.Invoke(this, e);
		}
	}
}
