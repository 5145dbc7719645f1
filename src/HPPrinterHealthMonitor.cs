/*
 * Runs once per process as a printer health monitor. Main builds the monitor and calls Start; if
 * the PSDr service is running, Start applies downloaded telemetry settings and then either removes
 * the monitor (when the app check returns Failure) or runs the monitor task. The task discovers
 * online devices and matches installed print queues to them by container ID, full model name or
 * USB model name. It runs every test except LowInkTest on each matched queue and on the roam
 * queue, and writes the results to one report in the temp directory. The device list and the
 * static roam-queue flag set while testing are reused afterwards to refresh the roam queue's
 * stored printer IP and UUID and to upgrade or install the smart driver, so RunAllTests must come
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using IXVEVO.PrinterHealthMonitor.AppService;

using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Shared.Utils;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.FunctionProvider;

using Newtonsoft.Json.Linq;
namespace IXVEVO.PrinterHealthMonitor
{
    class HPPrinterHealthMonitor
    {
        /// <summary>
        /// Values read from "telemetrySendingSetting" in the downloaded config: 0 leaves telemetry
        /// settings as fetched, 1 turns user opt-in off, 2 restricts telemetry to a model list; any
        /// other number falls through like 0.
        /// </summary>
        private const int SendTelemetryForAllModels = 0;
        private const int DontSendTelemetry = 1;
        private const int SendTelemetryForSelectedModels = 2;
        /// <summary>
        /// Frequency values are in days; a downloaded value outside 1..100 is replaced by the
        /// default of 7.
        /// </summary>
        private const int DefaultTelemetrySendingFrequency = 7; //7 days
        private const int MinTelemetrySendingFrequency = 1;    //1 day
        private const int MaxTelemetrySendingFrequency = 100; // 100 days

        /// <summary>
        /// Holds the path the report was last written to; set only by WriteDiagonasticData().
        /// </summary>
        static string absolutefilename = null;
        /// <summary>
        /// Static buffer that every formatted test result is appended to during RunAllTests; it is
        /// flushed to disk in one write at the end, overwriting any earlier report.
        /// </summary>
        static string DiagnosticsOutputBuffer = "";

        /// <summary>
        /// Filled by GetSelectedQueuesToDiagonase and read again later by
        /// PerformRqueueTargetPrinterUuidAndIpMatch, so the roam-queue update relies on discovery
        /// having already run.
        /// </summary>
        List<HPDevice> onlinePrinters;
        private PrintScanDoctor psdr;

        #region Start
        /// <summary>
        /// Constructor of the HPPrinterHealthMonitor class
        /// </summary>
        public HPPrinterHealthMonitor()
        {
            // psdr is still null at this point, so a new PrintScanDoctor is always created; every
            // later service call goes through this single instance.
            psdr = psdr ?? new PrintScanDoctor();
        }


        #endregion Start


        #region HpSmart app communication

        /// <summary>
        /// Task.Run plus Wait blocks the calling thread until the async fetch completes. Any
        /// failure, including the AggregateException from Wait, is logged and a default-constructed
        /// response is returned instead of the fetched one.
        /// </summary>
        private HpSmartAppConfigInfoResponse GetAppConfigInfoFromHPSmart()
        {
            LoggerUtil.LogEntry();
            HpSmartAppConfigInfoResponse result = new HpSmartAppConfigInfoResponse();
            try
            {
                Task<HpSmartAppConfigInfoResponse> task = Task.Run(async () => await AppServiceClient.FetchAppConfigInfoFromHPSmart());
                task.Wait();
                result = task.Result;  
            }
            catch(Exception exp)
            {
                LoggerUtil.LogException(exp);
            }
            LoggerUtil.LogExit();
            return result;
        }

 


        #endregion 


        #region Diagonase


        /// <summary>
        /// Builds one text block per test response for the report. A null response yields a single
        /// line naming the queue. Any exception while formatting, such as a null DiagnoseInfo or
        /// FixInfo, is logged and an empty string is returned, so that test adds nothing to the
        /// report.
        /// </summary>
        string GetFormattedStringForRunSingleTest(string printQueueName, PsdrTestResponse response)
        {
            string allTestsResult = "";
            string DetectedProblemsList = "";
            string AttemptedFixActionList = "";

            if (response == null)
            {
                return "\r\nNull response received for [" + printQueueName + "]";
            }

            try
            {
                // The problem list is only written when the diagnosis reports faults; other result
                // codes print just the code and message.
                if (response.DiagnoseInfo.Result == PsdrResult.FaultsDetected)
                {
                    DetectedProblemsList += "\tLIST OF PROBLEMS DETECTED:" + Environment.NewLine;

                    foreach (Problem prob in response.DiagnoseInfo.DetectedProblemsList ?? Enumerable.Empty<Problem>())
                    {
                        DetectedProblemsList += "\t\t=====> " + prob.Description + Environment.NewLine;
                    }

                    DetectedProblemsList += Environment.NewLine;
                }

                // The fix-action section appears whenever the list is non-null, even if it is
                // empty, in which case only the heading is written.
                if (response.FixInfo.AttemptedFixActionList != null)
                {
                    AttemptedFixActionList += "\r\n\r\n\tLIST OF AUTO FIX ACTIONS PERFORMED:";

                    foreach (FixAction fix in response.FixInfo.AttemptedFixActionList ?? Enumerable.Empty<FixAction>())
                    {
                        // ProblemId is padded to 30 characters so the description and status
                        // columns line up across rows.
                        AttemptedFixActionList += string.Format("\r\n\t\t====> [{0}] [{1}] [{2}]", fix.ProblemId.ToString().PadRight(30), fix.Description, fix.Status) ;
                    }

                }

                string DiagnoseResultMessage = "";
                if (!string.IsNullOrEmpty(response.DiagnoseInfo.Message))
                {
                    DiagnoseResultMessage = "\tDIAGNOSE RESULT MESSAGE: " + response.DiagnoseInfo.Message + "\r\n\r\n";
                }

                string FixResultMessage = "";
                if (!string.IsNullOrEmpty(response.FixInfo.Message))
                {
                    FixResultMessage = "\n\tFIX RESULT MESSAGE:" + response.FixInfo.Message + "\r\n\r\n";
                }

                // Section order in the block: test ID, queue name, elapsed time, diagnose code and
                // message, problem list, fix code and message, fix actions, then three blank lines
                // to separate it from the next test.
                allTestsResult = string.Format("\tTEST ID: {0}\r\n\r\n", response.Id) +
                               "\tPrint Queue Name: " + printQueueName + "\r\n\r\n" +
                               string.Format("\tTIME ELAPSED: {0}\r\n\r\n", response.TimeElapsed) +
                               string.Format("\tDIAGNOSE RESULT CODE: {0}\r\n\r\n", response.DiagnoseInfo.Result) +
                               DiagnoseResultMessage +
                               DetectedProblemsList +
                               string.Format("\tFIX RESULT CODE: {0}", response.FixInfo.Result) +
                               FixResultMessage +
                               AttemptedFixActionList + "\r\n\r\n\r\n";
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp);
            }

            return allTestsResult;

        }


         
        string PrintReportFileName
        {
            get
            {
                // Fixed file name in the user's temp directory, so each run replaces the previous
                // report rather than adding a new file.
                return string.Format("{0}{1}mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt", Path.GetTempPath(), Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Always returns true, so the report is written on every run.
        /// </summary>
        bool IsLogDumpingEnabled()
        {
            return true;

        }

        /// <summary>
        /// Writes the whole accumulated buffer with File.WriteAllText, which replaces any existing
        /// content; a write failure is logged and does not stop the run.
        /// </summary>
        void WriteDiagonasticData()
        {
            if (IsLogDumpingEnabled())
            {
                try
                {
                    absolutefilename = PrintReportFileName;
                    File.WriteAllText(absolutefilename, DiagnosticsOutputBuffer);
                    LoggerUtil.LogInfo("Diagnostic report written to [" + absolutefilename + "]");
                }
                catch (Exception exp)
                {
                    LoggerUtil.LogException(exp, "Failed to write the diagnostic report...");
                }
            }
        }

        /// <summary>
        /// Appends one formatted block per response, in test order, for the given queue; nothing is
        /// written to disk here.
        /// </summary>
        void WriteDiagonasticData(string printQueueName, List<PsdrTestResponse> responses)
        {
            foreach (PsdrTestResponse response in responses)
            {
                DiagnosticsOutputBuffer += GetFormattedStringForRunSingleTest(printQueueName, response);
            }
        }
        #endregion Diagonase 


        #region Find PrintQueue for monitoring

       
        /// <summary>
        /// Each entry is a one-pair dictionary mapping the queue name to its match-criteria string,
        /// which later travels with every test request as telemetry selection info. The list is
        /// created lazily, so the caller's list stays null until the first queue is added.
        /// </summary>
        void AddPrintQueue(string printQueueName, string telemtryInfoForQueueSelection, ref List<Dictionary<string, string>> printQueueList)
        {
            //Create a new list if it is null.
            //We use REF because we want the update of the printQueueList 
            //to reflect outside of this function.
            printQueueList = printQueueList ?? new List<Dictionary<string, string>>();


            Dictionary<string, string> QueueMap = new Dictionary<string, string>();
            QueueMap.Add(printQueueName, telemtryInfoForQueueSelection);
            if (!printQueueList.Contains(QueueMap))
            {
                LoggerUtil.LogInfo("=============> Added Print queue [" + printQueueName + "] to the list of queues to be diagnosed");
                printQueueList.Add(QueueMap);
            }
        }

        /// <summary>
        /// Rejects a device/queue pair whose connection types disagree, judged by whether the
        /// port's PnP data contains "usb" (case-insensitive): a network device on a USB port, or a
        /// USB device on a non-USB port, is skipped. If the PnP data is empty, or the device has
        /// any other connection type, the pair is accepted.
        /// </summary>
        bool CheckConnectionTypeAndAddPrintQueue
            (
                string matchingLogic,
                SystemPrintQueue printQueue, 
                HPDevice device, 
                ref List<Dictionary<string, string>> printQueueList
            )
        {
            bool action = false;

            if(!string.IsNullOrEmpty(printQueue.PortNamePnPData))
            {
                if(device.Connection == DeviceConnection.Network
                  && printQueue.PortNamePnPData.ToLower().Contains("usb"))
                {
                    LoggerUtil.LogInfo("Connection type mismatch. [Device : NETWORK] [PrintQueue: USB]. Skipping this queue......");
                    return action;
                }

                if (device.Connection == DeviceConnection.USB
                   && !printQueue.PortNamePnPData.ToLower().Contains("usb"))
                {
                    LoggerUtil.LogInfo("Connection type mismatch. [Device : USB] [PrintQueue: NETWORK]. Skipping this queue......");
                    return action;
                }
            }

            action = true;

            // Records how the match was made, for example
            // "QML=UUIDMatch:UUID=...:IP=...:QCID=...:DMDL=..." with the device's UUID, IP and
            // model and the queue's container ID.
            string QueueSelectionMatchCriteria = "QML=" + matchingLogic + ":UUID=" + device.UUId + ":IP=" + device.IpAddress
                                                            + ":QCID=" + printQueue.ContainerIDPnPData + ":DMDL=" + device.ModelName;
            AddPrintQueue(printQueue.Name, QueueSelectionMatchCriteria, ref printQueueList);
            return action;
        }

        /// <summary>
        /// Case-insensitive substring test on the manufacturer against three names; only queues
        /// that pass are considered for matching.
        /// </summary>
        bool IsHPOrMicrosoftQueue(SystemPrintQueue printQueue)
        {
            return 
            (
                printQueue.Manufacturer.ToLower().Contains("hp") ||
                printQueue.Manufacturer.ToLower().Contains("velvito") ||
                printQueue.Manufacturer.ToLower().Contains("microsoft")
            );
        }

        /// <summary>
        /// A queue matches a device when the queue's container ID contains the device UUID,
        /// ignoring case. If a UUID match is rejected by the connection check, the loop moves on to
        /// the next device; it stops at the first accepted one.
        /// </summary>
        bool PerformUuidMatchAndAddPrintQueue(SystemPrintQueue printQueue, List<HPDevice> onlinePrinters, ref List<Dictionary<string, string>> printQueueList)
        {
            bool action = false;

            foreach (HPDevice device in onlinePrinters ?? Enumerable.Empty<HPDevice>())
            {
                if (!string.IsNullOrWhiteSpace(device.UUId) && !string.IsNullOrEmpty(printQueue.ContainerIDPnPData) && printQueue.ContainerIDPnPData.ToLower().Contains(device.UUId.ToLower()))
                {
                    LoggerUtil.LogInfo("Found ContainerID match for [" + device.ModelName + "][" + device.IpAddress + "]");
                    action = CheckConnectionTypeAndAddPrintQueue("UUIDMatch", printQueue, device, ref printQueueList);
                    if (action)
                    {
                        break;
                    }
                }
            }
            return action;
        }

        /// <summary>
        /// Tried only after UUID matching fails. Each device is checked first by exact full model
        /// name and then, for queues on a USB port, by exact short model name, both ignoring case.
        /// The first pair accepted by the connection check ends the search and returns true.
        /// </summary>
        bool PerformFullModelNameMatchAndAddPrintQueue(SystemPrintQueue printQueue, List<HPDevice> onlinePrinters, ref List<Dictionary<string, string>> printQueueList)
        {
            bool action = false;

            foreach (HPDevice device in onlinePrinters ?? Enumerable.Empty<HPDevice>())
            {
                if (!string.IsNullOrEmpty(device.FullModelName))
                {
                    if (!string.IsNullOrEmpty(printQueue.Name) && printQueue.Name.Equals(device.FullModelName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        LoggerUtil.LogInfo("Found FullModelName match for [" + device.FullModelName + "][" + device.IpAddress + "]");
                        action = CheckConnectionTypeAndAddPrintQueue("FullModelNameMatch", printQueue, device, ref printQueueList);
                        if (action)
                        {
                            break;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(printQueue.Name)) 
                {
                    // This check runs even when the device has no full model name, so USB queues
                    // can still match by short model name.
                    if(!string.IsNullOrEmpty(printQueue.PortNamePnPData) && printQueue.PortNamePnPData.ToLower().Contains("usb") && printQueue.Name.Equals(device.ModelName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        LoggerUtil.LogInfo("Found USB model name match for [" + device.ModelName + "][" + device.IpAddress + "]");
                        action = CheckConnectionTypeAndAddPrintQueue("USBModelNameMatch", printQueue, device, ref printQueueList);
                        if (action)
                        {
                            break;
                        }
                    }
                }

            }
            return action;
        }

 


        /// <summary>
        /// Discovers online devices, storing them in the field for later roam-queue use, and walks
        /// every installed queue. It returns null when discovery throws or when no queue was
        /// matched, because the list is only created on the first add.
        /// </summary>
        List<Dictionary<string, string>> GetSelectedQueuesToDiagonase()
        {
            LoggerUtil.LogEntry();
            List<Dictionary<string, string>> printQueueList = null;
            try
            {
                onlinePrinters = psdr.DiscoverOnlinePrinters();
                IEnumerable<SystemPrintQueue> allInstalledPrintQueues = psdr.GetInstalledSystemPrintQueues(false);

                foreach (SystemPrintQueue printQueue in allInstalledPrintQueues ?? Enumerable.Empty<SystemPrintQueue>())
                {
                    LoggerUtil.LogInfo();
                    LoggerUtil.LogInfo("Map Queue [" + printQueue.Name + "][" + printQueue.ContainerIDPnPData + "] to online devices");

                    if (IsHPOrMicrosoftQueue(printQueue))
                    {
                        // Queue names containing either of these marker phrases are excluded from
                        // diagnosis even when the manufacturer matches.
                        if (printQueue.Name.Contains("Scan Only -") || printQueue.Name.Contains("DO NOT DELETE - Needed for "))
                        {
                            LoggerUtil.LogInfo("queue is scan only or do not delete queue");
                        }
                        else
                        {
                            //First go through the online printers to try to do matching the printer with the matching logic required.
                            //The matching mechanisms are by matching the UUID or full model name
                            if (!PerformUuidMatchAndAddPrintQueue(printQueue, onlinePrinters, ref printQueueList))
                            {
                                //if the UUID didn't match, then try matching with to match the full model name
                                PerformFullModelNameMatchAndAddPrintQueue(printQueue, onlinePrinters, ref printQueueList); 
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp);
            }
            return printQueueList;
        }

        /// <summary>
        /// For each matched queue, runs every TestId except LowInkTest one at a time and appends
        /// the results; then does the same for the roam queue if one is installed. An exception
        /// replaces the whole buffer with a short error line, and the report is still written
        /// afterwards because the write sits outside the try.
        /// </summary>
        void RunAllTests()
        {
            LoggerUtil.LogEntry();
            try
            {
                List<Dictionary<string, string>> printQueueList 
                    = GetSelectedQueuesToDiagonase();


                int totalTestCount = Enum.GetNames(typeof(TestId)).Length;

                if (printQueueList != null)
                {
                    foreach (Dictionary<string, string> qMap in printQueueList)
                    {
                        foreach (KeyValuePair<string, string> qEntry in qMap)
                        {
                            LoggerUtil.LogInfo("PrintQueueName=" + qEntry.Key);

                            List<PsdrTestResponse> responseList = new List<PsdrTestResponse>();
                            foreach (TestId testId in Enum.GetValues(typeof(TestId)))
                            {
                                if (testId != TestId.LowInkTest)
                                {
                                    PsdrTestResponse result = psdr.RunSingleTest(new PsdrTestRequest { PrintQueueName = qEntry.Key, TelemetryQueueSeletionInfo = qEntry.Value, Id = testId });
                                    responseList.Add(result);
                                }
                            }
                            WriteDiagonasticData(qEntry.Key, responseList);
                        }
                    }
                }

                // A null list means discovery failed or no queue matched, and in that case only
                // the spooler is ensured to be running.
                if(printQueueList == null)
                {
                    psdr.EnsureSpoolerRunning();
                }

                // The roam queue is tested by its install path and without telemetry selection
                // info; finding it sets the static flag that ExecuteMonitorTask reads next.
                string RqueueInstallPath;
                if(psdr.IsRoamQueueInstalled(out RqueueInstallPath))
                {
                    isRQueueInstalled = true;
                    List<PsdrTestResponse> responseList = new List<PsdrTestResponse>();

                    foreach (TestId testId in Enum.GetValues(typeof(TestId)))
                    {
                        if (testId != TestId.LowInkTest)
                        {
                            PsdrTestResponse result = psdr.RunSingleTest(new PsdrTestRequest { PrintQueueName = RqueueInstallPath, Id = testId });
                            responseList.Add(result);
                        }
                    }
                    WriteDiagonasticData(RqueueInstallPath, responseList);
                }



            }
            catch (Exception exp)
            {
                DiagnosticsOutputBuffer = "Exception occured in RunAllTests.." + exp.Message;
                LoggerUtil.LogException(exp);
            }



            WriteDiagonasticData();




            LoggerUtil.LogExit();
        }
        #endregion Find PrintQueue for monitoring

        /// <summary>
        /// Queries WMI Win32_ComputerSystem and keeps the first non-empty UserName; on any error it
        /// logs and returns what it had so far, which is an empty string when nothing was read.
        /// </summary>
        string GetLoggedInUserName()
        {
            string UserName = "";
            try
            {

                System.Management.ManagementScope myScope = new System.Management.ManagementScope(@"\\.\root\cimv2");

                System.Management.ObjectQuery myQuery = new System.Management.ObjectQuery("SELECT * FROM Win32_ComputerSystem");

                System.Management.ManagementObjectSearcher mySearch = new System.Management.ManagementObjectSearcher(myScope, myQuery);

                foreach (var queryObj in mySearch.Get())
                {
                    UserName = queryObj["UserName"].ToString();
                    if (UserName != "")
                        break;
                }
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp);
            }
            LoggerUtil.LogInfo("current logged in user name is = [" + UserName + "]");
            return UserName;
        }



        /// <summary>
        /// Reads the "telemetryEnabledPrintersList" array as strings. It returns null if the key is
        /// missing, the JSON is invalid or the array is empty, since the list is only created when
        /// the first model is added.
        /// </summary>
        List<string> GetTelemetryEnabledPrintersList(string psdrMonitorConfigJson)
        {
            List<string> tempDiscoveredPrintersModelList = null;
            try
            {
                JArray telemetryEnabledPrintersList = JObject.Parse(psdrMonitorConfigJson)["telemetryEnabledPrintersList"].ToObject<JArray>();
                LoggerUtil.LogInfo(" Printer models list:");
                foreach (JToken printersModel in telemetryEnabledPrintersList)
                {
                    tempDiscoveredPrintersModelList = tempDiscoveredPrintersModelList ?? new List<string>();
                    tempDiscoveredPrintersModelList.Add(printersModel.ToString());
                    LoggerUtil.LogInfo(string.Format("=======> {0}", printersModel));
                }
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp);
            }
            
            return tempDiscoveredPrintersModelList;
        }
         
        /// <summary>
        /// Example: a value of 30 is kept; 0 or 150 is logged as out of range and reset to 7. If
        /// the key is missing or not an integer, the exception is caught before assignment and the
        /// default of 7 is returned.
        /// </summary>
        int GetTelemetrySendingFrequency(string psdrMonitorConfigJson)
        {
            int tempTelemetrySendingFrequency = DefaultTelemetrySendingFrequency;
            try
            {
                tempTelemetrySendingFrequency = JObject.Parse(psdrMonitorConfigJson)["telemetrySendingFrequency"].ToObject<int>();
                if(tempTelemetrySendingFrequency < MinTelemetrySendingFrequency 
                    || tempTelemetrySendingFrequency > MaxTelemetrySendingFrequency)
                {
                    LoggerUtil.LogInfo(string.Format(" TelemetrySendingFrequency is out of range: {0}", tempTelemetrySendingFrequency));
                    tempTelemetrySendingFrequency = DefaultTelemetrySendingFrequency; //Reset the frequency to default if received value out of range
                }
                LoggerUtil.LogInfo(string.Format(" TelemetrySendingFrequency:  {0}", tempTelemetrySendingFrequency));
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp);
            }
            
            return tempTelemetrySendingFrequency;
            
        }

        /// <summary>
        /// Falls back to 0 (all models) when the key is missing or unreadable; no range check is
        /// applied, so any integer is returned as read.
        /// </summary>
        int GetTelemetrySendingSetting(string psdrMonitorConfigJson)
        {
            int tempTelemetrySendingSetting = SendTelemetryForAllModels; //Default value
            try
            {
                tempTelemetrySendingSetting = JObject.Parse(psdrMonitorConfigJson)["telemetrySendingSetting"].ToObject<int>();
                LoggerUtil.LogInfo(string.Format(" TelemetrySendingSetting : {0}", tempTelemetrySendingSetting));
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp);
            }
            
            return tempTelemetrySendingSetting;
        }

        #region Inbox PSDr Functions

        internal static bool ValidateIPAddress(string ipAddress, ref bool IsIpV4Address)
        {
            LoggerUtil.LogEntry();

            bool result = false;
            IsIpV4Address = false;

            if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                ipAddress = ipAddress.Trim();
                IPAddress outIpAddress = IPAddress.None;
                string[] vals = ipAddress.Split(new char[] { '.' }); //IpV4 address are seperated by '.'

                if (vals.Length == 4 || ipAddress.Contains(":")) //IpV6 address are seperated by ':'
                {
                    result = IPAddress.TryParse(ipAddress, out outIpAddress);
                    if (result && vals.Length == 4)
                    {
                        IsIpV4Address = true;
                        LoggerUtil.LogInfo(string.Format("IsIpV4Address={0}", IsIpV4Address));
                    }
                }
            }

            LoggerUtil.LogExit(string.Format("result={0}", result));
            return result;
        }

        /// <summary>
        /// Asks the provider's GetUPB command for the roam queue's stored printer IP and UUID,
        /// sending the two property names with empty values. It then reads them back from the
        /// response's PROPERTIES element by their name attribute. Both outputs are reset to empty
        /// first, so a failure leaves them empty; a property missing from the response leaves that
        /// output null.
        /// </summary>
        private void GetRqueueTargetPrinterIpAndUuid(ref string targetPrinterUuid, ref string targetPrinterIpAddress)
        {
            LoggerUtil.LogEntry();
            
            string inputParamForGetUPB = @"<PARAM>
  <QUEUE>IXVEVO Smart Printing</QUEUE>
  <PROPERTIES>
     <PROPERTY name=""JobLocalNW_Device_IPAddress""></PROPERTY>
     <PROPERTY name=""JobCloudPrinterUUID""></PROPERTY>
  </PROPERTIES>
</PARAM>";

            targetPrinterUuid = "";
            targetPrinterIpAddress = "";

            try
            {
                HallasanProvider provider = new HallasanProvider();


                string response = provider.RunCommand("GetUPB", inputParamForGetUPB);
                LoggerUtil.LogInfo("GetUPB returns [" + response + "]");

                var root = XElement.Parse(response);
                var properties = root?.Descendants(RootPropertyName)?.Descendants();

                if (properties != null)
                {
                    targetPrinterIpAddress = properties.Where(property => property?.Attribute(PropertyAttributeName)?.Value == rQueueTargetPrinterIpAddressPropertyName)
                                                                             .FirstOrDefault()?.Value.Trim();
                    targetPrinterUuid = properties.Where(property => property?.Attribute(PropertyAttributeName)?.Value == rQueueTargetPrinterUuidPropertyName)
                                                                            .FirstOrDefault()?.Value.Trim();

                }
            }
            catch (Exception Exp)
            {
                LoggerUtil.LogException(Exp, "Failed to run GetUPB command...");
            }


            LoggerUtil.LogInfo("Smart driver target printer UUId and IPAddress [" + targetPrinterUuid + "][" + targetPrinterIpAddress + "]");
        }
         
         
 
        private bool PerformRqueueTargetPrinterUuidAndIpMatch(ref string targetPrinterUuid, ref string targetPrinterIpAddress, bool IsTargetPrinterAddressIpV4)
        {
            LoggerUtil.LogEntry();
            string onlinePrinterIpAddress = "";
            bool Result = false;

            try
            {
                //We use the online printer list which has already been retrieved 
                foreach (HPDevice device in onlinePrinters ?? Enumerable.Empty<HPDevice>())
                {
                    // The stored UUID is lowered without a null check, so callers must pass a
                    // non-null value; UpdateRQueueUUIDAndIPAddress ensures this.
                    if (targetPrinterUuid.ToLower().Equals(device.UUId?.ToLower()))
                    {
                        LoggerUtil.LogInfo("Found UUId match for targetPrinterUuid. Online printer: [" + device.ModelName + "][" + device.IpAddress + "][" + device.UUId + "]");

                        onlinePrinterIpAddress = device.IpAddress;

                        bool IsOnlinePrinterIpAddressV4 = false;
                        ValidateIPAddress(onlinePrinterIpAddress, ref IsOnlinePrinterIpAddressV4);

                        LoggerUtil.LogInfo(string.Format("IsOnlinePrinterIpAddressV4 [{0}]", IsOnlinePrinterIpAddressV4));

                        if (!IsTargetPrinterAddressIpV4 && IsOnlinePrinterIpAddressV4)  //If target printer COULD NOT be connected using ipv4 address but is now fond to be connected using ipv4 address
                        {
                            onlinePrinterIpAddress = psdr.GetIPV6AddressFromLEDM(device.IpAddress);
                            break;
                        }

                        if (IsTargetPrinterAddressIpV4 && !IsOnlinePrinterIpAddressV4) //If target printer COULD be connected using ipv4 address but is now fond to be connected using ipv6 address
                        {
                            onlinePrinterIpAddress = psdr.GetIPV4AddressFromLEDM(onlinePrinterIpAddress);
                            break;
                        }

                        break;
                    }
                }
            }
            catch (Exception Exp)
            {
                LoggerUtil.LogException(Exp, "PerformRqueueTargetPrinterUuidAndIpMatch Failed...");
            }


            if (!string.IsNullOrWhiteSpace(onlinePrinterIpAddress))
            {
                LoggerUtil.LogInfo("targetPrinterIpAddress and onlinePrinterIpAddress are [" + targetPrinterIpAddress + "][" + onlinePrinterIpAddress + "]");

                if (!targetPrinterIpAddress.ToLower().Equals(onlinePrinterIpAddress.Trim().ToLower()))
                {
                    targetPrinterIpAddress = onlinePrinterIpAddress.Trim();
                    LoggerUtil.LogInfo("targetPrinterIpAddress is changed " + targetPrinterIpAddress);
                    Result = true;
                }
            }

            LoggerUtil.LogExit(string.Format(" PerformRqueueTargetPrinterUuidAndIpMatch result={0}", Result));
            return Result;

        }

        /// <summary>
        /// Writes both values back with the SetUPB command. SecurityElement.Escape keeps characters
        /// such as '&lt;' or '&amp;' in the values from breaking the XML parameter. Failures are
        /// only logged.
        /// </summary>
        private void SetRqueueTargetPrinterIpAndUuid(string targetPrinterUuid, string targetPrinterIpAddress)
        {
            LoggerUtil.LogEntry();

            string inputParamForSetUPB = @"<PARAM>
<QUEUE>IXVEVO Smart Printing</QUEUE>
  <PROPERTIES>
     <PROPERTY name=""JobLocalNW_Device_IPAddress""> " + System.Security.SecurityElement.Escape(targetPrinterIpAddress) + @"</PROPERTY>
     <PROPERTY name=""JobCloudPrinterUUID""> " + System.Security.SecurityElement.Escape(targetPrinterUuid) + @"</PROPERTY>
  </PROPERTIES>
</PARAM>";

            try
            {
                HallasanProvider provider = new HallasanProvider();

                string response = provider.RunCommand("SetUPB", inputParamForSetUPB);
                LoggerUtil.LogInfo("SetUPB returns [" + response + "]");
            }
            catch (Exception Exp)
            {
                LoggerUtil.LogException(Exp, "Failed to run SetUPB command...");
            }


        }

        /// <summary>
        /// Runs read, validate, compare, write in that order. It stops early if either stored value
        /// is blank or the stored IP is not a valid address, and writes back only when the compare
        /// step reports a changed IP.
        /// </summary>
        private void UpdateRQueueUUIDAndIPAddress()
        {
            LoggerUtil.LogEntry();


            string targetPrinterUuId = null;
            string targetPrinterIpAddress = null;
            bool IsTargetPrinterAddressIpV4 = false;

            GetRqueueTargetPrinterIpAndUuid(ref targetPrinterUuId, ref targetPrinterIpAddress);

            if (string.IsNullOrWhiteSpace(targetPrinterUuId) || string.IsNullOrWhiteSpace(targetPrinterIpAddress))
            {
                return;
            }

            if (!ValidateIPAddress(targetPrinterIpAddress, ref IsTargetPrinterAddressIpV4))
            {
                LoggerUtil.LogInfo("Invalid ip addresss");
                return;
            }

            LoggerUtil.LogInfo(string.Format("IstargetPrinterAddressIpV4 [{0}]", IsTargetPrinterAddressIpV4));

            if (PerformRqueueTargetPrinterUuidAndIpMatch(ref targetPrinterUuId, ref targetPrinterIpAddress, IsTargetPrinterAddressIpV4))
            {
                SetRqueueTargetPrinterIpAndUuid(targetPrinterUuId, targetPrinterIpAddress);
            }

            LoggerUtil.LogExit();
        }

 

        /// <summary>
        /// RunAllTests must run first, because it sets isRQueueInstalled and fills onlinePrinters,
        /// which the roam-queue update uses. With a roam queue present, its target is refreshed and
        /// the smart driver upgraded; otherwise the driver is installed only when the user-type
        /// query succeeds and reports the plus account type.
        /// </summary>
        void ExecuteMonitorTask()
        {
            LoggerUtil.LogEntry();
            RunAllTests();

            if(isRQueueInstalled)
            {
                LoggerUtil.LogInfo("Detected R-Queue in the system. Updating target IP and UUID");
                UpdateRQueueUUIDAndIPAddress();
                LoggerUtil.LogInfo("Upgrading Smart driver.....");
                psdr.UpgradeSmartDriver();

            }
            else
            {
                LoggerUtil.LogInfo("Could not find R-Queue in the system. Checking for IXVEVO+ account");
                PsdrUserTypeResponse UserType = psdr.GetUserType();
                if(UserType != null && UserType.Result == PsdrResult.Success && UserType.UserType == Hp.PrintScanDoctor.Enums.UserType.Hpplus)
                {
                    LoggerUtil.LogInfo("IXVEVO+ account detected......");
                    psdr.InstallSmartDriver(null);
                }
                else
                {
                    LoggerUtil.LogInfo("Standard account detected. Smart driver install not needed.");
                }
            }

 
 
            LoggerUtil.LogExit();

        }


        /// <summary>
        /// Unregisters the monitor service, uninstalls the service and monitor, then ends the
        /// process with exit code 0, so neither the monitor task nor Main's sleep runs. If any step
        /// throws, the exception is logged and control returns to Start.
        /// </summary>
        private void ClenupMonitorTask()
        {
            try
            {
                LoggerUtil.LogInfo("IXVEVO Smart is un-installed. Self deleting the Printer Health Monitor Task.");

                PsdrResponse result = psdr.UnregisterMonitorService(false);
                LoggerUtil.LogInfo(string.Format("Unregistering Monitor Service status ={0}, Message = {1}", result?.Result, result?.Message));

                psdr.UnInstallNTServiceAndMonitor();

                LoggerUtil.LogInfo("Exiting PSDr Monitor....");
                Environment.Exit(0);
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp, "Failed to do self-deletion. Exiting....");
            }
        }

        /// <summary>
        /// Fetches app config from the app service, then downloads the monitor config and overrides
        /// telemetry frequency, opt-in or model list according to it. psdr.Initialize is called
        /// with the resulting settings on both branches. A download that contains "taskList"
        /// anywhere also creates or updates the scheduled task.
        /// </summary>
        private void ConfigurePsdrMonitorWithWebJsonSettings()
        {
            LoggerUtil.LogEntry();
            HpSmartAppConfigInfoResponse hpPlusWebSettings = GetAppConfigInfoFromHPSmart();

            string psdrMonitorConfigJson = psdr.DownloadFile("https://config.example/monitor/PsdrMonitorConfig.xml");

            if (!string.IsNullOrWhiteSpace(psdrMonitorConfigJson))
            {
                LoggerUtil.LogInfo("psdrMonitorConfigJson = [" + psdrMonitorConfigJson + "]");
                int telemetrySendingSetting = GetTelemetrySendingSetting(psdrMonitorConfigJson);
                int telemetrySendingFrequency = GetTelemetrySendingFrequency(psdrMonitorConfigJson);
                hpPlusWebSettings.psdrConfigSettings.telemetrySendingFrequency = telemetrySendingFrequency;

                

                if (telemetrySendingSetting == DontSendTelemetry)
                {
                    hpPlusWebSettings.psdrConfigSettings.userOptInValue = false;
                    LoggerUtil.LogInfo(" Turning off telemetry sending...");
                }
                else if (telemetrySendingSetting == SendTelemetryForSelectedModels)
                {
                    List<string> modelsList = GetTelemetryEnabledPrintersList(psdrMonitorConfigJson);
                    hpPlusWebSettings.psdrConfigSettings.telemetryEnabledPrintersList = modelsList;
                    LoggerUtil.LogInfo(" Turning on telemetry sending for specific models only...");
                }

                psdr.Initialize(hpPlusWebSettings.psdrConfigSettings);

                if(psdrMonitorConfigJson.Contains("taskList"))
                {
                    psdr.CreateOrUpdateScheduledTask(psdrMonitorConfigJson);
                }
     
            }
            else
            {
                // With no downloaded config, only the frequency is forced to the default before
                // initializing; the other fetched settings are used unchanged.
                hpPlusWebSettings.psdrConfigSettings.telemetrySendingFrequency = DefaultTelemetrySendingFrequency;
                psdr.Initialize(hpPlusWebSettings.psdrConfigSettings);

            }

 

            LoggerUtil.LogExit();
        }
   
        /// <summary>
        /// Configuration is applied before the app check, so settings are initialized even when the
        /// check leads to self-removal. Only a Failure result removes the monitor; every other
        /// result runs the monitor task.
        /// </summary>
        private void Start()
        {
            LoggerUtil.LogEntry();

            if (psdr.IsPsdrServiceRunning())
            {
                ConfigurePsdrMonitorWithWebJsonSettings();

                PsdrResult isAppInstalledresult = psdr.IsAppInstalled("AD2F1837.HPPrinterControl_v10z8vjag6ke6");

                switch (isAppInstalledresult)
                {
                    case PsdrResult.Failure:
                        ClenupMonitorTask();
                        break;

                    default:
                        ExecuteMonitorTask();
                        break;
                }

 
 
            }
            else
            {
                LoggerUtil.LogInfo("PSDr NT Service is not running...");
            }




            LoggerUtil.LogExit();
        }

        #endregion Inbox PSDr Functions

        /// <summary>
        /// Static flag shared between RunAllTests, which sets it, and ExecuteMonitorTask, which
        /// reads it.
        /// </summary>
        static bool isRQueueInstalled = false;

        #region RQueue private functions

        /// <summary>
        /// Property names matched against the name attribute in the GetUPB response; they equal the
        /// names written in the GetUPB and SetUPB request XML.
        /// </summary>
        static string rQueueTargetPrinterUuidPropertyName = "JobCloudPrinterUUID";
        static string rQueueTargetPrinterIpAddressPropertyName = "JobLocalNW_Device_IPAddress";

        static string RootPropertyName = "PROPERTIES";
        static string PropertyAttributeName = "name";





        #endregion

        /// <summary>
        /// Entry point: one monitor run. After Start returns, the process waits 30 seconds before
        /// logging its exit; exceptions from Start are logged rather than rethrown.
        /// </summary>
        static void Main(string[] args)
        {
            LoggerUtil.LogEntry('+');

            try
            {

                HPPrinterHealthMonitor monitor = new HPPrinterHealthMonitor();
                monitor.Start();
                Thread.Sleep(30 * 1000);
            }
            catch (Exception exp)
            {
                LoggerUtil.LogException(exp);
            }


 

            LoggerUtil.LogExit('-', "Main");
        }
    }
}
