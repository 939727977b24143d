using System;
using System.Diagnostics;
using MidaDex.Logging;

namespace MidaDex.Example
{
    static class Program
    {
        static void Main()
        {
            Logger.EventLogSource = "MidaDex.Example";

            // The first message creates the listeners from App.config, so port 9999 opens now.
            Logger.Log("Example started");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Logger.Log(
                    line,
                    EventLogEntryType.Information);
            }

            Trace.Close();
        }
    }
}
