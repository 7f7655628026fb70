using System.Collections.Generic;
using HidSharp;

namespace SyviRen
{
    // The board's HID connection. Commands go to the board as feature reports.
    public class UsbHid
    {
        // Placeholders: the board's real USB IDs are not known here
        public const int VendorId = 0x1209;
        public const int ProductId = 0x0001;

        // All HID devices are looked up here; the stand-in board is handed in at this place
        public static DeviceList Devices = DeviceList.Local;

        int productId;
        HidStream stream;

        public DeviceInfo Info = new DeviceInfo();
        internal FeatureReport FeatureReport;
        public StdCommand Command;

        public UsbHid() : this(ProductId)
        {
        }

        protected UsbHid(int productId)
        {
            this.productId = productId;
            Command = new StdCommand(this);
        }

        // Adds one entry per device with this connection's vendor and product ID
        public void Find(List<DeviceInfo> devices)
        {
            foreach (HidDevice device in Devices.GetHidDevices(VendorId, productId))
            {
                DeviceInfo info = new DeviceInfo();
                info.Path = device.DevicePath;
                devices.Add(info);
            }
        }

        public void Connect(string path)
        {
            foreach (HidDevice device in Devices.GetHidDevices(VendorId, productId))
            {
                if (device.DevicePath == path && device.TryOpen(out stream))
                {
                    FeatureReport = new FeatureReport(stream, device.GetMaxFeatureReportLength());
                    Info.Path = path;
                    Info.Connected = true;
                    return;
                }
            }
        }

        public void Disconnect()
        {
            if (stream != null)
            {
                stream.Close();
            }
            Info.Connected = false;
        }
    }
}
