using System;
using System.Diagnostics;

namespace libBTLESensor
{
	public abstract class MFTSensorBTLEBase
	{
		// The sensor's own UUIDs share one custom base; the battery ones are the Bluetooth SIG's.
		public static readonly Guid MFT_DATA_SERVICE = new Guid ("4d460001-7365-6e73-6f72-4254454c4531");
		public static readonly Guid MFT_DATA_CHAR = new Guid ("4d460002-7365-6e73-6f72-4254454c4531");
		public static readonly Guid MFT_DATA_CHAR_V2 = new Guid ("4d460003-7365-6e73-6f72-4254454c4531");
		public static readonly Guid BATTERY_SERVICE = new Guid ("0000180f-0000-1000-8000-00805f9b34fb");
		public static readonly Guid BATTERY_LEVEL_CHAR = new Guid ("00002a19-0000-1000-8000-00805f9b34fb");

		protected string mIdentifier;
		protected bool mOpenTaskRunning;
		protected bool mCloseRequested;
		private IMFTSensorBTLEDelegate mDelegate;
		private string mType;

		protected MFTSensorBTLEBase (IMFTSensorBTLEDelegate bleDelegate)
		{
			mDelegate = bleDelegate;
		}

		public abstract bool Open ();

		public abstract void Close ();

		/// <summary>
		/// An MFT sensor advertises as "MFT-" followed by its type, e.g. "MFT-Pen". For such a name
		/// the type is kept and true returned.
		/// </summary>
		protected bool ReadTypeFromDeviceName (string name)
		{
			if (name.Length > 4 && name.StartsWith ("MFT-", StringComparison.Ordinal)) {
				mType = name.Substring (4);
				return true;
			}
			return false;
		}

		protected bool ShouldConnect ()
		{
			return mDelegate.ShouldConnect (mIdentifier, mType);
		}

		protected void SetState (MFTSensorBTLEState state)
		{
			SetState (state, null);
		}

		protected void SetState (MFTSensorBTLEState state, string message)
		{
			mDelegate.StateChanged (state, message);
		}

		/// <summary>
		/// A coordinate packet holds x, y and z as little-endian signed 16-bit integers in its first
		/// six bytes. A shorter one throws.
		/// </summary>
		protected void SetBTLEData (byte[] data)
		{
			mDelegate.CoordinateChanged ((short) (data [0] | data [1] << 8), (short) (data [2] | data [3] << 8), (short) (data [4] | data [5] << 8));
		}

		/// <summary>
		/// The Battery Level value is one byte, a percentage.
		/// </summary>
		protected void SetBatteryLevel (byte[] data)
		{
			mDelegate.BatteryLevelChanged (data [0]);
		}

		protected void LogD (string message)
		{
			Debug.WriteLine (message, "MFTSensorBTLE");
		}

		protected void LogE (string message)
		{
			Debug.WriteLine ("ERROR: " + message, "MFTSensorBTLE");
		}
	}
}
