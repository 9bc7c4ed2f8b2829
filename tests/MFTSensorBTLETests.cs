/*
 * Checks the sensor against simulated devices by recording every delegate call as a string and
 * comparing the sequence. xUnit builds a new instance per test, so each test starts with a freshly
 * opened sensor, whose first entry is Scanning, and Dispose closes it afterwards. A test builds
 * services, advertises a device, waits for an entry, then pushes values through mData and mBattery
 * and asserts on Logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using libBTLESensor;
using libBTLESensor.Windows10;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

namespace libBTLESensor.Tests
{
	/// <summary>
	/// Each test opens the sensor as its delegate and plays a simulated sensor with its own
	/// address; the stand-in's radio is shared, so the tests are in one class and run in turn.
	/// </summary>
	public sealed class MFTSensorBTLETests : IMFTSensorBTLEDelegate, IDisposable
	{
		private List<string> mLog = new List<string> ();
		private bool mAccept = true;
		private MFTSensorBTLE mSensor;
		private GattCharacteristic mData;
		private GattCharacteristic mBattery;

		public MFTSensorBTLETests ()
		{
			mSensor = new MFTSensorBTLE (this);
			mSensor.Open ();
		}

		public void Dispose ()
		{
			mSensor.Close ();
		}

		bool IMFTSensorBTLEDelegate.ShouldConnect (string identifier, string type)
		{
			Add ("ShouldConnect " + identifier + " " + type);
			return mAccept;
		}

		void IMFTSensorBTLEDelegate.StateChanged (MFTSensorBTLEState state, string message)
		{
			// A null message leaves a trailing space that Trim removes, so a bare state logs as,
			// for example, Scanning.
			Add ((state + " " + message).Trim ());
		}

		void IMFTSensorBTLEDelegate.CoordinateChanged (short x, short y, short z)
		{
			Add (x + "," + y + "," + z);
		}

		void IMFTSensorBTLEDelegate.BatteryLevelChanged (int level)
		{
			Add ("Battery " + level);
		}

		private void Add (string entry)
		{
			lock (mLog) mLog.Add (entry);
		}

		private string[] Logged ()
		{
			lock (mLog) return mLog.ToArray ();
		}

		private void Wait (string entry)
		{
			// Polls for up to five seconds for the entry and fails with the whole log joined by
			// bars.
			Assert.True (SpinWait.SpinUntil (() => Array.IndexOf (Logged (), entry) >= 0, 5000), "no " + entry + " in " + string.Join (" | ", Logged ()));
		}

		private GattDeviceService[] Services (Guid dataChar, bool batteryNotifies = true)
		{
			// New characteristics are made on each call and kept in mData and mBattery so that the
			// test can push values later; the battery starts at 90, so a completed connect logs
			// Battery 90.
			mData = new GattCharacteristic (dataChar, new byte [6], true);
			mBattery = new GattCharacteristic (MFTSensorBTLEBase.BATTERY_LEVEL_CHAR, new byte[] { 90 }, batteryNotifies);
			return new[] { new GattDeviceService (MFTSensorBTLEBase.MFT_DATA_SERVICE, mData), new GattDeviceService (MFTSensorBTLEBase.BATTERY_SERVICE, mBattery) };
		}

		private BluetoothLEDevice Advertise (ulong address, string name, GattDeviceService[] services)
		{
			// Creating the device puts it in range under its address, replacing any earlier device
			// there.
			var device = new BluetoothLEDevice (address, name, services);
			device.Advertise ();
			return device;
		}

		[Fact]
		public void OpenConnectsAndReadsBatteryLevel ()
		{
			var device = Advertise (0x0A2B3C4D5E6F, "MFT-Pen", Services (MFTSensorBTLEBase.MFT_DATA_CHAR_V2));
			Wait ("Battery 90");
			Assert.Equal (new[] { "Scanning", "ShouldConnect 0A2B3C4D5E6F Pen", "Connected", "Battery 90" }, Logged ());
			Assert.False (device.Disposed);
		}

		[Theory]
		[InlineData (0x11, "Pen", true)]
		[InlineData (0x12, "MFT-", true)]
		[InlineData (0x13, "MFT-Pen", false)]
		public void SkippedDeviceStaysUnconnected (ulong address, string name, bool accept)
		{
			mAccept = accept;
			// Each case fails one check: a name without the MFT- prefix, a name no longer than the
			// prefix, or a refused connect.
			Advertise (address, name, Services (MFTSensorBTLEBase.MFT_DATA_CHAR_V2));
			Assert.DoesNotContain ("Connected", Logged ());
		}

		[Theory]
		[InlineData (0x21, true)]
		[InlineData (0x22, false)]
		public void CoordinatesArriveAndMalformedPacketIsDropped (ulong address, bool v2)
		{
			Advertise (address, "MFT-Pen", Services (v2 ? MFTSensorBTLEBase.MFT_DATA_CHAR_V2 : MFTSensorBTLEBase.MFT_DATA_CHAR));
			Wait ("Battery 90");
			// Here 2|1<<8 is 258, 0xFFFE cast to short is -2 and 0|1<<8 is 256; the five-byte
			// packet logs nothing, and the seven-byte packet uses its first six bytes.
			mData.SetValue (new byte[] { 2, 1, 0xFE, 0xFF, 0, 1 });
			mData.SetValue (new byte[] { 1, 0, 2, 0, 3 });
			mData.SetValue (new byte[] { 4, 0, 5, 0, 6, 0, 7 });
			// Skips the four connect entries: Scanning, ShouldConnect, Connected and Battery 90.
			Assert.Equal (new[] { "258,-2,256", "4,5,6" }, Logged () [4..]);
		}

		[Fact]
		public void BatteryLevelArrives ()
		{
			Advertise (0x31, "MFT-Pen", Services (MFTSensorBTLEBase.MFT_DATA_CHAR_V2));
			Wait ("Battery 90");
			mBattery.SetValue (new byte[] { 42 });
			Assert.Equal ("Battery 42", Logged () [^1]);
		}

		[Theory]
		[InlineData (0x41, 1, true, "Disconnected the device is not ready!")]
		[InlineData (0x42, 2, false, "InvalidAddress")]
		[InlineData (0x43, 0, true, null)]
		public void ConnectFailureIsReported (ulong address, int serviceCount, bool batteryNotifies, string state)
		{
			// The slice keeps the first serviceCount services, so 1 drops the battery service and
			// 0 leaves the device with none.
			var device = Advertise (address, "MFT-Pen", Services (MFTSensorBTLEBase.MFT_DATA_CHAR_V2, batteryNotifies) [..serviceCount]);
			// The identifier is the address as 12 uppercase hex digits; for example, 0x41 gives
			// 000000000041.
			var expected = new List<string> { "Scanning", "ShouldConnect " + address.ToString ("X12") + " Pen" };
			if (state != null) {
				Wait (state);
				expected.Add (state);
			}
			Assert.Equal (expected, Logged ());
			// Every failure still releases the connect's device object.
			Assert.True (device.Disposed);
		}

		[Fact]
		public void CloseStopsScanAndNotificationsAndWaitsForConnect ()
		{
			mSensor.Close ();
			var device = Advertise (0x51, "MFT-Pen", Services (MFTSensorBTLEBase.MFT_DATA_CHAR_V2));
			mSensor.Open ();
			device.Advertise ();
			// Closing right after the advertisement still lets that connect reach Battery 90, per
			// the expected log, while the values set afterwards add nothing.
			mSensor.Close ();
			Wait ("Battery 90");
			Thread.Sleep (100);
			mData.SetValue (new byte [6]);
			mBattery.SetValue (new byte[] { 42 });
			Assert.Equal (new[] { "Scanning", "Scanning", "ShouldConnect 000000000051 Pen", "Connected", "Battery 90" }, Logged ());
			Assert.True (device.Disposed);
		}
	}
}
