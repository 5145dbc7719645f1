// Stand-in: the machine that the stand-ins of the diagnosis library and of the Windows app-service API
// answer from, one JSON file named by the environment variable STANDIN_MACHINE (unset: an empty machine).
// What the monitor changes is written back to the same file.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Hp.PrintScanDoctor
{
    internal static class StandInMachine
    {
        static string FileName => Environment.GetEnvironmentVariable("STANDIN_MACHINE");

        internal static JObject Load()
        {
            return string.IsNullOrEmpty(FileName) ? new JObject() : JObject.Parse(File.ReadAllText(FileName));
        }

        internal static void Update(Action<JObject> change)
        {
            JObject machine = Load();
            change(machine);
            if (!string.IsNullOrEmpty(FileName))
            {
                File.WriteAllText(FileName, machine.ToString());
            }
        }
    }
}
