// Stand-in: the data types and enums of the diagnosis library, with the members that the monitor reads.
using System;
using System.Collections.Generic;
using Hp.PrintScanDoctor.Enums;

namespace Hp.PrintScanDoctor.Enums
{
    public enum PsdrResult { Success, Failure, FaultsDetected }

    public enum TestId { PrintSpoolerTest, DriverHealthTest, NetworkConnectivityTest, LowInkTest }

    public enum DeviceConnection { USB, Network }

    public enum UserType { Standard, Hpplus }
}

namespace Hp.PrintScanDoctor
{
    public class HPDevice
    {
        public string ModelName { get; set; }
        public string FullModelName { get; set; }
        public string UUId { get; set; }
        public string IpAddress { get; set; }
        public DeviceConnection Connection { get; set; }
    }

    public class SystemPrintQueue
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string PortNamePnPData { get; set; }
        public string ContainerIDPnPData { get; set; }
    }

    public class PsdrConfigSettings
    {
        public bool userOptInValue { get; set; }
        public int telemetrySendingFrequency { get; set; }
        public List<string> telemetryEnabledPrintersList { get; set; }
    }

    public class PsdrResponse
    {
        public PsdrResult Result { get; set; }
        public string Message { get; set; }
    }

    public class PsdrUserTypeResponse : PsdrResponse
    {
        public UserType UserType { get; set; }
    }

    public class PsdrTestRequest
    {
        public string PrintQueueName { get; set; }
        public string TelemetryQueueSeletionInfo { get; set; }
        public TestId Id { get; set; }
    }

    public class Problem
    {
        public string Description { get; set; }
    }

    public class FixAction
    {
        public string ProblemId { get; set; }
        public string Description { get; set; }
        public PsdrResult Status { get; set; }
    }

    public class DiagnoseInfo : PsdrResponse
    {
        public IEnumerable<Problem> DetectedProblemsList { get; set; }
    }

    public class FixInfo : PsdrResponse
    {
        public IEnumerable<FixAction> AttemptedFixActionList { get; set; }
    }

    public class PsdrTestResponse
    {
        public TestId Id { get; set; }
        public TimeSpan TimeElapsed { get; set; }
        public DiagnoseInfo DiagnoseInfo { get; set; }
        public FixInfo FixInfo { get; set; }
    }
}
