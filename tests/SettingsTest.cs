/*
 * Checks that the telemetry settings the monitor passes to Initialize follow the downloaded
 * config, and what they become when no config exists. Three runs overlap: two are started without
 * awaiting before the third is awaited.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.PrinterHealthMonitor.Tests
{
    public class SettingsTest
    {
        // The example's companion app gives opt-in on and frequency 14.
        [Fact]
        public async Task DownloadedSettings_ReachInitialize()
        {
            // Setting 2 with a printer list: the list arrives as given, frequency 0 becomes 7 and
            // opt-in stays on.
            Task<MonitorRun> selectedModels = MonitorRun.Start(MonitorRun.ExampleMachine(),
                "{\"telemetrySendingSetting\": 2, \"telemetrySendingFrequency\": 0, \"telemetryEnabledPrintersList\": [\"Desk 4100\", \"Jet 2100\"]}");
            // With no config, Initialize still gets opt-in on and frequency 7 rather than the
            // companion app's 14, and no scheduled task list is written.
            Task<MonitorRun> noConfig = MonitorRun.Start(MonitorRun.ExampleMachine(), null);

            // Setting 1 turns opt-in off, frequency 30 passes through unchanged, and the taskList
            // reaches CreateOrUpdateScheduledTask.
            MonitorRun optOut = await MonitorRun.Start(MonitorRun.ExampleMachine(),
                "{\"telemetrySendingSetting\": 1, \"telemetrySendingFrequency\": 30, \"taskList\": [{\"name\": \"Daily\"}]}");
            Assert.False((bool)optOut.Machine["initialized"]["userOptInValue"]);
            Assert.Equal(30, (int)optOut.Machine["initialized"]["telemetrySendingFrequency"]);
            Assert.Equal("Daily", (string)optOut.Machine["scheduledTaskList"][0]["name"]);

            // The other runs are awaited only now, so all three monitor processes, each waiting in
            // Main, run at the same time.
            JToken selected = (await selectedModels).Machine["initialized"];
            Assert.Equal(new[] { "Desk 4100", "Jet 2100" }, selected["telemetryEnabledPrintersList"].ToObject<string[]>());
            Assert.Equal(7, (int)selected["telemetrySendingFrequency"]);
            Assert.True((bool)selected["userOptInValue"]);

            MonitorRun none = await noConfig;
            Assert.Equal(7, (int)none.Machine["initialized"]["telemetrySendingFrequency"]);
            Assert.True((bool)none.Machine["initialized"]["userOptInValue"]);
            Assert.Null(none.Machine["scheduledTaskList"]);
        }
    }
}
