// Stand-in for the Windows app-service API: a connection opens only when the machine file lists an app with
// that package family name offering that service, and the service answers with the values the machine file gives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hp.PrintScanDoctor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Foundation.Collections;

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object> { }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success, AppNotInstalled, AppServiceUnavailable }

    public enum AppServiceResponseStatus { Success, Failure }

    public class AppServiceResponse
    {
        public AppServiceResponseStatus Status { get; set; }
        public ValueSet Message { get; set; }
    }

    public class AppServiceConnection : IDisposable
    {
        JObject service;

        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            JToken app = StandInMachine.Load()["apps"]?.FirstOrDefault(a => (string)a["packageFamilyName"] == PackageFamilyName);
            service = app?["services"]?[AppServiceName] as JObject;
            return Task.FromResult(app == null ? AppServiceConnectionStatus.AppNotInstalled
                : service == null ? AppServiceConnectionStatus.AppServiceUnavailable : AppServiceConnectionStatus.Success);
        }

        /// <summary>
        /// This stub ignores the message: every call answers with all values stored for the
        /// service, while a real connection hands the message to the service, which builds its own
        /// reply.
        /// </summary>
        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            if (service == null)
            {
                return Task.FromResult(new AppServiceResponse { Status = AppServiceResponseStatus.Failure });
            }
            ValueSet answer = new ValueSet();
            foreach (JProperty value in service.Properties())
            {
                answer[value.Name] = value.Value is JValue plain ? plain.Value : value.Value.ToString(Formatting.None);
            }
            return Task.FromResult(new AppServiceResponse { Status = AppServiceResponseStatus.Success, Message = answer });
        }

        public void Dispose()
        {
            service = null;
        }
    }
}
