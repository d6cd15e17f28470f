// The host's part: SEARCH-ADDRESS [ADDRESS...]; finds the lights, then carries out input lines.
using System;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;

// The first argument is the search address; the others go to Link.
SOLNOTECYeeLight yeelight = new SOLNOTECYeeLight { searchAddress = args[0] };
yeelight.onAdd = light => Console.WriteLine("added " + describe(light));
yeelight.onUpdate = light => Console.WriteLine("updated " + describe(light));
yeelight.onError = text => Console.WriteLine("error: " + text);
yeelight.onInvalidIP = () => Console.WriteLine("invalid address");
yeelight.onException = (text, e) => Console.WriteLine("exception: " + text + ": " + e.Message);
yeelight.Link(args.Skip(1));
CPLLCSDKDeviceListInterlock modes = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Scenes" }, "scene");

// Ends at end of input or at a line that is "quit" once trimmed.
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit"; )
{
	// Runs of spaces give no empty words.
	string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	// A missing word, an unknown light ID or a bad number throws; the catch prints it with the
	// line and the loop goes on.
	try
	{
		if (w.Length == 0) continue;
		// list, refresh and mode are checked before w[1] is read, so any other one-word line
		// throws and is reported.
		if (w[0] == "list") { foreach (YeeLightLight light in yeelight.Lights) Console.WriteLine(describe(light)); continue; }
		if (w[0] == "refresh") { yeelight.Refresh(); continue; }
		if (w[0] == "mode") { modes.setMode(w[1]); Console.WriteLine("current mode " + modes.Current); continue; }
		// "ID raw X a b" passes ID, X and "a b" to Command.
		if (w[1] == "raw") { yeelight.Command(w[0], w[2], string.Join(" ", w.Skip(3))); continue; }
		// First throws when no light has this ID.
		YeeLightLight bulb = yeelight.Lights.First(o => o.ID == w[0]);
		switch (w[1])
		{
			case "on": bulb.setOn(); break;
			case "off": bulb.setOff(); break;
			case "toggle": bulb.setToggle(); break;
			// Level runs 0..1, so "ID bright 0.5" asks for half.
			case "bright": bulb.I = number(w[2]); bulb.setI(); break;
			case "hsv": bulb.H = number(w[2]); bulb.S = number(w[3]); bulb.setHSV(); break;
			// The casts truncate: "12.9" gives 12.
			case "rgb": bulb.R = (int)number(w[2]); bulb.G = (int)number(w[3]); bulb.B = (int)number(w[4]); bulb.setRGB(); break;
			case "ct": bulb.T = (int)number(w[2]); bulb.setT(); break;
			default: Console.WriteLine("unknown: " + line); break;
		}
	}
	catch (Exception e) { Console.WriteLine("cannot do '" + line + "': " + e.Message); }
}
yeelight.Dispose();

// Invariant culture takes "0.5" whatever the locale, and "0,5" throws.
static double number(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }

// ToString prints the stand-in's digits, so a light is printed by its properties.
static string describe(SOLNOTECLightDevice light)
{
	return string.Format(CultureInfo.InvariantCulture, "{0} '{1}' {2} available:{3} on:{4} I:{5:0.##} H:{6:0.###} S:{7:0.##} T:{8} Mode:{9}",
		light.ID, light.Name, light.Address, light.isAvailable, light.isOn, light.I, light.H, light.S, light.T, light.Mode);
}

/// <summary>
/// The interface has no members, so an empty class satisfies it.
/// </summary>
class Owner : ICPLLCOwner { }
