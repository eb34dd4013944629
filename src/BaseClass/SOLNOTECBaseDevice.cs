/*
 * Holds the identity, address, availability and last-seen time of a device a driver publishes; it
 * has no behaviour, so whoever creates or updates it sets every value.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device that a driver publishes to the host.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public Action<string>? onConsole;
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public bool hasTransition { get; set; }
        public bool isReadOnly { get; set; }
        public bool isAvailable { get; set; }
        public DateTime lastSeen { get; set; }
    }
}
