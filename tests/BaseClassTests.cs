/*
 * Tests the light's color conversions, packed RGB handling, the weather sensor's text form and the
 * scale's mapping between fractions and device units, each checked against hand-worked numbers.
 */
using SOLNOTEC.BaseClass;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class BaseClassTests
	{
		/// <summary>
		/// Every setter is a no-op, so the static conversion helpers can run on a real instance
		/// without touching any device.
		/// </summary>
		class Light : SOLNOTECLightDevice
		{
			public override void setOn() { }
			public override void setOff() { }
			public override void setI() { }
			public override void setH() { }
			public override void setS() { }
			public override void setHSV() { }
			public override void setT() { }
			public override void setTV() { }
			public override void setRGB() { }
		}

		[Fact]
		public void WeatherSensorTextSaysNotOnlyWhenNotPresent()
		{
			SOLNOTECWeatherSensor sensor = new SOLNOTECWeatherSensor { id = "w1", name = "Garden", kind = SOLNOTECWeatherSensorKind.humidity, isPresent = true, temperature = 21, humidity = 40 };
			Assert.Equal("[id:w1,name:Garden,type:humidity,available:,temperature:21,humidity:40,value:0,wet:False]", sensor.ToString());
			// Fields left unset show the defaults in the text: kind temperature, humidity -1, and
			// "available:not" because isPresent is false.
			sensor = new SOLNOTECWeatherSensor { id = "w2", isWet = true };
			Assert.Equal("[id:w2,name:,type:temperature,available:not,temperature:0,humidity:-1,value:0,wet:True]", sensor.ToString());
		}

		[Fact]
		public void RgbToHsvAndBack()
		{
			// Max is B=128 and min is 0, so delta is 128; hue = 60*(4+(0-64)/128) = 210°, S =
			// 128/128 = 1 and I = 128/255.
			Light light = new Light { R = 0, G = 64, B = 128 };
			SOLNOTECLightDevice.RGBtoHSV(light);
			Assert.Equal(210 / 360d, light.H, 3);
			Assert.Equal(1, light.S, 3);
			Assert.Equal(128 / 255d, light.I, 3);
			light.R = light.G = light.B = 0;
			SOLNOTECLightDevice.HSVtoRGB(light);
			Assert.Equal((0, 64, 128), (light.R, light.G, light.B));

			// A hue of 120° puts G at the maximum 255; with S 0.5 the other channels are 255*0.5 =
			// 127.5, which rounds to 128.
			light = new Light { H = 1 / 3d, S = 0.5, I = 1 };
			SOLNOTECLightDevice.HSVtoRGB(light);
			Assert.Equal((128, 255, 128), (light.R, light.G, light.B));
		}

		[Fact]
		public void PackedRgb()
		{
			Light light = new Light();
			SOLNOTECLightDevice.extractRGB(light, 0x12AB56);
			Assert.Equal((0x12, 0xAB, 0x56), (light.R, light.G, light.B));
			// 300 does not fit in a byte; the expected low byte 0xFF shows createRGB clamps it
			// rather than masking it, which would give 0x2C.
			light.B = 300;
			Assert.Equal(0x12ABFF, SOLNOTECLightDevice.createRGB(light));
		}

		[Fact]
		public void ScaleMapsAndRoundsHalfAwayFromZero()
		{
			SOLNOTECScale scale = new SOLNOTECScale { deviceMin = 10, deviceMax = 20 };
			Assert.Equal(15, scale.toDevice(0.5));
			Assert.Equal(0.2, scale.fromDevice(12), 9);
			scale = new SOLNOTECScale { deviceMin = 0, deviceMax = 100 };
			// 0.125*100 = 12.5 rounds away from zero to 13, where banker's rounding would give 12;
			// 12.49 still rounds down to 12.
			Assert.Equal(13, scale.toDevice(0.125));
			Assert.Equal(12, scale.toDevice(0.1249));
		}
	}
}
