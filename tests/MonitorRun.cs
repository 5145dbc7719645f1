/*
 * Runs the built monitor as a separate dotnet process against a temporary copy of a machine file,
 * then collects what the run left behind for the tests to check. Start gives each run its own temp
 * folder and writes the monitor config there. It points downloadBaseUrl at that folder so
 * downloads resolve into it, and passes the machine file and the folder through STANDIN_MACHINE
 * and TMPDIR. After the process exits, Start rereads the machine file and the report, so each
 * MonitorRun holds the machine's state after that run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// Each run waits 30 s in Main: let all test classes run at once.
[assembly: CollectionBehavior(MaxParallelThreads = -1)]

namespace IXVEVO.PrinterHealthMonitor.Tests
{
    /// <summary>
    /// One start of the built monitor as the system starts it, on a temp copy of a machine file,
    /// with the monitor config (or none) served from its temp folder.
    /// </summary>
    class MonitorRun
    {
        public int ExitCode;
        public string Output;
        public JObject Machine;
        /// <summary>
        /// Null when the monitor wrote no report file; otherwise the report's whole text.
        /// </summary>
        public string Report;

        public static JObject ExampleMachine()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "machine.json")));
        }

        public static string ExampleMonitorConfig()
        {
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "PsdrMonitorConfig.xml"));
        }

        public static async Task<MonitorRun> Start(JObject machine, string monitorConfig)
        {
            // A separate folder per run keeps runs that execute in parallel from sharing config,
            // machine or report files.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "monitor"));
            if (monitorConfig != null)
            {
                File.WriteAllText(Path.Combine(folder, "monitor", "PsdrMonitorConfig.xml"), monitorConfig);
            }
            machine["downloadBaseUrl"] = new Uri(folder).AbsoluteUri;
            string machineFile = Path.Combine(folder, "machine.json");
            File.WriteAllText(machineFile, machine.ToString());

            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "HPPrinterHealthMonitor.dll")) { RedirectStandardOutput = true };
            start.Environment["STANDIN_MACHINE"] = machineFile;
            // On Unix-like systems TMPDIR sets the child's temp path, so the report lands in this
            // run's folder, where it is read below.
            start.Environment["TMPDIR"] = folder;
            using (Process process = Process.Start(start))
            {
                // Reading the output to the end before waiting for exit stops a full output pipe
                // from blocking the child.
                string output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                string report = Path.Combine(folder, "mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt");
                return new MonitorRun
                {
                    ExitCode = process.ExitCode,
                    Output = output,
                    Machine = JObject.Parse(File.ReadAllText(machineFile)),
                    Report = File.Exists(report) ? File.ReadAllText(report) : null,
                };
            }
        }
    }
}
