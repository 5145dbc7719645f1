using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.PrinterHealthMonitor.Tests
{
    public class DiagnosisTest
    {
        // The example machine: a queue matched by UUID, one by full model name, a queue of another maker,
        // a scan-only queue, a USB queue whose printer is on the network, and the roam queue;
        // ahead of them, queues without PnP data, which must not end the matching.
        [Fact]
        public async Task Report_HoldsMatchedQueuesAndRoamQueue_WithoutLowInkTest()
        {
            JObject machine = MonitorRun.ExampleMachine();
            ((JArray)machine["printQueues"]).Insert(0, JObject.Parse("{\"name\": \"Velvito Fax\", \"manufacturer\": \"Velvito\", \"containerIDPnPData\": \"\"}"));
            ((JArray)machine["printQueues"]).Insert(0, JObject.Parse("{\"name\": \"Microsoft Print to PDF\", \"manufacturer\": \"Microsoft\"}"));

            MonitorRun run = await MonitorRun.Start(machine, MonitorRun.ExampleMonitorConfig());

            Assert.Equal(9, Regex.Matches(run.Report, "TEST ID: ").Count);
            foreach (string queue in new[] { "Velvito Desk 4100 (Network)", "Velvito Jet 2100", "IXVEVO Smart Printing" })
            {
                Assert.Equal(3, Regex.Matches(run.Report, "Print Queue Name: " + Regex.Escape(queue) + "\r\n").Count);
            }
            Assert.DoesNotContain("LowInkTest", run.Report);
            Assert.Contains("=====> Print spooler stalled", run.Report);
            Assert.Contains("[DriverOutdated", run.Report);
            Assert.Contains("=====> Printer not reachable at 192.168.1.44", run.Report);
        }
    }

    public class NoQueueMatchedTest
    {
        [Fact]
        public async Task NoQueueMatched_NoReportEntries_SpoolerRunning()
        {
            JObject machine = MonitorRun.ExampleMachine();
            machine["onlinePrinters"] = new JArray();
            machine["spoolerRunning"] = false;
            machine.Remove("roamQueue");

            MonitorRun run = await MonitorRun.Start(machine, MonitorRun.ExampleMonitorConfig());

            Assert.Equal("", run.Report);
            Assert.True((bool)run.Machine["spoolerRunning"]);
        }
    }
}
