using System;
using System.Threading;
using libBTLESensor;
using libBTLESensor.Windows10;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Example
{
	/// <summary>
	/// Opens the sensor, as a host would, on a simulated "MFT-Pen" from the stand-in in stubs/,
	/// and prints what reaches the delegate.
	/// </summary>
	public sealed class Program : IMFTSensorBTLEDelegate
	{
		private volatile int mBatteryLevel;

		public bool ShouldConnect (string identifier, string type)
		{
			Console.WriteLine ("found " + type + " sensor " + identifier);
			return true;
		}

		public void StateChanged (MFTSensorBTLEState state, string message)
		{
			Console.WriteLine ("state: " + state + " " + message);
		}

		public void CoordinateChanged (short x, short y, short z)
		{
			Console.WriteLine ("coordinate: " + x + ", " + y + ", " + z);
		}

		public void BatteryLevelChanged (int level)
		{
			Console.WriteLine ("battery: " + level + "%");
			mBatteryLevel = level;
		}

		public static int Main ()
		{
			var data = new GattCharacteristic (MFTSensorBTLEBase.MFT_DATA_CHAR_V2, new byte [6], true);
			var battery = new GattCharacteristic (MFTSensorBTLEBase.BATTERY_LEVEL_CHAR, new byte[] { 80 }, true);
			var device = new BluetoothLEDevice (0x1A2B3C4D5E6F, "MFT-Pen", new GattDeviceService (MFTSensorBTLEBase.MFT_DATA_SERVICE, data), new GattDeviceService (MFTSensorBTLEBase.BATTERY_SERVICE, battery));
			var program = new Program ();
			var sensor = new MFTSensorBTLE (program);
			sensor.Open ();
			device.Advertise ();
			// The connect reports Connected, turns the coordinate notifications on and then reads
			// the battery level, its last step.
			if (!SpinWait.SpinUntil (() => program.mBatteryLevel > 0, 5000)) {
				Console.WriteLine ("no sensor connected");
				return 1;
			}
			Thread.Sleep (100);
			data.SetValue (new byte[] { 10, 0, 20, 0, 30, 0 });
			data.SetValue (new byte[] { 11, 0, 0xEC, 0xFF, 31, 0 });
			battery.SetValue (new byte[] { 79 });
			sensor.Close ();
			Console.WriteLine ("closed");
			data.SetValue (new byte[] { 12, 0, 22, 0, 32, 0 });
			return 0;
		}
	}
}
