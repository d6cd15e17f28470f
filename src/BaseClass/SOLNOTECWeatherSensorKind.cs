namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The kind of reading a SOLNOTECWeatherSensor holds.
	/// </summary>
	public enum SOLNOTECWeatherSensorKind
	{
		temperature,
		humidity,
		value,
		wet
	}
}
