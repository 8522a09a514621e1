/*
 * Plain settable data carrier describing one update run: device type, subtype, MCU id and serial
 * number, package type, old and new versions, file name, error number and message, log, OS type
 * and version, software type and version, and duration.
 */
namespace Zalbevan.SeldeMex.POCOs
{
    public class UpdateStatisticsRequest
    {
        public bool PersonalDataConsent { get; set; }
        public DeviceType Type { get; set; }
        public string SubType { get; set; }
        public string McuId { get; set; }
        public string SerialNumber { get; set; }
        public string PackageType { get; set; }
        public string OldVersion { get; set; }
        public string NewVersion { get; set; }
        public string UpdateFileName { get; set; }
        public int ErrorNumber { get; set; }
        public string ErrorMessage { get; set; }
        public string LogFile { get; set; }
        public ZalbevanOperatingSystem OSType { get; set; }
        public string OSVersion { get; set; }
        public ZalbevanSoftwareType ZalbevanType { get; set; }
        public int UpdateDuration { get; set; }
        public string ZalbevanVersion { get; set; }
    }
}
