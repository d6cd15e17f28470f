/*
 * Holds one weather sensor's readings as plain get/set properties and formats them into a single
 * bracketed line for logs. Nothing is checked or converted on assignment.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECWeatherSensor
	{
		public SOLNOTECWeatherSensor()
		{ }
		
		string strId = string.Empty;
		public string id
		{
			get { return strId; }
			set { strId = value; }
		}
			
		string strName = string.Empty;
		public string name
		{
			get { return strName; }
			set { strName = value; }
		}
		
		SOLNOTECWeatherSensorKind type;
		public SOLNOTECWeatherSensorKind kind
		{
			get { return type; }
			set { type = value; }
		}
		
		bool bIsPresent;
		public bool isPresent
		{
			get { return bIsPresent; }
			set { bIsPresent = value; }
		}
		
		double dTemperature;
		public double temperature
		{
			get { return dTemperature; }
			set { dTemperature = value; }
		}
		
		/// <summary>
		/// Humidity reads -1 until a value is assigned. Temperature and value start at 0.
		/// </summary>
		long lrelHumidity = -1;
		public long humidity
		{
			get { return lrelHumidity; }
			set { lrelHumidity = value; }
		}
		
		double dValue;
		public double value
		{
			get { return dValue; }
			set { dValue = value; }
		}
		
		bool bIsWet;
		public bool isWet
		{
			get { return bIsWet; }
			set { bIsWet = value; }
		}
		
		public override string ToString()
		{
			// The available slot is empty when the sensor is present and "not" otherwise, giving
			// for example "available:not".
			return string.Format
			(
				@"[id:{0},name:{1},type:{2},available:{3},temperature:{4},humidity:{5},value:{6},wet:{7}]",
				id, name, kind, isPresent ? string.Empty : @"not", temperature, humidity, value, isWet
			);
		}
	}
}
