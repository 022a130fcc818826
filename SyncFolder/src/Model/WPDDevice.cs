namespace SyncFolder.Model {
    /// <summary>
    /// A portable (WPD/MTP) device as listed for the host. WPDType keeps the WPD device type
    /// values, since the device's own type is cast to it.
    /// </summary>
    public class WPDDevice {
        public enum WPDType {
            Generic,
            Camera,
            MediaPlayer,
            Phone,
            Video,
            PersonalInformationManager,
            AudioRecorder
        }

        public string DeviceID { get; set; }
        public WPDType DeviceType { get; set; }
        public string FriendlyName { get; set; }
        public string ModelName { get; set; }
    }
}
