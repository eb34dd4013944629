/*
 * Decides whether debug logging is on and starts or stops the Logger to match. The state is on
 * when the switch was created with atStart, when either of two flag files in the "debug" folder
 * exists, or when the optional alsoOn callback returns true. Start creates the file watchers and,
 * if alsoOn is set, a poller that checks the callback. Every source funnels into OnWatch, which
 * applies a change under a lock and reports it through onChanged.
 */
using System;
using Crestron.SimplSharp;
using System.Reflection;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool>? onChanged;
        public Action<string, Exception>? onException;
        public Action<string>? onConsole;
        public Func<bool>? alsoOn;

        private SOLNOTECLogger logger_ = new SOLNOTECLogger();
        public SOLNOTECLogger Logger { get => logger_; private set => logger_ = value; }

        private SOLNOTECFileFlag? driverFlag = null;
        private SOLNOTECFileFlag? developmentFlag = null;
        private SOLNOTECPolling? polling = null;

        private bool isOn_ = false;
        public bool isOn { get => isOn_; private set => isOn_ = value; }

        string driverVersion_ = "V1.0.0";
        public string driverVersion { get => driverVersion_; private set => driverVersion_ = value; }

        Assembly assembly_;
        readonly string module_;

        /// <summary>
        /// Also a permanent input to OnWatch: once true, debug mode cannot be turned off.
        /// </summary>
        bool atStart_;

        readonly object sync_ = new object();
        /// <summary>
        /// Last value returned by alsoOn, so OnTimedout reacts only to changes.
        /// </summary>
        bool alsoOn_ = false;

        bool disposed_;

        /// <summary>
        /// With atStart the logger starts right away, before Start is called.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            assembly_ = assembly;
            module_ = module;
            atStart_= atStart;
            isOn = atStart;
            if (isOn)
                On();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose()");
            disposed_ = true;
            polling?.Dispose();
            driverFlag?.Dispose();
            developmentFlag?.Dispose();
            Logger?.Stop();
        }

        /// <summary>
        /// Set alsoOn before calling this: it is checked only here, so setting it later leaves
        /// polling off. One flag file is named after the assembly, the other is "development".
        /// </summary>
        public void Start()
        {
            string driver= assembly_.GetName().Name;
            // An empty version, such as when the embedded yaml is missing, falls back to the
            // default.
            driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly_);
            if (driverVersion == string.Empty)
                driverVersion = "V1.0.0"; // default
            onConsole?.Invoke($"SOLNOTECDebugSwitch.Start(1): driver:{driver}");
            if (atStart_)
                CrestronConsole.PrintLine($"{module_}:{driverVersion} starting...");
            driverFlag = new SOLNOTECFileFlag("debug", driver);
            developmentFlag = new SOLNOTECFileFlag("debug", "development");
            foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[] { driverFlag, developmentFlag })
            {
                flag.onException = OnException;
                flag.onChanged = OnWatch;
                flag.Start();
            }
            if (alsoOn == null)
                return;
            polling = new SOLNOTECPolling();
            polling.lowPriority = false; // IMPORTANT
            polling.onException = OnException;
            polling.onTimedout = OnTimedout;
            polling.Start(30);
            // Called directly so the callback's current value counts before the first poll.
            OnTimedout();
        }

        /// <summary>
        /// An exception from alsoOn is reported and counts as false.
        /// </summary>
        void OnTimedout()
        {
            if (disposed_)
                return;
            bool alsoOn = false;
            try { alsoOn = this.alsoOn?.Invoke() ?? false; }
            catch (Exception ex)
            {
                onException?.Invoke("from this.alsoOn", ex);
            }
            if (alsoOn == alsoOn_)
                return; // unchanged
            alsoOn_ = alsoOn;
            OnWatch();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        void OnWatch()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.OnWatch()");
            if (disposed_)
                return;
            lock (sync_)
            {
                // Recomputed from the current state of all sources each time rather than from the
                // event that triggered it.
                bool on = atStart_ || alsoOn_ || (driverFlag?.isSet ?? false) || (developmentFlag?.isSet ?? false);
                if (on == isOn)
                    return;
                CrestronConsole.PrintLine($"{module_}:{driverVersion} debug mode is {(on ? "on" : "off")}");
                isOn = on;
                if (on)
                    On();
                else
                    Logger.Stop();
            }
            // Outside the lock, and reached only when the state actually changed.
            onChanged?.Invoke(isOn);
        }

        void On()
        {
            // An existing displayMessage handler is kept; OnPrint is used only when none is set.
            Logger.Start();
            if (Logger.displayMessage == null)
                Logger.displayMessage = OnPrint;
        }

        void OnException(string message, Exception ex)
        {
            onException?.Invoke(message, ex);
        }
        /// <summary>
        /// Adapter so the file flags' onChanged can call OnWatch; the flag value is ignored.
        /// </summary>
        void OnWatch(bool flag) { OnWatch(); }
        void OnPrint(string message) { CrestronConsole.PrintLine($"{module_}:{message}"); }
    }
}
