/*
 * Runs the light linker end to end against two simulated bulbs on loopback addresses. create wires
 * each callback into a list or counter, expect waits for a bulb's stored property and then for the
 * light object to reflect it, and each test links, drives a control and checks both sides. The
 * bulbs are shared across the class, so their state carries over between tests, which is why
 * linkAndTurnOn switches the light on first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
	/// <summary>
	/// xUnit builds this once per test class, starting both bulbs before the first test and
	/// disposing them after the last.
	/// </summary>
	public class StandInBulbs : IDisposable
	{
		public readonly YeeLightBulb Color = new YeeLightBulb("127.0.0.2", "0x00000000000000c1", "color", "Lamp");
		public readonly YeeLightBulb Mono = new YeeLightBulb("127.0.0.3", "0x00000000000000d2", "mono", string.Empty);
		public StandInBulbs() { Color.Start(); Mono.Start(); }
		public void Dispose() { Color.Dispose(); Mono.Dispose(); }
	}

	// The bulbs' words are the stand-in ak's digits, under the numbers YeeLightLight uses.
	public class LinkTests : IClassFixture<StandInBulbs>
	{
		/// <summary>
		/// The callbacks can fire on other threads, so the lists are only touched under their own
		/// lock and the counter only through Interlocked.
		/// </summary>
		readonly StandInBulbs bulbs;
		readonly List<SOLNOTECLightDevice> added = new List<SOLNOTECLightDevice>();
		readonly List<string> errors = new List<string>(), console = new List<string>();
		int invalid;

		public LinkTests(StandInBulbs bulbs) { this.bulbs = bulbs; }

		SOLNOTECYeeLight create(string searchAddress)
		{
			// Discovery must see only the simulated bulbs, so every interface other than loopback
			// has to be down.
			Assert.All(NetworkInterface.GetAllNetworkInterfaces(), n => Assert.True(n.NetworkInterfaceType == NetworkInterfaceType.Loopback
				|| n.OperationalStatus == OperationalStatus.Down, n.Name + " is up: run the tests in a private network namespace (README)"));
			// A one-second discovery window keeps each Link call short.
			SOLNOTECYeeLight yeelight = new SOLNOTECYeeLight { searchAddress = searchAddress, discoverySeconds = 1 };
			yeelight.onAdd = light => { lock (added) added.Add(light); };
			yeelight.onError = text => { lock (errors) errors.Add(text); };
			yeelight.onInvalidIP = () => Interlocked.Increment(ref invalid);
			yeelight.onConsole = text => { lock (console) console.Add(text); };
			return yeelight;
		}

		/// <summary>
		/// Spins for up to five seconds, then asserts once more, so a timeout fails with the given
		/// message instead of hanging.
		/// </summary>
		static void waitFor(Func<bool> condition, string what)
		{
			SpinWait.SpinUntil(condition, 5000);
			Assert.True(condition(), what);
		}

		static string prop(YeeLightBulb bulb, int property)
		{
			// Returns null when the bulb has not stored the key.
			lock (bulb.State) return bulb.State.TryGetValue(ak.jp(property), out string value) ? value : null;
		}

		/// <summary>
		/// Waits for the bulb's property to take the value, then for its report to come back.
		/// </summary>
		static void expect(YeeLightBulb bulb, int property, string value, Func<bool> light)
		{
			waitFor(() => prop(bulb, property) == value, "the bulb's " + property + " becomes " + value);
			// The bulb's state changes before its report reaches the light, so this pause gives
			// the report time to arrive.
			Thread.Sleep(200);
			Assert.True(light(), "the light follows " + property + " " + value);
		}

		static YeeLightLight linkAndTurnOn(SOLNOTECYeeLight yeelight, YeeLightBulb bulb)
		{
			// With no unicast addresses only the search address is probed, so exactly one light is
			// expected.
			yeelight.Link();
			YeeLightLight light = yeelight.Lights.Single();
			light.setOn();
			expect(bulb, 2102487263, ak.jp(2102485231), () => light.isOn);
			return light;
		}

		[Fact]
		public void LinkAnnouncesTheBulbsFoundBySearchAndByUnicast()
		{
			using (SOLNOTECYeeLight yeelight = create("127.0.0.2"))
			{
				// The search finds the colored bulb and the unicast list adds the mono one; the
				// ordering by ID compares against the callback's announcements.
				Assert.True(yeelight.Link(new[] { "127.0.0.3" }));
				YeeLightLight color = yeelight.Lights.Single(o => o.ID == "0x00000000000000c1");
				YeeLightLight mono = yeelight.Lights.Single(o => o.ID == "0x00000000000000d2");
				Assert.Equal(new SOLNOTECLightDevice[] { color, mono }, added.OrderBy(o => o.ID));
				Assert.Equal(("Lamp", "127.0.0.2", true), (color.Name, color.Address, color.isAvailable));
				Assert.Equal((true, true, true), (color.isColor, color.isCCT, color.isDimmable));
				Assert.Equal(("127.0.0.3", true), (mono.Address, mono.isAvailable));
				// The mono bulb is dimmable but reports neither color nor color temperature.
				Assert.Equal((false, false, true), (mono.isColor, mono.isCCT, mono.isDimmable));
			}
		}

		[Fact]
		public void EachControlReachesTheBulbAndComesBack()
		{
			YeeLightBulb bulb = bulbs.Color;
			using (SOLNOTECYeeLight yeelight = create("127.0.0.2"))
			{
				YeeLightLight light = linkAndTurnOn(yeelight, bulb);
				light.I = 0.4;
				light.setI();
				// A fraction of 0.4 reaches the bulb as the whole percent 40.
				expect(bulb, 2102487243, "40", () => light.I == 0.4);
				light.H = 0.5;
				light.S = 0.8;
				light.setHSV();
				// H 0.5 reaches the bulb as 180 degrees and S 0.8 as 80.
				expect(bulb, 2102487834, "180", () => prop(bulb, 2102487808) == "80" && (light.H, light.S, light.Mode) == (0.5, 0.8, SOLNOTECLightMode.hsv));
				light.R = 0;
				light.G = 128;
				light.B = 255;
				light.setRGB();
				expect(bulb, 2102487834, "210", () => prop(bulb, 2102487808) == "100" && Math.Abs(light.H - 210 / 360d) < 1e-9 && (light.R, light.G, light.B, light.I) == (0, 128, 255, 0.4));
				light.T = 3000;
				light.setT();
				expect(bulb, 2102487845, "3000", () => (light.T, light.Mode) == (3000, SOLNOTECLightMode.cct));
				light.setOff();
				expect(bulb, 2102487263, ak.jp(2102485217), () => !light.isOn && light.I == 0);
				light.setToggle();
				expect(bulb, 2102487263, ak.jp(2102485231), () => light.isOn && light.I == 0.4);
			}
		}

		[Fact]
		public void RawCommandsAndRefresh()
		{
			YeeLightBulb bulb = bulbs.Color;
			using (SOLNOTECYeeLight yeelight = create("127.0.0.2"))
			{
				YeeLightLight light = linkAndTurnOn(yeelight, bulb);
				yeelight.Command(light.ID, ak.jp(2102488023), "[30, \"" + ak.jp(2102489186) + "\", 30]");
				expect(bulb, 2102487243, "30", () => light.I == 0.3);
				// The bulb refuses an unknown method and the refusal must reach the console
				// callback.
				yeelight.Command(light.ID, "refused", "[]");
				waitFor(() => { lock (console) return console.Contains(ak.jp(2102488966)); }, "the refusal is reported");

				// Writing the bulb's state directly sends no report, so only Refresh can bring the
				// light up to date.
				lock (bulb.State) bulb.State[ak.jp(2102487263)] = ak.jp(2102485217);
				yeelight.Refresh();
				waitFor(() => !light.isOn, "Refresh reads the state the bulb has now");
			}
		}

		[Fact]
		public void AnInvalidAddressAndNoBulbAreReported()
		{
			using (SOLNOTECYeeLight yeelight = create("127.0.0.9"))
			{
				// No bulb answers at that search address and the unicast entry is not an IP, so
				// one invalid-address call and one error arrive and nothing is added.
				yeelight.Link(new[] { "no.such.light" });
				Assert.Equal(1, invalid);
				Assert.Equal(new[] { "YeeLight not found" }, errors);
				Assert.Empty(added);
			}
		}

		[Fact]
		public async Task AfterDisposeNothingMoreIsAnnounced()
		{
			SOLNOTECYeeLight yeelight = create("127.0.0.2");
			// A three-second window lets both lights become ready before it closes; readiness
			// alone must not fire onAdd.
			yeelight.discoverySeconds = 3;
			Task<bool> link = Task.Run(() => yeelight.Link(new[] { "127.0.0.3" }));
			waitFor(() => yeelight.Lights.Count == 2 && yeelight.Lights.All(o => o.isReady), "both bulbs ready within the window");
			yeelight.Dispose();
			// Disposing mid-window makes Link return false, stops listening and closes every
			// connection.
			Assert.False(await link);
			Assert.Empty(added);
			Assert.False(yeelight.isListening);
			Assert.All(yeelight.Lights, o => Assert.False(o.isConnected));
		}
	}
}
