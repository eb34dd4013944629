/*
 * Finds and caches the control system's OS version by running the console command "VER -l" and
 * parsing the line for a CP4 or CP3 processor. version and atLeast both run ensure under one lock,
 * so only one lookup runs at a time. A version once found is never queried again.
 */
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using System;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
        public static Action<string>? onConsole;
        public static Action<string, Exception>? onException;
        readonly static object sync_ = new object();
        static string version_ = string.Empty;
        static int major = 0;
        static int minor = 0;
        static int attempts = 0;
        static int lastAttempt = 0;

        /// <summary>
        /// Returns an empty string while the version is still unknown.
        /// </summary>
        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version()");
            lock (sync_)
            {
                ensure();
                return version_;
            }
        }

        /// <summary>
        /// Returns unknown while no version is known. Example: with version 2.7, atLeast(2, 5) and
        /// atLeast(1, 9) are true, while atLeast(2, 8) and atLeast(3, 0) are false.
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast(1, {major}, {minor})");
            lock (sync_)
            {
                ensure();
                if (version_ == string.Empty) return unknown;
                return SOLNOTECHomeVersion.major > major ||
                    (SOLNOTECHomeVersion.major == major && (SOLNOTECHomeVersion.minor >= minor));
            }
        }

        static void ensure()
        {
            if (version_ != string.Empty) return;
            // The first three attempts run on demand; after that, at most one runs per 60000
            // milliseconds of TickCount.
            if (attempts >= 3 && System.Environment.TickCount - lastAttempt < 60000) return;
            ++attempts;
            lastAttempt = System.Environment.TickCount;
            onConsole?.Invoke($"SOLNOTECHomeVersion.ensure() tentative {attempts}");
            try
            {
                string resp = String.Empty;
                bool flag = CrestronConsole.SendControlSystemCommand("VER -l", ref resp);
                Match match = find(resp);
                onConsole?.Invoke($"SendControlSystemCommand returned {flag} success {match.Success}");
                if (!match.Success) return;
                // If int.Parse fails on an oversized number, the catch below handles it and the
                // version stays unknown.
                major = int.Parse(match.Groups[2].Value);
                minor = int.Parse(match.Groups[3].Value);
                version_ = match.Groups[1].Value;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECHomeVersion.ensure()", ex);
            }
        }

        /// <summary>
        /// Tries the CP4 label first, then CP3; the version is the following whitespace-free token,
        /// starting with major.minor. Example: "CP4 OS Version: 2.7.1b" gives group 1 "2.7.1b",
        /// major 2, minor 7.
        /// </summary>
        private static Match find(string resp)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.find()");
            Match match = Match.Empty;
            string[] toSearchFor = new string[]
            {
            "CP4 OS Version:",
            "CP3 OS Version:"
            };
            foreach (string pat in toSearchFor)
            {
                match = Regex.Match(resp ?? string.Empty, Regex.Escape(pat) + @"\s+((\d+)[.](\d+)[^ \t\r\n]*)");
                if (match.Success)
                    break;
            }
            return match;
        }
    }
}
