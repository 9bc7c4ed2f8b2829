/*
 * Connection states the sensor reports to the delegate's StateChanged.
 */
namespace libBTLESensor
{
	public enum MFTSensorBTLEState
	{
		Disconnected,
		Scanning,
		Connected,
		InvalidAddress
	}
}
