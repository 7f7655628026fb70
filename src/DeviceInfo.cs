namespace SyviRen
{
    // One HID device found by UsbHid.Find, and whether a connection to it is open
    public class DeviceInfo
    {
        public string Path = "";
        public bool Connected = false;
    }
}
