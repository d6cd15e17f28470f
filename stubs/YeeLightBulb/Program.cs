// Stand-in bulb program, not a device: ADDRESS ID MODEL [NAME] plays one YeeLight bulb until stopped.
using System;
using System.Threading;
using Stubs;

if (args.Length < 3) { Console.Error.WriteLine("usage: YeeLightBulb ADDRESS ID MODEL [NAME]"); return 2; }
YeeLightBulb bulb = new YeeLightBulb(args[0], args[1], args[2], args.Length > 3 ? args[3] : string.Empty);
bulb.Start();
Console.WriteLine("stand-in bulb " + args[1] + " (" + args[2] + ") on " + args[0]);
Thread.Sleep(Timeout.Infinite);
return 0;
