// Stand-in for the diagnosis library's main class, which drives the print system and the printers.
// It answers from the machine file (StandInMachine) and records there what the monitor changes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.Shared.Utils;
using Newtonsoft.Json.Linq;

namespace Hp.PrintScanDoctor
{
    public class PrintScanDoctor
    {
        public bool IsPsdrServiceRunning()
        {
            return (bool?)StandInMachine.Load()["psdrServiceRunning"] == true;
        }

        public PsdrResult IsAppInstalled(string packageFamilyName)
        {
            bool installed = StandInMachine.Load()["apps"]?.Any(app => (string)app["packageFamilyName"] == packageFamilyName) == true;
            return installed ? PsdrResult.Success : PsdrResult.Failure;
        }

        public PsdrUserTypeResponse GetUserType()
        {
            string userType = (string)StandInMachine.Load()["userType"];
            return new PsdrUserTypeResponse { Result = PsdrResult.Success, UserType = userType == null ? UserType.Standard : Enum.Parse<UserType>(userType) };
        }

        public List<HPDevice> DiscoverOnlinePrinters()
        {
            return StandInMachine.Load()["onlinePrinters"]?.ToObject<List<HPDevice>>() ?? new List<HPDevice>();
        }

        public IEnumerable<SystemPrintQueue> GetInstalledSystemPrintQueues(bool includeAllQueues)
        {
            return StandInMachine.Load()["printQueues"]?.ToObject<List<SystemPrintQueue>>() ?? new List<SystemPrintQueue>();
        }

        public bool IsRoamQueueInstalled(out string roamQueueName)
        {
            roamQueueName = (string)StandInMachine.Load()["roamQueue"];
            return !string.IsNullOrEmpty(roamQueueName);
        }

        public PsdrTestResponse RunSingleTest(PsdrTestRequest request)
        {
            Stopwatch watch = Stopwatch.StartNew();
            PsdrTestResponse response = new PsdrTestResponse { Id = request.Id, DiagnoseInfo = new DiagnoseInfo(), FixInfo = new FixInfo() };
            JToken queue = StandInMachine.Load()["printQueues"]?.FirstOrDefault(q => (string)q["name"] == request.PrintQueueName);
            if (queue == null)
            {
                response.DiagnoseInfo.Result = response.FixInfo.Result = PsdrResult.Failure;
                response.DiagnoseInfo.Message = "Print queue [" + request.PrintQueueName + "] is not installed";
            }
            else
            {
                List<JProperty> faults = (queue["faults"]?[request.Id.ToString()] as JObject)?.Properties().ToList() ?? new List<JProperty>();
                response.DiagnoseInfo.Result = faults.Count > 0 ? PsdrResult.FaultsDetected : PsdrResult.Success;
                response.DiagnoseInfo.DetectedProblemsList = faults.Select(fault => new Problem { Description = (string)fault.Value }).ToList();
                response.FixInfo.AttemptedFixActionList = faults.Select(fault => new FixAction { ProblemId = fault.Name, Description = "Fixed: " + fault.Value, Status = PsdrResult.Success }).ToList();
            }
            response.TimeElapsed = watch.Elapsed;
            return response;
        }

        public string GetIPV4AddressFromLEDM(string ipAddress)
        {
            return GetOtherFamilyAddress(ipAddress);
        }

        public string GetIPV6AddressFromLEDM(string ipAddress)
        {
            return GetOtherFamilyAddress(ipAddress);
        }

        // The printer that holds the address answers with its address of the other family.
        string GetOtherFamilyAddress(string ipAddress)
        {
            foreach (JToken printer in StandInMachine.Load()["onlinePrinters"] ?? new JArray())
            {
                if ((string)printer["ipAddress"] == ipAddress) return (string)printer["otherFamilyAddress"];
                if ((string)printer["otherFamilyAddress"] == ipAddress) return (string)printer["ipAddress"];
            }
            return null;
        }

        // downloadBaseUrl (an absolute URL or a folder below the current directory) replaces the URL's scheme and host.
        public string DownloadFile(string url)
        {
            try
            {
                Uri address = new Uri(url);
                string baseUrl = (string)StandInMachine.Load()["downloadBaseUrl"];
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    Uri root = Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri absolute) ? absolute : new Uri(Path.GetFullPath(baseUrl));
                    address = new Uri(root.AbsoluteUri.TrimEnd('/') + address.PathAndQuery);
                }
                LoggerUtil.LogInfo("Downloading [" + address + "]");
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(address);
                }
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp, "Download failed");
                return null;
            }
        }

        public void Initialize(PsdrConfigSettings settings)
        {
            StandInMachine.Update(machine => machine["initialized"] = JObject.FromObject(settings));
        }

        public void CreateOrUpdateScheduledTask(string monitorConfigJson)
        {
            StandInMachine.Update(machine => machine["scheduledTaskList"] = JObject.Parse(monitorConfigJson)["taskList"]);
        }

        public void EnsureSpoolerRunning()
        {
            StandInMachine.Update(machine => machine["spoolerRunning"] = true);
        }

        public void InstallSmartDriver(string driverPackagePath)
        {
            StandInMachine.Update(machine => machine["smartDriverInstalled"] = true);
        }

        public void UpgradeSmartDriver()
        {
            StandInMachine.Update(machine => machine["smartDriverUpgraded"] = true);
        }

        public PsdrResponse UnregisterMonitorService(bool keepMonitorTask)
        {
            StandInMachine.Update(machine => machine["monitorServiceUnregistered"] = true);
            return new PsdrResponse { Result = PsdrResult.Success };
        }

        public void UnInstallNTServiceAndMonitor()
        {
            StandInMachine.Update(machine => machine["ntServiceAndMonitorUninstalled"] = true);
        }
    }
}
