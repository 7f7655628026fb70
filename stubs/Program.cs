// Starts the program with the stand-in board in place of the machine's HID devices
using System;

namespace SyviRen
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            UsbHid.Devices = new StandInBoard();
            typeof(UsbHid).Assembly.EntryPoint.Invoke(null, null);
        }
    }
}
