/*
 * Plain data classes that the API client fills from JSON responses and serializes into request
 * bodies. Most response types mirror the server's envelope, a Result payload beside a Success
 * flag, and ApiManager unwraps Result after deserializing. Some property names are lowercase and
 * some capitalized. Newtonsoft matches JSON keys case-insensitively by default, so both styles
 * bind. Two types override ToString so that a list displaying them shows a readable label.
 */
using System.Collections.Generic;

namespace Elrafen.Common.Models
{
    /// <summary>
    /// Device details nested under ApiDeviceInfo.result, giving the owning tenant and the device
    /// status both by id and by name.
    /// </summary>
    public class ApiDeviceInfoResult
    {
        public int tenantId { get; set; }
        public string tenantName { get; set; }
        public string deviceName { get; set; }
        public string deviceId { get; set; }
        public string deviceStatusName { get; set; }
        public int deviceStatusId { get; set; }
    }

    public class ApiDeviceTypeResult
    {
        public List<DeviceType> Result { get; set; }
        public bool Success { get; set; }
    }
    public class DeviceType
    {
        public string Type { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returns the display name, so any control that renders items through ToString shows Name
        /// rather than the Type code.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
    public class ApiDeviceInfo
    {
        public ApiDeviceInfoResult result { get; set; }
        public bool success { get; set; }
    }
    public class ApiLoginResult
    {
        public ApiLoginResultDto result { get; set; }
    }
    public class ApiLoginResultDto
    {
        public string accessToken { get; set; }
    }
    public class ApiScaleCalibrationResult
    {
        public ScaleCalibrationResult Result { get; set; }
        public bool Success { get; set; }
    }
    public class ApiDiagnosticVersionDto
    {
        public ApiDiagnosticVersionResultDto Result { get; set; }
        public bool Success { get; set; }
    }

    public class ApiDiagnosticVersionResultDto
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
    }

    public class ApiFirmwareResult
    {
        public List<Firmware> Result { get; set; }
        public bool Success { get; set; }
    }
    public class ApiLoginInputModel
    {
        public string userNameOrEmailAddress { get; set; }
        public string password { get; set; }
    }
    public class ApiSendDiagnosticLogResponse
    {
        public ApiSendDiagnosticLogResponseResult Result { get; set; }
        public bool Success { get; set; }
    }
    public class ApiSendDiagnosticLogResponseResult
    {
        public string Message { get; set; }
    }
    public class Firmware
    {
        public string Name { get; set; }
        public string DeviceType { get; set; }
        public string DeviceTypeName { get; set; }
        public string VersionFormated { get; set; }
        public string DownloadLink { get; set; }
        public System.Guid Id { get; set; }
        public int Version { get; set; }
        public bool PreRelease { get; set; }

        /// <summary>
        /// Builds the label from the formatted version and appends a prerelease marker. For
        /// example, VersionFormated "1.4.2" with PreRelease true gives "1.4.2 - Prerelease", and
        /// with PreRelease false gives "1.4.2".
        /// </summary>
        public override string ToString()
        {
            var text = VersionFormated;
            if (PreRelease)
                text += " - Prerelease";

            return text;
        }
    }
    public class GetScaleCalibrationRequestInput
    {
        public string DeviceUniqueId { get; set; }
        public int ScaleNumber { get; set; }
    }
    public class ScaleCalibrationResult
    {
        public string name { get; set; }
        /// <summary>
        /// Properties typed object take whatever JSON value arrives; Newtonsoft stores it as a
        /// primitive such as long or string, as null, or as a JToken, so callers must check the
        /// runtime type.
        /// </summary>
        public object calibration { get; set; }
        public object offset { get; set; }
        public int index { get; set; }
        public object scaleSensorTypeId { get; set; }
        public string deviceId { get; set; }
        public object pictureId { get; set; }
        public bool hidden { get; set; }
        public object scaleSensorType { get; set; }
        public string id { get; set; }
    }

    /// <summary>
    /// Serialized as the JSON body of the log submission.
    /// </summary>
    public class SendLogInput
    {
        public string UniqueId { get; set; }
        public string Email { get; set; }
        public string Log { get; set; }
        public string Comment { get; set; }
    }

    public class SerialCommunicationConfig
    {
        /// <summary>
        /// The default of 57600 is supplied by SerialCommunicationManager.GetDefaultConfig.
        /// </summary>
        public int BaudRate { get; set; }
    }

    public class ScaleCalibrationInput
    {
        /// <summary>
        /// Shared by both calibration calls: the read sends only DeviceUniqueId and ScaleNumber as
        /// query parameters, and the write sends all four fields as JSON.
        /// </summary>
        public string DeviceUniqueId { get; set; }
        public int ScaleNumber { get; set; }
        public int Calibration { get; set; }
        public int Offset { get; set; }
    }
}
