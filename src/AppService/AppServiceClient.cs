/*
 * Fetches the companion printer app's config settings over a Windows app service. It opens a
 * connection by package family name and service name, sends a single command in a ValueSet, and
 * deserializes the JSON text returned under the AppConfigInfo key into a response that wraps
 * PsdrConfigSettings. Every failure path keeps the response built at the start, whose settings
 * hold default values: a non-Success status, a missing key, a JSON null or a thrown exception.
 */
using System;
using System.Threading.Tasks;

using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Shared.Utils;

using Newtonsoft.Json;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace IXVEVO.PrinterHealthMonitor.AppService
{
    /// <summary>
    /// Shape of the JSON the service returns, with the settings under a psdrConfigSettings
    /// property; the initializer keeps the settings non-null when that property is absent from the
    /// JSON.
    /// </summary>
    class HpSmartAppConfigInfoResponse
    {
        public PsdrConfigSettings psdrConfigSettings { get; set; } = new PsdrConfigSettings();
    }

    static class AppServiceClient
    {
        private const string HpSmartPackageFamilyName = "AD2F1837.HPPrinterControl_v10z8vjag6ke6";
        private const string AppConfigInfoServiceName = "AppConfigInfoService";

        /// <summary>
        /// Asks the companion printer app for its config info; default settings when it can't be reached.
        /// </summary>
        public static async Task<HpSmartAppConfigInfoResponse> FetchAppConfigInfoFromHPSmart()
        {
            LoggerUtil.LogEntry();
            HpSmartAppConfigInfoResponse result = new HpSmartAppConfigInfoResponse();
            try
            {
                // A wrong name shows up as a non-Success status from OpenAsync rather than as an
                // exception.
                using (AppServiceConnection connection = new AppServiceConnection { AppServiceName = AppConfigInfoServiceName, PackageFamilyName = HpSmartPackageFamilyName })
                {
                    AppServiceConnectionStatus status = await connection.OpenAsync();
                    LoggerUtil.LogInfo("App service connection status = " + status);

                    if (status == AppServiceConnectionStatus.Success)
                    {
                        AppServiceResponse response = await connection.SendMessageAsync(new ValueSet { { "Command", "GetAppConfigInfo" } });
                        // The reply must both succeed and carry AppConfigInfo; otherwise the
                        // default response stands.
                        if (response.Status == AppServiceResponseStatus.Success && response.Message.TryGetValue("AppConfigInfo", out object configInfoJson))
                        {
                            LoggerUtil.LogInfo("AppConfigInfo = [" + configInfoJson + "]");
                            // A JSON null literal deserializes to null, so the ?? keeps the
                            // default response instead of returning null.
                            result = JsonConvert.DeserializeObject<HpSmartAppConfigInfoResponse>(configInfoJson.ToString()) ?? result;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Connection errors and malformed JSON both land here, are logged and swallowed,
                // and the caller still gets the default response.
                LoggerUtil.LogException(exp);
            }
            LoggerUtil.LogExit();
            return result;
        }
    }
}
