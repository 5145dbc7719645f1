/*
 * Drives the monitor through its start-up gates on variants of the example machine; each test
 * changes a field or two and checks what the run wrote back. A stopped diagnosis service leaves
 * the machine untouched. A removed companion app makes the monitor unregister and uninstall
 * itself, then exit before Main ends. A roam queue gets its driver upgraded and keeps a stored
 * address that is not a full IPv4 address. Without a roam queue, the smart driver is installed
 * only for a plus user. Tests with two runs start one without awaiting it, so both processes
 * overlap.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.PrinterHealthMonitor.Tests
{
    public class ServiceGateTest
    {
        [Fact]
        public async Task ServiceNotRunning_NothingIsDone()
        {
            JObject machine = MonitorRun.ExampleMachine();
            machine["psdrServiceRunning"] = false;

            MonitorRun run = await MonitorRun.Start(machine, MonitorRun.ExampleMonitorConfig());

            Assert.Contains("PSDr NT Service is not running", run.Output);
            Assert.Null(run.Machine["initialized"]);
            Assert.Null(run.Machine["smartDriverUpgraded"]);
            // The stored address is the example's unchanged value, which shows the roam-queue step
            // did not run.
            Assert.Equal("192.168.1.44", (string)run.Machine["driverProperties"]["IXVEVO Smart Printing"]["JobLocalNW_Device_IPAddress"]);
        }
    }

    public class SelfCleanUpTest
    {
        [Fact]
        public async Task CompanionAppRemoved_MonitorRemovesItselfAndExits()
        {
            JObject machine = MonitorRun.ExampleMachine();
            // An empty apps list makes both IsAppInstalled and the app-service connection fail.
            machine["apps"] = new JArray();

            MonitorRun run = await MonitorRun.Start(machine, MonitorRun.ExampleMonitorConfig());

            Assert.Equal(0, run.ExitCode);
            Assert.True((bool)run.Machine["monitorServiceUnregistered"]);
            Assert.True((bool)run.Machine["ntServiceAndMonitorUninstalled"]);
            Assert.Null(run.Machine["smartDriverUpgraded"]);
            // The missing Exit Main line shows the process left before Main returned, even though
            // it exited with code 0.
            Assert.DoesNotContain("Exit Main", run.Output);
        }
    }

    public class RoamQueueTests
    {
        static string StoredAddress(MonitorRun run)
        {
            return ((string)run.Machine["driverProperties"]["IXVEVO Smart Printing"]["JobLocalNW_Device_IPAddress"]).Trim();
        }

        [Fact]
        public async Task PrinterAddressChanged_NewAddressStoredInStoredFamily_DriverUpgraded()
        {
            JObject invalidMachine = MonitorRun.ExampleMachine();
            // An address that is not a full IPv4 address is kept as stored, yet the driver is
            // still upgraded.
            invalidMachine["driverProperties"]["IXVEVO Smart Printing"]["JobLocalNW_Device_IPAddress"] = "192.168.1";
            Task<MonitorRun> invalid = MonitorRun.Start(invalidMachine, MonitorRun.ExampleMonitorConfig());

            // The printer is now found at an IPv6 address, after a printer without a UUID; the stored IPv4 address gets its IPv4 address.
            JObject machine = MonitorRun.ExampleMachine();
            ((JArray)machine["onlinePrinters"]).Insert(0, JObject.Parse("{\"modelName\": \"Jet 100\", \"ipAddress\": \"192.168.1.50\", \"connection\": \"Network\"}"));
            MonitorRun run = await MonitorRun.Start(machine, MonitorRun.ExampleMonitorConfig());
            Assert.Equal("192.168.1.45", StoredAddress(run));
            Assert.True((bool)run.Machine["smartDriverUpgraded"]);
            // A roam queue is present, so the driver is upgraded rather than installed.
            Assert.Null(run.Machine["smartDriverInstalled"]);

            MonitorRun invalidRun = await invalid;
            Assert.Equal("192.168.1", StoredAddress(invalidRun));
            Assert.True((bool)invalidRun.Machine["smartDriverUpgraded"]);
        }
    }

    public class SmartDriverTest
    {
        [Fact]
        public async Task NoRoamQueue_SmartDriverInstalledForPlusAccountOnly()
        {
            JObject plus = MonitorRun.ExampleMachine();
            plus.Remove("roamQueue");
            // DeepClone keeps the two machines separate, so setting userType changes only the
            // standard one.
            JObject standard = (JObject)plus.DeepClone();
            standard["userType"] = "Standard";
            Task<MonitorRun> standardRun = MonitorRun.Start(standard, MonitorRun.ExampleMonitorConfig());

            MonitorRun plusRun = await MonitorRun.Start(plus, MonitorRun.ExampleMonitorConfig());
            Assert.True((bool)plusRun.Machine["smartDriverInstalled"]);
            Assert.Null(plusRun.Machine["smartDriverUpgraded"]);

            // A standard user gets no install even though there is no roam queue.
            Assert.Null((await standardRun).Machine["smartDriverInstalled"]);
        }
    }
}
