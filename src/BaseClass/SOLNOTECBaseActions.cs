using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a driver: the callbacks through which it reports to the host, and its link state.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string>? onConsole;
        public Action<string, Exception>? onException;
        public Action<string>? onError;
        public Action<SOLNOTECBaseDevice>? onAdd;
        public Action<SOLNOTECBaseDevice>? onUpdate;
        public Action? onInvalidIP;
        public Action? onBegin;
        public Action? onEnd;

        public string Address { get; set; } = string.Empty;
        public bool isLinked { get; set; }
        public bool isOnline { get; set; }
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        /// <summary>Period of the timed polling, seconds.</summary>
        public int pollingSeconds { get; set; } = 10;

        public virtual void Dispose()
        {
        }
    }
}
