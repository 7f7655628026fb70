namespace SyviRen
{
    // The HID connection to the board's bootloader, which the firmware update talks to
    public class BootloaderHid : UsbHid
    {
        // Placeholder, like UsbHid's IDs
        public new const int ProductId = 0x0002;

        public new BootloaderCommand Command;

        public BootloaderHid() : base(ProductId)
        {
            Command = new BootloaderCommand(this);
        }
    }
}
