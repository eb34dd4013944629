/*
 * Models one inverter as a set of read-only sensors fed from polled register blocks. The driver
 * creates it with an address and id, may rename its sensors with SetIndex, may replace the address
 * with the serial number through DeliverSerialNumber, and then calls Deliver with each register
 * read. Deliver decodes solar, grid, house and battery figures and pushes them into the sensors.
 * It then appends each sensor that reported a change to the caller's list. The Battery sensor is
 * created lazily, only once battery presence is known.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class GoodWeInverter
    {
        public Action<string>? onConsole;
        internal int slot;

        SOLNOTECGoodWe controller_ = null!;
        public SOLNOTECGoodWe Controller { get => controller_; private set => controller_ = value; }

        string address_ = null!;
        public string Address { get => address_; private set => address_ = value; }

        string serialNumber_ = string.Empty;
        public string SerialNumber { get => serialNumber_; internal set => serialNumber_ = value; }

        string model_ = string.Empty;
        public string Model { get => model_; internal set => model_ = value; }

        string firmwareVersion_ = string.Empty;
        public string FirmwareVersion { get => firmwareVersion_; internal set => firmwareVersion_ = value; }

        /// <summary>
        /// Extra addresses, besides Address, under which hasAddress recognises this inverter;
        /// entries are kept unique.
        /// </summary>
        readonly List<string> addresses_ = new List<string>();

        int protocolVersion_;
        public int ProtocolVersion { get => protocolVersion_; private set => protocolVersion_ = value; }

        /// <summary>Consecutive failed reads, counted by the driver.</summary>
        internal int failures;

        /// <summary>False once the reads failed three times in a row.</summary>
        public bool? Connectable { get => failures >= 3 ? false : (bool?)true; }

        int ratedPower_;
        public int RatedPower { get => ratedPower_; internal set => ratedPower_ = value; }

        bool? hasBattery_;
        /// <summary>
        /// Stays null until Deliver sees a nonzero battery mode or the driver sets it; only true
        /// lets Battery be created and fed.
        /// </summary>
        public bool? hasBattery { get => hasBattery_; internal set => hasBattery_ = value; }

        int workMode_;
        public int WorkMode { get => workMode_; private set => workMode_ = value; }

        int batteryMode_;
        public int BatteryMode { get => batteryMode_; private set => batteryMode_ = value; }

        GoodWeSensor solar_ = null!;
        public GoodWeSensor Solar { get => solar_; private set => solar_ = value; }

        GoodWeSensor gridImport_ = null!;
        public GoodWeSensor GridImport { get => gridImport_; private set => gridImport_ = value; }

        GoodWeSensor gridExport_ = null!;
        public GoodWeSensor GridExport { get => gridExport_; private set => gridExport_ = value; }

        GoodWeSensor houseUse_ = null!;
        public GoodWeSensor HouseUse { get => houseUse_; private set => houseUse_ = value; }

        GoodWeSensor? battery_ = null;
        public GoodWeSensor? Battery { get => battery_; private set => battery_ = value; }

        readonly string id_;

        /// <summary>
        /// Address must be assigned before the sensors are built, because each sensor copies the
        /// inverter's Address in its constructor. Sensor ids are id plus a suffix, so id "inv1"
        /// gives "inv1-solar". Only Solar also carries energy and a Celsius temperature; the other
        /// three report power alone. These four get no onConsole, unlike Battery.
        /// </summary>
        public GoodWeInverter(SOLNOTECGoodWe controller, string address, string id)
        {
            Controller = controller;
            Address = address;
            id_ = id;
            Solar = new GoodWeSensor(this, id + "-solar", "Solar");
            GridImport = new GoodWeSensor(this, id + "-gridimport", "Grid Import");
            GridExport = new GoodWeSensor(this, id + "-gridexport", "Grid Export");
            HouseUse = new GoodWeSensor(this, id + "-houseuse", "House Use");
            Solar.powerMeter.hasPower = true;
            Solar.powerMeter.hasEnergy = true;
            Solar.hasTemperature = true;
            Solar.isCelsius = true;
            GridImport.powerMeter.hasPower = true;
            GridExport.powerMeter.hasPower = true;
            HouseUse.powerMeter.hasPower = true;
        }

        /// <summary>
        /// Yields the four fixed sensors in a fixed order, then Battery once it exists, so loops
        /// over it reach Battery only after Deliver has created it.
        /// </summary>
        public IEnumerable<GoodWeSensor> Sensors
        {
            get
            {
                yield return Solar;
                yield return GridImport;
                yield return GridExport;
                yield return HouseUse;
                if (Battery != null)
                    yield return Battery;
            }
        }

        /// <summary>
        /// Values 0 to 5 map to a generic label; any other value gives an empty string.
        /// </summary>
        public string WorkModeText
        {
            get
            {
                switch (WorkMode)
                {
                    case 0: return "Work mode 0";
                    case 1: return "Work mode 1";
                    case 2: return "Work mode 2";
                    case 3: return "Work mode 3";
                    case 4: return "Work mode 4";
                    case 5: return "Work mode 5";
                    default: return string.Empty;
                }
            }
        }

        /// <summary>
        /// Same mapping as WorkModeText, applied to BatteryMode.
        /// </summary>
        public string BatteryModeText
        {
            get
            {
                switch (BatteryMode)
                {
                    case 0: return "Battery mode 0";
                    case 1: return "Battery mode 1";
                    case 2: return "Battery mode 2";
                    case 3: return "Battery mode 3";
                    case 4: return "Battery mode 4";
                    case 5: return "Battery mode 5";
                    default: return string.Empty;
                }
            }
        }

        /// <summary>
        /// The previous address is no longer matched by hasAddress unless it was added with
        /// addAddress. A Battery created later copies the new Address through its constructor.
        /// </summary>
        internal void DeliverSerialNumber(string serialNumber)
        {
            onConsole?.Invoke($"GoodWeInverter.DeliverSerialNumber({Address}) serialNumber:{serialNumber}");
            Address = serialNumber;
            foreach (GoodWeSensor sensor in Sensors)
            {
                sensor.Deliver(serialNumber);
            }
        }

        internal void addAddress(string address)
        {
            onConsole?.Invoke($"GoodWeInverter.addAddress({Address}) address:{address}");
            // hasAddress also checks Address, so an alias equal to the current Address is not
            // stored.
            if (!hasAddress(address))
                addresses_.Add(address);
        }

        internal bool hasAddress(string address)
        {
            return Address == address || addresses_.Contains(address);
        }

        internal void setProtocol(int protocolVersion)
        {
            ProtocolVersion = protocolVersion;
        }

        /// <summary>
        /// Each sensor's name becomes its base name plus the index, so index 2 gives "Solar 2"; a
        /// Battery created afterwards takes the same suffix in Deliver.
        /// </summary>
        internal void SetIndex(int index)
        {
            onConsole?.Invoke($"GoodWeInverter.SetIndex({Address}) index:{index}");
            foreach (GoodWeSensor sensor in Sensors)
            {
                sensor.Name = string.Format("{0} {1}", sensor.BaseName, index);
            }
        }

        /// <summary>
        /// registers must reach at least index 91 plus whatever SOLNOTECModbus.uint32 reads from
        /// there; batteryRegisters may be null and otherwise needs at least eight entries. Solar
        /// can be appended to changed twice, once for power and once for temperature.
        /// </summary>
        internal void Deliver(ushort[] registers, ushort[] batteryRegisters, List<SOLNOTECBaseDevice> changed, Action<string> log)
        {
            onConsole?.Invoke($"GoodWeInverter.Deliver({Address})");
            double pvPower = 0;
            // Four 32-bit values starting at registers 5, 9, 13 and 17 are summed; each is cast to
            // int and clamped at zero, so one that comes out negative after the cast adds nothing.
            foreach (int index in new int[] { 5, 9, 13, 17 })
            {
                pvPower += Math.Max(0, (int)SOLNOTECModbus.uint32(registers, index, false));
            }
            // Read as signed 16-bit; below, a positive value is treated as export and a negative
            // one as import.
            double gridPower = (short)registers[40];
            short temperature = (short)registers[76];
            double batteryVoltage = Math.Round(registers[80] / 10d, 1);
            // Kept as a magnitude here; its sign is reapplied from the direction of battery power
            // at the end.
            double batteryCurrent = Math.Round(Math.Abs((short)registers[81]) / 10d, 1);
            double batteryPower = SOLNOTECModbus.int32(registers, 82, false);
            BatteryMode = registers[84];
            WorkMode = registers[87];
            double totalEnergy = Math.Round(SOLNOTECModbus.uint32(registers, 91, false) / 10d, 1);
            // Battery mode 0 zeroes battery power so it plays no part in the house figure or the
            // battery sensor.
            if (BatteryMode == 0)
                batteryPower = 0;
            // Solar plus battery minus grid, floored at zero. Example: pv 3000, battery 500 and
            // grid -1200 give 3000 + 500 + 1200 = 4700; with grid +1000 instead the result is
            // 2500.
            double houseUse = Math.Max(0, pvPower + batteryPower - gridPower);
            onConsole?.Invoke(string.Format("GoodWeInverter.Deliver({0}) pv:{1}, grid:{2}, battery:{3}, batteryMode:{4}, house:{5}, workMode:{6}",
                Address, pvPower, gridPower, batteryPower, BatteryModeText, houseUse, WorkModeText));
            if (Solar.Deliver(pvPower, totalEnergy))
                changed.Add(Solar);
            // -1 and short.MaxValue are skipped as no-reading values; otherwise the raw value is
            // in tenths, so 253 becomes 25.3 degrees.
            if (temperature != -1 && temperature != short.MaxValue && Solar.Deliver(temperature / 10d))
                changed.Add(Solar);
            // Example: gridPower -1200 gives import 1200 and export 0; gridPower 800 gives import
            // 0 and export 800.
            if (GridImport.Deliver(Math.Max(0, -gridPower), null))
                changed.Add(GridImport);
            if (GridExport.Deliver(Math.Max(0, gridPower), null))
                changed.Add(GridExport);
            if (HouseUse.Deliver(houseUse, null))
                changed.Add(HouseUse);
            // Presence is only inferred as true, and only while still null, so a false set by the
            // driver is never overridden.
            if (BatteryMode != 0 && hasBattery == null)
                hasBattery = true;
            // With hasBattery null or false, no battery sensor is built or fed.
            if (hasBattery != true)
                return;
            // Built on first need, it gets this inverter's onConsole and, if SetIndex already
            // renamed Solar, the same suffix: "Solar 2" yields "Battery 2".
            if (Battery == null)
            {
                Battery = new GoodWeSensor(this, id_ + "-battery", "Battery") { onConsole = onConsole };
                Battery.hasBatteryLevel = true;
                Battery.hasTemperature = true;
                Battery.isCelsius = true;
                Battery.powerMeter.hasPower = true;
                Battery.powerMeter.hasVoltage = true;
                Battery.powerMeter.hasAmperage = true;
                if (Solar.Name != Solar.BaseName)
                    Battery.Name = Battery.BaseName + Solar.Name.Substring(Solar.BaseName.Length);
            }
            double? batteryLevel = null;
            double? batteryTemperature = null;
            // Level comes from battery register 7 and temperature from register 3, in tenths with
            // the same skipped values; without the block both stay null and the sensor keeps its
            // earlier level and temperature.
            if (batteryRegisters != null)
            {
                batteryLevel = batteryRegisters[7];
                short rawTemperature = (short)batteryRegisters[3];
                if (rawTemperature != -1 && rawTemperature != short.MaxValue)
                    batteryTemperature = rawTemperature / 10d;
            }
            // Power is negated for the sensor and the current takes the same sign; batteryPower
            // 600 with a current magnitude of 2.5 gives power -600 and amperage -2.5.
            double power = -batteryPower;
            if (Battery.Deliver(batteryLevel, power, batteryVoltage, power < 0 ? -batteryCurrent : batteryCurrent, batteryTemperature))
                changed.Add(Battery);
        }
    }
}
