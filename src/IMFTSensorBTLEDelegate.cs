namespace libBTLESensor
{
	/// <summary>
	/// Implemented by the library's caller, which hears of the sensor through it.
	/// </summary>
	public interface IMFTSensorBTLEDelegate
	{
		bool ShouldConnect (string identifier, string type);

		void StateChanged (MFTSensorBTLEState state, string message);

		void CoordinateChanged (short x, short y, short z);

		void BatteryLevelChanged (int level);
	}
}
