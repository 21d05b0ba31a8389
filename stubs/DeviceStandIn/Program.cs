// Stand-in for the gadget (see DeviceStandIn.cs), started as: PORT iqlink|iqinterface [boot]
using System;
using com.galnoria.iqFirmwareUpdate.Stubs;

var standIn = new DeviceStandIn(int.Parse(args[0]), args[1] == "iqlink", args.Length > 2 && args[2] == "boot");
Console.WriteLine($"Gadget stand-in ({args[1]}) listening on 127.0.0.1:{standIn.Port}");
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
