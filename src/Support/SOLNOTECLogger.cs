using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands each logged message to displayMessage while started.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string>? displayMessage;
        volatile bool started_;

        public void Start() { started_ = true; }

        public void Stop() { started_ = false; }

        public void Log(string message)
        {
            if (started_)
                displayMessage?.Invoke(message);
        }
    }
}
