// Stand-in for the control system's console API (SimplSharp), not the real library: only the
// members that src/License calls. Lines go to standard output; the answer to a console command
// comes from the environment variable CONTROL_SYSTEM_ANSWER.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = Environment.GetEnvironmentVariable("CONTROL_SYSTEM_ANSWER") ?? string.Empty;
            return response != string.Empty;
        }
    }
}
