/*
 * Finds and connects a Bluetooth LE sensor on Windows 10. Open starts an active advertisement
 * watcher, and each advertisement with a local name goes to OpenSensorAsync. That method resolves
 * the device, keeps the data service and the battery service with one characteristic each,
 * subscribes to both, reads the battery once and stops the watcher. Notification bytes are copied
 * out of their buffers and handed to SetBTLEData and SetBatteryLevel. mOpenTaskRunning keeps
 * attempts one at a time, and a Close that arrives during an attempt is deferred through
 * mCloseRequested until the attempt ends.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace libBTLESensor.Windows10
{
	public sealed class MFTSensorBTLE : MFTSensorBTLEBase
	{
		private BluetoothLEAdvertisementWatcher mDeviceWatcher;
		private BluetoothLEDevice mDevice;
		/// <summary>
		/// Addresses already tried in the current scan. The set is cleared whenever the watcher
		/// stops, so a restarted scan can try them again.
		/// </summary>
		private HashSet<ulong> mDevices = new HashSet<ulong> ();
		private GattDeviceService mCoordiService;
		private GattDeviceService mBatteryService;
		private GattCharacteristic mCoordiChar;
		private GattCharacteristic mBatteryChar;

		public MFTSensorBTLE (IMFTSensorBTLEDelegate bleDelegate)
			: base (bleDelegate)
		{
		}

		#region BluetoothLE

		public override bool Open ()
		{
			// No new scan starts while an attempt is running or a data service is held, and the
			// method returns true in every case.
			if (!mOpenTaskRunning && mCoordiService == null) {
				LogD ("opening sensor (V10.0)");
				StartDeviceWatcher ();
			}
			return true;
		}

		private void StartDeviceWatcher ()
		{
			// Stopping first detaches any earlier watcher, so only one watcher feeds
			// OnAdvertisementReceived.
			StopDeviceWatcher ();
			SetState (MFTSensorBTLEState.Scanning);
			try {
				mDeviceWatcher = new BluetoothLEAdvertisementWatcher ();
				// Active mode also requests scan responses, which can carry the local name checked
				// in OnAdvertisementReceived.
				mDeviceWatcher.ScanningMode = BluetoothLEScanningMode.Active;
				mDeviceWatcher.Received += OnAdvertisementReceived;
				mDeviceWatcher.Start ();
				LogD ("device watcher: started");
			} catch {
				LogE ("failed to start device watcher!");
				SetState (MFTSensorBTLEState.Disconnected, "failed to start device watcher!");
			}
		}

		private void StopDeviceWatcher ()
		{
			mDevices.Clear ();
			// The field is cleared before Stop, so OpenSensorAsync sees a null watcher and ignores
			// advertisements still being delivered.
			var watcher = mDeviceWatcher;
			mDeviceWatcher = null;
			if (watcher != null) {
				try {
					watcher.Received -= OnAdvertisementReceived;
					watcher.Stop ();
					LogD ("device watcher: stopped");
				} catch {
					LogE ("failed to stop device watcher!");
				}
			}
		}

		private async void OnAdvertisementReceived (BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs args)
		{
			// Advertisements without a local name are dropped, because the type check below needs
			// the name.
			if (args != null && args.Advertisement != null && args.Advertisement.LocalName != null) {
				await OpenSensorAsync (args.BluetoothAddress, args.Advertisement.LocalName);
			}
		}

		private async Task OpenSensorAsync (ulong addr, string deviceName)
		{
			// Each address is tried once per scan. A name rejected by ReadTypeFromDeviceName
			// returns before the address is recorded, so that device is checked again on its next
			// advertisement.
			if (mOpenTaskRunning || mDeviceWatcher == null || mDevices.Contains (addr) || !ReadTypeFromDeviceName (deviceName)) {
				return;
			}
			mDevices.Add (addr);
			// The address is formatted as at least twelve upper-case hex digits, zero-padded, so
			// 0x1A2B3C4D5E6F becomes "1A2B3C4D5E6F". It stays set even if ShouldConnect skips the
			// device.
			mIdentifier = addr.ToString ("X12");
			LogD ("found device " + deviceName + ": " + mIdentifier);

			if (!ShouldConnect ())
				return;

			// From here until the flag is cleared at the end, Open and further advertisements
			// return early, and Close only records a request.
			mOpenTaskRunning = true;
			
			LogD ("enter open thread");
			var stopwatch = new Stopwatch ();
			stopwatch.Start ();
			BluetoothLEDevice device = null;
			try {

				device = await BluetoothLEDevice.FromBluetoothAddressAsync (addr);
				if (device != null) {
					LogD ("discovered device");
				} else {
					throw new Exception ("failed to discover device");
				}

				var servicesResult = await device.GetGattServicesAsync ();
				if (servicesResult != null) {
					LogD ("discovered services");
				} else {
					throw new Exception ("failed to discover services");
				}

				// Services from an earlier attempt are released before new ones are stored, so the
				// five fields always belong to one device.
				DisposeServices ();
				mDevice = device;
				// Zero services produces the "GONE" message, which the catch block logs without
				// changing state.
				if (servicesResult.Services.Count == 0) {
					throw new Exception ("GONE: failed to discover services");
				}
				foreach (var service in servicesResult.Services) {
					var serviceGuid = service.Uuid;
					if (serviceGuid.Equals (MFT_DATA_SERVICE)) {
						LogD ("discovered MFT_DATA_SERVICE");
						mCoordiService = service;
						// The V2 data characteristic is preferred, and the older one is tried only
						// when V2 is absent. A missing characteristic ends the loop, and the
						// checks below turn it into an exception.
						mCoordiChar = await GetCharacteristicAsync (service, MFT_DATA_CHAR_V2);
						if (mCoordiChar == null) {
							mCoordiChar = await GetCharacteristicAsync (service, MFT_DATA_CHAR);
						}
						if (mCoordiChar == null) {
							break;
						}
						LogD ("discovered MFT_DATA_CHAR");

					} else if (serviceGuid.Equals (BATTERY_SERVICE)) {
						LogD ("discovered BATTERY_SERVICE");
						mBatteryService = service;
						mBatteryChar = await GetCharacteristicAsync (service, BATTERY_LEVEL_CHAR);
						if (mBatteryChar == null) {
							break;
						}
						LogD ("discovered BATTERY_LEVEL_CHAR");
					}
					// The loop stops once both services are held, so any later services are only
					// disposed.
					if (mCoordiService != null && mBatteryService != null) {
						break;
					}
				}
				// Services that are not kept are released at once.
				foreach (var service in servicesResult.Services) {
					if (service != mCoordiService && service != mBatteryService) {
						service.Dispose ();
					}
				}
				if (mCoordiService == null) {
					throw new Exception ("failed to discover MFT_DATA_SERVICE");
				}
				if (mBatteryService == null) {
					throw new Exception ("failed to discover BATTERY_LEVEL_SERVICE");
				}
				if (mCoordiChar == null) {
					throw new Exception ("failed to discover MFT_DATA_CHAR");
				}
				if (mBatteryChar == null) {
					throw new Exception ("failed to discover BATTERY_LEVEL_CHAR");
				}
				LogD ("notify on BATTERY_LEVEL_CHAR");
				mBatteryChar.ValueChanged += OnBatteryLevelChanged;
				// A failed battery subscription carries the "NOT_FOUND" prefix, which the catch
				// block maps to InvalidAddress.
				var status = await mBatteryChar.WriteClientCharacteristicConfigurationDescriptorAsync (GattClientCharacteristicConfigurationDescriptorValue.Notify);
				if (status != GattCommunicationStatus.Success) {
					throw new Exception ("NOT_FOUND: "+status.ToString ());
				}
				// Connected is set before the data subscription, so a failure after this point
				// moves the state from Connected to Disconnected.
				SetState (MFTSensorBTLEState.Connected);
				await Task.Delay (100);

				LogD ("notify on MFT_DATA_CHAR");
				mCoordiChar.ValueChanged += OnCoordinateChanged;
				status = await mCoordiChar.WriteClientCharacteristicConfigurationDescriptorAsync (GattClientCharacteristicConfigurationDescriptorValue.Notify);
				if (status != GattCommunicationStatus.Success) {
					throw new Exception ("failed to enable notifications for MFT_DATA_CHAR");
				}

				await Task.Delay (100);
				var batteryLevelReadResult = await mBatteryChar.ReadValueAsync ();
				if (batteryLevelReadResult != null) {
					ReadBatteryLevel (batteryLevelReadResult.Value);
				}

				// The watcher stops only after full success. After a failure it keeps scanning,
				// but the failed address stays in mDevices until the watcher stops.
				StopDeviceWatcher ();

			} catch (Exception ex) {
				// Points mDevice at this attempt's device, so DisposeServices releases it along
				// with any services kept.
				mDevice = device;
				DisposeServices ();
				LogE (ex.Message);
				if (!ex.Message.StartsWith ("GONE")) {
					if (ex.Message.StartsWith ("NOT_FOUND")) {
						SetState (MFTSensorBTLEState.InvalidAddress);

					} else {
						SetState (MFTSensorBTLEState.Disconnected, "the device is not ready!");
					}
				}
			}

			LogD ("exit open thread (" + stopwatch.ElapsedMilliseconds + " ms)");
			mOpenTaskRunning = false;

			// A Close that arrived during the attempt runs now, after the flag is cleared, so it
			// takes the full closing path.
			if (mCloseRequested) {
				Close ();
			}
		}

		private void DisposeServices ()
		{
			// The fields are cleared first, so they read as disconnected even if Dispose throws.
			// Each Dispose has its own try block, so one failure does not skip the others.
			if (mCoordiChar != null) {
				mCoordiChar.ValueChanged -= OnCoordinateChanged;
			}
			if (mBatteryChar != null) {
				mBatteryChar.ValueChanged -= OnBatteryLevelChanged;
			}
			mCoordiChar = null;
			mBatteryChar = null;
			var prevCoordiService = mCoordiService;
			var prevBatteryService = mBatteryService;
			var prevDevice = mDevice;
			mCoordiService = null;
			mBatteryService = null;
			mDevice = null;
			try {
				if (prevCoordiService != null) {
					prevCoordiService.Dispose ();
				}
			} catch (Exception) {
			}
			try {
				if (prevBatteryService != null) {
					prevBatteryService.Dispose ();
				}
			} catch (Exception) {
			}
			try {
				if (prevDevice != null) {
					prevDevice.Dispose ();
				}
			} catch (Exception) {
			}
		}

		public override void Close ()
		{
			// While an attempt runs, only a request is recorded, and OpenSensorAsync calls Close
			// again when it finishes.
			if (mOpenTaskRunning) {
				mCloseRequested = true;
				LogD ("requesting to close...");

			} else {

				mCloseRequested = false;
				LogD ("closing sensor");
				StopDeviceWatcher ();
				DisposeServices ();
			}
		}

		/// <summary>
		/// Returns the first characteristic matching the UUID. It returns null when the service is
		/// null, the result is null or nothing matches.
		/// </summary>
		private async Task<GattCharacteristic> GetCharacteristicAsync (GattDeviceService service, Guid charGuid)
		{
			if (service != null) {
				var result = await service.GetCharacteristicsForUuidAsync (charGuid);
				if (result != null && result.Characteristics.Count > 0) {
					return result.Characteristics [0];
				}
			}
			return null;
		}

		private void OnCoordinateChanged (GattCharacteristic sender, GattValueChangedEventArgs eventArgs)
		{
			// Null event args or values are ignored. Errors in copying or in SetBTLEData are
			// swallowed, so one bad notification does not escape the event handler.
			var buffer = eventArgs != null ? eventArgs.CharacteristicValue : null;
			if (buffer != null) {
				try {
					var bytes = new Byte[buffer.Length];
					DataReader.FromBuffer (buffer).ReadBytes (bytes);
					SetBTLEData (bytes);
				} catch (Exception) {
				}
			}
		}

		private void OnBatteryLevelChanged (GattCharacteristic sender, GattValueChangedEventArgs eventArgs)
		{
			ReadBatteryLevel (eventArgs != null ? eventArgs.CharacteristicValue : null);
		}

		/// <summary>
		/// Used both for notifications and for the single read after connecting. Null buffers are
		/// skipped and failures swallowed.
		/// </summary>
		private void ReadBatteryLevel (IBuffer buffer)
		{
			if (buffer != null) {
				try {
					var bytes = new Byte[buffer.Length];
					DataReader.FromBuffer (buffer).ReadBytes (bytes);
					SetBatteryLevel (bytes);
				} catch (Exception) {
				}
			}
		}

		#endregion
	}
}
