/*
 * Wraps the remote service's HTTP endpoints for the diagnostic tool: device types, firmwares,
 * latest tool version, log submission, login, scale calibration and device info. Each method
 * builds a new RestClient on the base URL, sends one synchronous request and maps the JSON body
 * onto a model type. An incomplete transfer or a non-200 status is reported through the return
 * value rather than an exception: null, an empty string, false, or an error result, depending on
 * the method. The token returned by LoginBeeApi must be passed to the two calibration calls, which
 * send it as a bearer header.
 */
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Net;
using Elrafen.Common.Models;

namespace Elrafen.Common
{
    public class ApiManager
    {
        /// <summary>
        /// Read once per instance from the ELRAFEN_API_URL environment variable, with a fixed
        /// default when it is unset; every request path below is relative to it.
        /// </summary>
        private string _baseUrl = System.Environment.GetEnvironmentVariable("ELRAFEN_API_URL") ?? "https://appapi.device-portal.example/";
        /// <summary>
        /// Checks reachability with a full device-type fetch: any incomplete transfer or non-200
        /// status makes GetDeviceTypes return null, which yields false.
        /// </summary>
        public bool IsApiAccessible()
        {
            if (GetDeviceTypes() == null)
                return false;

            return true;
        }
        public List<DeviceType> GetDeviceTypes()
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest("/api/services/app/DiagnosticTool/GetDeviceTypes");
            var response = client.Execute(request);

            // Only a completed transfer with HTTP 200 is parsed; a timeout, a DNS failure or a 404
            // all fall through to null. The list is taken from the envelope's Result property.
            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<ApiDeviceTypeResult>(response.Content).Result;

            return null;
        }
        public ApiDiagnosticVersionDto GetLatestDiagnosticTool()
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest("/api/services/app/DiagnosticTool/GetLatestDiagnosticTool");
            var response = client.Execute(request);

            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<ApiDiagnosticVersionDto>(response.Content);

            // Unlike the other getters this never returns null, so callers can read Success on the
            // failure path as well; Result stays null there.
            return new ApiDiagnosticVersionDto { Success = false };
        }
        public List<Firmware> GetFirmwares(string deviceType)
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest("/api/services/app/DiagnosticTool/GetFirmwares");
            // With the default GET method, RestSharp sends this value as a query-string parameter
            // named type.
            request.AddParameter("type", deviceType);
            var response = client.Execute(request);

            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<ApiFirmwareResult>(response.Content).Result;

            return null;
        }
        public BaseResult SendLog(SendLogInput input)
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest("/api/services/app/DiagnosticTool/SubmitDiagnosticLog");
            request.AddHeader("Content-type", "application/json");
            request.AddJsonBody(input);

            var result = client.Post(request);
            // The reply is rejected before parsing unless the transfer completed and the content
            // type mentions json. The error text uses RestSharp's error message and falls back to
            // the HTTP status description. A non-200 reply with a JSON body still passes this
            // check and is judged by its Success flag below.
            if (result.ResponseStatus != ResponseStatus.Completed || result.ContentType == null || !result.ContentType.Contains("json"))
                return BaseResult.GetNewError("Error: " + (result.ErrorMessage ?? result.StatusDescription), result.ErrorException);

            var parsedResult = JsonConvert.DeserializeObject<ApiSendDiagnosticLogResponse>(result.Content);
            // The server's Success flag decides the outcome. On failure its Result.Message is used
            // when present, otherwise the status description.
            if (parsedResult != null && parsedResult.Success)
                return BaseResult.GetNewSuccess("Success!");
            else
                return BaseResult.GetNewError("Error: " + (parsedResult?.Result?.Message ?? result.StatusDescription));
        }
        /// <summary>
        /// Returns the access token needed by the calibration calls, or an empty string when the
        /// request does not complete with status 200.
        /// </summary>
        public string LoginBeeApi(ApiLoginInputModel input)
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest("/api/TokenAuth/Authenticate");

            request.Method = Method.POST;
            request.AddHeader("Content-type", "application/json");
            request.AddJsonBody(input);

            var response = client.Execute(request);

            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<ApiLoginResult>(response.Content).result.accessToken;

            return string.Empty;
        }
        public ApiScaleCalibrationResult GetScaleCalibration(ScaleCalibrationInput input, string token)
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest("/api/services/app/DiagnosticTool/GetScaleCalibration");
            request.Method = Method.GET;

            // The token is sent as a bearer credential. If login failed and returned an empty
            // string, the header is just "Bearer ".
            request.AddHeader("Authorization", "Bearer " + token);
            // Both values go out as query-string parameters of the GET. Calibration and Offset
            // from the same input are not sent here.
            request.AddParameter("DeviceUniqueId", input.DeviceUniqueId);
            request.AddParameter("ScaleNumber", input.ScaleNumber);

            var response = client.Execute(request);
            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<ApiScaleCalibrationResult>(response.Content);

            return null;
        }
        public bool SetScaleCalibration(ScaleCalibrationInput input, string token)
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest("/api/services/app/DiagnosticTool/SetScaleCalibration");
            request.Method = Method.POST;

            request.AddHeader("Authorization", "Bearer " + token);
            request.AddHeader("Content-type", "application/json");
            // The whole input, including Calibration and Offset, is serialized as the JSON body.
            request.AddJsonBody(input);

            var response = client.Execute(request);

            // Success is judged by status 200 alone; the response body is never read.
            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return true;

            return false;
        }
        public ApiDeviceInfo GetDeviceInfo(string uniqueId)
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest("/api/services/app/Public/GetDeviceInfo?id=" + uniqueId);
            request.Method = Method.GET;

            var response = client.Execute(request);

            // Returns the whole envelope, so callers reach the device fields through result and
            // check success themselves. Null means the transfer failed or the status was not 200.
            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<ApiDeviceInfo>(response.Content);

            return null;
        }
    }
}
