// The example start: does the control system's part for the driver and no more. It creates the
// classes, prints what their callbacks report and passes typed commands on.
// Usage: SOLNOTEC.Example [ADDRESSES [PORT [SEARCH]]]
//   then type: refresh | check HOST [PORT] | quit
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.Support;

// The first argument is the address list handed to Link; with no arguments it is the empty string.
string addresses = args.Length > 0 ? args[0] : string.Empty;
// A missing port gives 0, and int.Parse throws on text that is not a number, so the program ends
// before any class is created.
int port = args.Length > 1 ? int.Parse(args[1]) : 0;
// Search is true when not given; bool.Parse accepts only "true" or "false", in any letter case.
bool search = args.Length > 2 ? bool.Parse(args[2]) : true;

// The debug switch is created before the driver so that its Log method can be handed to
// driver.setConsole.
SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECGoodWe).Assembly, "SOLNOTEC", false);
debug.onException = (message, ex) => Console.WriteLine($"exception {message}: {ex.Message}");
debug.Start();

SOLNOTECLicenseFiles.ensureDirs();
// Prints each licence entry found in the two folders, with whether it counts as free.
foreach (string folder in new[] { "licensables", "free" })
    foreach (SkuKey entry in SOLNOTECLicenseFiles.list(folder))
        Console.WriteLine($"{folder}: sku {entry.sku}, id {entry.id}, version {entry.version}, free {SOLNOTECLicenseFiles.isFree(entry)}");
string version = SOLNOTECHomeVersion.version();
// An empty version string is printed as "unknown".
Console.WriteLine("control system version: " + (version == string.Empty ? "unknown" : version));

// Builds one report line: name and availability, then, for a sensor only, each measurement whose
// has flag is set, e.g. "Meter: available True, power 1200 W, energy 3.5 kWh".
string describe(SOLNOTECBaseDevice device)
{
    string text = $"{device.Name}: available {device.isAvailable}";
    if (device is SOLNOTECSensorDevice s)
    {
        if (s.powerMeter.hasPower) text += $", power {s.powerMeter.power} W";
        if (s.powerMeter.hasEnergy) text += $", energy {s.powerMeter.energy} kWh";
        if (s.powerMeter.hasVoltage) text += $", voltage {s.powerMeter.voltage} V";
        if (s.powerMeter.hasAmperage) text += $", current {s.powerMeter.amperage} A";
        if (s.hasBatteryLevel) text += $", level {s.batteryLevel} %";
        if (s.hasTemperature) text += $", temperature {s.temperature} °C";
    }
    return text;
}

// Every callback is assigned before Link is called.
SOLNOTECGoodWe driver = new SOLNOTECGoodWe();
driver.setConsole(debug.Log);
driver.onException = (message, ex) => Console.WriteLine($"exception {message}: {ex.Message}");
driver.onError = message => Console.WriteLine("error " + message);
driver.onInvalidIP = () => Console.WriteLine("invalid address: no inverter answers");
driver.onAdd = device => Console.WriteLine("add " + describe(device));
driver.onUpdate = device => Console.WriteLine("update " + describe(device));
driver.onStatus = goodWe =>
{
    foreach (GoodWeInverter inverter in goodWe.Inverters)
        Console.WriteLine($"status {inverter.SerialNumber} {inverter.Model} {inverter.FirmwareVersion} at {inverter.Address}");
};
Console.WriteLine("Link: " + driver.Link(addresses, port, search));

string? line;
// The loop ends at end of input, where ReadLine returns null, or on "quit" with any surrounding
// spaces.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Empty entries are dropped, so repeated spaces make no blank words, and an empty line gives
    // no words and prints nothing.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 1 && words[0] == "refresh")
        driver.Refresh();
    else if (words.Length >= 2 && words[0] == "check")
    {
        // The port is optional and is 0 when missing.
        bool? answer = driver.checkAddress(words[1], words.Length > 2 ? int.Parse(words[2]) : 0);
        // A null answer prints "null", any other prints "true" or "false" in lower case.
        Console.WriteLine("check " + (answer == null ? "null" : answer.ToString()!.ToLowerInvariant()));
    }
    else if (words.Length > 0)
        Console.WriteLine("commands: refresh | check HOST [PORT] | quit");
}
// The driver is disposed before the debug switch whose Log method it was given.
driver.Dispose();
debug.Dispose();
return 0;
