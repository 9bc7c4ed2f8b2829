// Stand-in for the Windows 10 Bluetooth LE API, which exists only on Windows with a Bluetooth
// radio. It plays the radio and the simulated devices in range, with the members that
// libBTLESensor calls and those by which the example and the tests play a sensor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
	public delegate void TypedEventHandler<TSender, TResult> (TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
	public interface IBuffer
	{
		uint Length { get; }
	}

	internal sealed class ByteBuffer : IBuffer
	{
		internal readonly byte[] mBytes;

		internal ByteBuffer (byte[] bytes)
		{
			mBytes = (byte[]) bytes.Clone ();
		}

		public uint Length => (uint) mBytes.Length;
	}

	public sealed class DataReader
	{
		private ByteBuffer mBuffer;

		/// <summary>
		/// Any IBuffer other than this stub's own buffer makes the cast throw, unlike the real
		/// DataReader, which reads any buffer.
		/// </summary>
		public static DataReader FromBuffer (IBuffer buffer) => new DataReader { mBuffer = (ByteBuffer) buffer };

		/// <summary>
		/// Each call copies from the buffer's start, whereas the real DataReader advances its
		/// position with every read.
		/// </summary>
		public void ReadBytes (byte[] value) => Array.Copy (mBuffer.mBytes, value, value.Length);
	}
}

namespace Windows.Devices.Bluetooth.Advertisement
{
	public enum BluetoothLEScanningMode
	{
		Active
	}

	public sealed class BluetoothLEAdvertisement
	{
		public string LocalName { get; internal set; }
	}

	public sealed class BluetoothLEAdvertisementReceivedEventArgs
	{
		public ulong BluetoothAddress { get; internal set; }
		public BluetoothLEAdvertisement Advertisement { get; internal set; }
	}

	public sealed class BluetoothLEAdvertisementWatcher
	{
		private static readonly List<BluetoothLEAdvertisementWatcher> sStarted = new List<BluetoothLEAdvertisementWatcher> ();

		public BluetoothLEScanningMode ScanningMode { get; set; }
		public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

		public void Start ()
		{
			lock (sStarted) sStarted.Add (this);
		}

		public void Stop ()
		{
			lock (sStarted) sStarted.Remove (this);
		}

		internal static void Send (ulong address, string name)
		{
			BluetoothLEAdvertisementWatcher[] started;
			lock (sStarted) started = sStarted.ToArray ();
			foreach (var watcher in started) {
				// A watcher that a handler stopped during this send gets nothing more.
				lock (sStarted) if (!sStarted.Contains (watcher)) continue;
				// Handlers run on the advertising caller's thread before Send returns, whereas the
				// real watcher raises Received on a background thread.
				watcher.Received?.Invoke (watcher, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = address, Advertisement = new BluetoothLEAdvertisement { LocalName = name } });
			}
		}
	}
}

namespace Windows.Devices.Bluetooth
{
	public sealed class BluetoothLEDevice : IDisposable
	{
		private static readonly Dictionary<ulong, BluetoothLEDevice> sInRange = new Dictionary<ulong, BluetoothLEDevice> ();
		private ulong mAddress;
		private string mName;
		private GattDeviceServicesResult mServices;

		/// <summary>
		/// Puts a simulated device in range.
		/// </summary>
		public BluetoothLEDevice (ulong address, string name, params GattDeviceService[] services)
		{
			mAddress = address;
			mName = name;
			mServices = new GattDeviceServicesResult { Services = services };
			lock (sInRange) sInRange [address] = this;
		}

		/// <summary>
		/// Sends one advertisement to every started watcher.
		/// </summary>
		public void Advertise () => BluetoothLEAdvertisementWatcher.Send (mAddress, mName);

		public static Task<BluetoothLEDevice> FromBluetoothAddressAsync (ulong address)
		{
			lock (sInRange) return Task.FromResult (sInRange.GetValueOrDefault (address));
		}

		public Task<GattDeviceServicesResult> GetGattServicesAsync () => Task.FromResult (mServices);

		/// <summary>
		/// True once the connect's device object is released, as it must be to free the connection.
		/// </summary>
		public bool Disposed { get; private set; }

		public void Dispose () => Disposed = true;
	}
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
	public enum GattCommunicationStatus
	{
		Success,
		ProtocolError
	}

	public enum GattClientCharacteristicConfigurationDescriptorValue
	{
		Notify
	}

	public sealed class GattDeviceServicesResult
	{
		public IReadOnlyList<GattDeviceService> Services { get; internal set; }
	}

	public sealed class GattCharacteristicsResult
	{
		public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
	}

	public sealed class GattReadResult
	{
		public IBuffer Value { get; internal set; }
	}

	public sealed class GattValueChangedEventArgs
	{
		public IBuffer CharacteristicValue { get; internal set; }
	}

	public sealed class GattDeviceService : IDisposable
	{
		private GattCharacteristic[] mCharacteristics;
		internal bool mDisposed;

		public GattDeviceService (Guid uuid, params GattCharacteristic[] characteristics)
		{
			Uuid = uuid;
			mCharacteristics = characteristics;
			foreach (var characteristic in characteristics) {
				characteristic.mService = this;
			}
		}

		public Guid Uuid { get; }

		public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync (Guid uuid)
		{
			return Task.FromResult (new GattCharacteristicsResult { Characteristics = mCharacteristics.Where (c => c.mUuid == uuid).ToList () });
		}

		public void Dispose ()
		{
			mDisposed = true;
		}
	}

	public sealed class GattCharacteristic
	{
		internal Guid mUuid;
		internal GattDeviceService mService;
		private byte[] mValue;
		private bool mAcceptsNotify;
		private bool mNotifying;

		public GattCharacteristic (Guid uuid, byte[] value, bool acceptsNotify)
		{
			mUuid = uuid;
			mValue = value;
			mAcceptsNotify = acceptsNotify;
		}

		public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

		public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync (GattClientCharacteristicConfigurationDescriptorValue value)
		{
			// The argument is ignored, so notifications turn on whenever the characteristic
			// accepts them; the real descriptor write can also set None or Indicate.
			mNotifying = mAcceptsNotify;
			return Task.FromResult (mAcceptsNotify ? GattCommunicationStatus.Success : GattCommunicationStatus.ProtocolError);
		}

		public Task<GattReadResult> ReadValueAsync () => Task.FromResult (new GattReadResult { Value = new ByteBuffer (mValue) });

		/// <summary>
		/// The device changes the value, which is notified while notifications are on and the
		/// service is not disposed.
		/// </summary>
		public void SetValue (byte[] value)
		{
			mValue = value;
			if (mNotifying && !mService.mDisposed) {
				// ValueChanged runs synchronously inside SetValue, whereas the real characteristic
				// raises it on a background thread.
				ValueChanged?.Invoke (this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer (value) });
			}
		}
	}
}
