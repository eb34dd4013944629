namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The power meter of a sensor. A value counts as reported once it has been set.
    /// </summary>
    public class SOLNOTECPowerMeter
    {
        double power_, energy_, voltage_, amperage_;
        public bool hasPower, hasEnergy, hasVoltage, hasAmperage;
        public bool powerReported { get; private set; }
        public bool energyReported { get; private set; }
        public bool voltageReported { get; private set; }
        public bool amperageReported { get; private set; }
        public double power { get => power_; set { power_ = value; powerReported = true; } }
        public double energy { get => energy_; set { energy_ = value; energyReported = true; } }
        public double voltage { get => voltage_; set { voltage_ = value; voltageReported = true; } }
        public double amperage { get => amperage_; set { amperage_ = value; amperageReported = true; } }
    }

    /// <summary>
    /// A read-only device that reports measurements. A value counts as reported once it has been
    /// set.
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        long batteryLevel_;
        double temperature_;
        public SOLNOTECPowerMeter powerMeter { get; } = new SOLNOTECPowerMeter();
        public bool hasBatteryLevel { get; set; }
        public bool hasTemperature { get; set; }
        public bool isCelsius { get; set; }
        public bool batteryLevelReported { get; private set; }
        public bool temperatureReported { get; private set; }
        public long batteryLevel { get => batteryLevel_; set { batteryLevel_ = value; batteryLevelReported = true; } }
        public double temperature { get => temperature_; set { temperature_ = value; temperatureReported = true; } }
    }
}
