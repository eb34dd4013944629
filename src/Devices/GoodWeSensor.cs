/*
 * A read-only sensor for one inverter figure that stores delivered readings and tells the caller
 * whether anything changed. Each Deliver overload compares new values with what the base device
 * last held and writes them. It then passes the result through Seen, which also marks the sensor
 * available on its first delivery.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class GoodWeSensor : SOLNOTECSensorDevice
    {
        GoodWeInverter inverter_ = null!;
        public GoodWeInverter Inverter { get => inverter_; private set => inverter_ = value; }

        string baseName_ = null!;
        public string BaseName { get => baseName_; private set => baseName_ = value; }

        public GoodWeSensor(GoodWeInverter inverter, string id, string name)
        {
            Inverter = inverter;
            ID = id;
            Name = name;
            BaseName = name;
            Address = inverter.Address;
            Manufacturer = SOLNOTECGoodWe.cManufacturer;
            hasTransition = false; // we'll use our own
            isReadOnly = true; // we cannot control this device
        }

        /// <summary>
        /// A change is reported when the base shows no earlier value or the value differs; a null
        /// energy leaves the stored energy untouched.
        /// </summary>
        internal bool Deliver(double power, double? energy)
        {
            onConsole?.Invoke($"Deliver({ID}) power:{power}, energy:{energy}");
            bool flag = false;
            flag |= !powerMeter.powerReported || powerMeter.power != power;
            powerMeter.power = power;
            if (energy != null)
            {
                flag |= !powerMeter.energyReported || powerMeter.energy != (double)energy;
                powerMeter.energy = (double)energy;
            }
            return Seen(flag);
        }

        /// <summary>
        /// Power goes through the first overload and temperature through the temperature overload,
        /// each already calling Seen, before the combined flag goes through Seen once more.
        /// </summary>
        internal bool Deliver(double? batteryLevel, double power, double voltage, double amperage, double? temperature)
        {
            onConsole?.Invoke($"Deliver({ID}) batteryLevel:{batteryLevel}, power:{power}, voltage:{voltage}, amperage:{amperage}, temperature:{temperature}");
            bool flag = Deliver(power, null);
            if (batteryLevel != null)
            {
                // Clamped to 0..100 and rounded half to even, so 104.6 becomes 100 and 42.5
                // becomes 42.
                long batteryLevel_ = (long)(Math.Round(Math.Max(0, Math.Min(100, (double)batteryLevel))));
                flag |= !this.batteryLevelReported || this.batteryLevel != batteryLevel_;
                this.batteryLevel = batteryLevel_;
            }
            flag |= !powerMeter.voltageReported || powerMeter.voltage != voltage;
            powerMeter.voltage = voltage;
            flag |= !powerMeter.amperageReported || powerMeter.amperage != amperage;
            powerMeter.amperage = amperage;
            if (temperature != null)
            {
                flag |= Deliver((double)temperature);
            }
            return Seen(flag);
        }

        /// <summary>
        /// Only the Address changes; nothing is reported as changed and Seen is not called.
        /// </summary>
        internal void Deliver(string serialNumber)
        {
            onConsole?.Invoke($"Deliver({ID}) serialNumber:{serialNumber}");
            Address = serialNumber;
        }

        internal bool Deliver(double temperature)
        {
            onConsole?.Invoke($"Deliver({ID}) temperature:{temperature}");
            bool flag = (!this.temperatureReported || this.temperature != temperature);
            this.temperature = temperature;
            return Seen(flag);
        }

        /// <summary>
        /// The first call on an unavailable sensor always reports a change; lastSeen advances only
        /// when something changed.
        /// </summary>
        private bool Seen(bool flag)
        {
            onConsole?.Invoke($"Seen({ID}) flag:{flag}");
            if (!isAvailable)
            {
                isAvailable = true;
                flag = true;
            }
            if (flag)
            {
                this.lastSeen = DateTime.Now;
            }
            return flag;
        }
    }
}
