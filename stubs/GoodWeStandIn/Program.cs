// GoodWe inverter stand-in, the console program: see StandIn.cs. Runs until stopped (Ctrl+C).
// Usage: GoodWeStandIn [--tcp PORT] ADDRESS,SERIAL,MODEL,FIRMWARE[,battery][,refuse-battery][,noplate] ...
using System;
using System.Collections.Generic;
using System.Threading;
using GoodWeStandIn;

int tcpPort = 0;
List<SimulatedInverter> inverters = new List<SimulatedInverter>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--tcp")
        tcpPort = int.Parse(args[++i]);
    else
        inverters.Add(SimulatedInverter.Parse(args[i]));
}
if (inverters.Count == 0)
{
    Console.WriteLine("Usage: GoodWeStandIn [--tcp PORT] ADDRESS,SERIAL,MODEL,FIRMWARE[,battery][,refuse-battery][,noplate] ...");
    return 1;
}
using StandIn standIn = new StandIn(tcpPort, inverters);
standIn.Start();
Thread.Sleep(Timeout.Infinite);
return 0;
