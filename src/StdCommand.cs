/*
 * Sends single-byte commands to a HID device as feature reports. Each method clears the report,
 * writes report ID 0 and one command code, then sends it with Set. The useOldCommands flag picks
 * between two sets of codes. For example, reset sends 0x00, 0xFC normally, or 0x00, 0x13 with old
 * commands.
 */
namespace SyviRen
{
        public class StdCommand
        {
        // commands 
        public const int CmdIdInvalidateFirmware = 0xff;
        public const int CmdIdEnumerate = 0xfe;
        public const int CmdIdReset = 0xfc;
        public const int CmdIdOldInvalidateFirmware = 0x0b;
        public const int CmdIdOldEnumerate = 0x0e;
        public const int CmdIdOldReset = 0x13;
        
 
        internal UsbHid usbHid;

        bool useOldCommands=false;
        public bool UseOldCommands { get { return useOldCommands; } set { useOldCommands = value; } }


        public StdCommand(UsbHid usbHid)
        {
            this.usbHid = usbHid;
        }



        public void CmdInvalidateFirmware()
        {
            usbHid.FeatureReport.Clear();

            usbHid.FeatureReport.WriteUInt8(0x00); // Report ID
            if (useOldCommands == true)
            {
                usbHid.FeatureReport.WriteUInt8(CmdIdOldInvalidateFirmware);
            }
            else
            {
                usbHid.FeatureReport.WriteUInt8(CmdIdInvalidateFirmware);
            }
            usbHid.FeatureReport.Set();
            // Only invalidation reads a report back after sending, and the reply is not examined
            // here.
            usbHid.FeatureReport.Get();

        }

        public void  CmdEnumerate()
        {
            usbHid.FeatureReport.Clear();

            usbHid.FeatureReport.WriteUInt8(0x00);
            if (useOldCommands == true)
            {
                usbHid.FeatureReport.WriteUInt8(CmdIdOldEnumerate);
            }
            else
            {
                usbHid.FeatureReport.WriteUInt8(CmdIdEnumerate);
            }
            usbHid.FeatureReport.Set();

        }
        public void CmdReset()
        {
            usbHid.FeatureReport.Clear();

            usbHid.FeatureReport.WriteUInt8(0x00);
            if (useOldCommands == true)
            {
                usbHid.FeatureReport.WriteUInt8(CmdIdOldReset);
            }
            else
            {
                usbHid.FeatureReport.WriteUInt8(CmdIdReset);
            }
            usbHid.FeatureReport.Set();
        }
    }
}
