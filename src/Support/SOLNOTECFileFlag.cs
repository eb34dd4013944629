using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while the file "&lt;name&gt;.txt" exists in the folder. Once started, it
    /// looks every second and calls onChanged when the file appears or goes.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool>? onChanged;
        public Action<string, Exception>? onException;

        readonly string folder_;
        readonly string name_;
        readonly SOLNOTECPolling polling_ = new SOLNOTECPolling();
        bool last_;

        public SOLNOTECFileFlag(string folder, string name)
        {
            folder_ = folder;
            name_ = name;
        }

        public bool isSet { get { return SOLNOTECFile.Exists(folder_, name_); } }

        public void Start()
        {
            last_ = isSet;
            polling_.onException = (message, ex) => onException?.Invoke(message, ex);
            polling_.onTimedout = () =>
            {
                bool set = isSet;
                if (set == last_)
                    return;
                last_ = set;
                onChanged?.Invoke(set);
            };
            polling_.Start(1);
        }

        public void Dispose()
        {
            polling_.Dispose();
        }
    }
}
