// A stand-in for the board on USB, not the board's firmware: a HidSharp device list that holds the
// board as one HID device, for machines that lack the board. It answers the feature reports of
// StdCommand and BootloaderCommand by plain rules. There is no AES here: the stand-in hashes the
// firmware payload as it comes instead of decrypting it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using HidSharp;

namespace SyviRen
{
    public class StandInBoard : DeviceList
    {
        public const int ReportLength = 65;
        // The keys live in this flash sector
        const int KeySector = 6;

        // The last report the board received
        public byte[] LastReport;
        public bool Bootloader = false;
        public BootloaderCommand.FirmwareStatus Firmware = BootloaderCommand.FirmwareStatus.Valid;
        public bool KeysSet = false;

        List<byte> ram = new List<byte>();
        int sectorsProgrammed = 0;
        bool programFailed = false;

        public override IEnumerable<Device> GetAllDevices()
        {
            return new Device[] { new StandInDevice(this) };
        }

        public override bool AreDriversBeingInstalled
        {
            get { return false; }
        }

        // Takes one feature report and gives the byte the board answers with
        internal byte Receive(byte[] report)
        {
            LastReport = report;
            int command = report[1];
            if (!Bootloader)
            {
                if (command == StdCommand.CmdIdInvalidateFirmware || command == StdCommand.CmdIdOldInvalidateFirmware)
                {
                    Firmware = BootloaderCommand.FirmwareStatus.Invalide;
                }
                else if (command == StdCommand.CmdIdReset || command == StdCommand.CmdIdOldReset)
                {
                    Bootloader = Firmware != BootloaderCommand.FirmwareStatus.Valid;
                }
                return 0;
            }

            BootloaderCommand.Messages answer = BootloaderCommand.Messages.Success;
            switch (command)
            {
                case BootloaderCommand.CmdIdSetKeys:
                    if (KeysSet)
                    {
                        answer = BootloaderCommand.Messages.KeyAlreadySet;
                    }
                    KeysSet = true;
                    break;
                case BootloaderCommand.CmdIdClearFlash:
                    if (report[2] <= KeySector && KeySector <= report[3])
                    {
                        KeysSet = false;
                    }
                    Firmware = BootloaderCommand.FirmwareStatus.NoFirmware;
                    sectorsProgrammed = 0;
                    programFailed = false;
                    break;
                case BootloaderCommand.CmdIdClearRam:
                    ram.Clear();
                    break;
                case BootloaderCommand.CmdIdWriteToRamAES:
                    ram.AddRange(report.Skip(2).Take(48));
                    break;
                case BootloaderCommand.CmdIdProgFlashAES:
                    if (SHA256.Create().ComputeHash(ram.ToArray()).SequenceEqual(report.Skip(2).Take(32)))
                    {
                        sectorsProgrammed++;
                    }
                    else
                    {
                        programFailed = true;
                        answer = BootloaderCommand.Messages.HashFailure;
                    }
                    break;
                case BootloaderCommand.CmdIdValidateFirmware:
                    if (sectorsProgrammed == 0 || programFailed)
                    {
                        answer = BootloaderCommand.Messages.CompareFailure;
                    }
                    else
                    {
                        Firmware = BootloaderCommand.FirmwareStatus.Valid;
                    }
                    break;
                case BootloaderCommand.CmdIdCheckFirmware:
                    return (byte)Firmware;
                case BootloaderCommand.CmdIdInvalidateFirmware:
                    Firmware = BootloaderCommand.FirmwareStatus.Invalide;
                    break;
                case BootloaderCommand.CmdIdStartApplication:
                case BootloaderCommand.CmdIdReset:
                    Bootloader = Firmware != BootloaderCommand.FirmwareStatus.Valid;
                    break;
            }
            return (byte)answer;
        }
    }

    // The board as a HID device: the application's IDs, or the bootloader's while it runs that
    class StandInDevice : HidDevice
    {
        StandInBoard board;

        public StandInDevice(StandInBoard board)
        {
            this.board = board;
        }

        public override string DevicePath
        {
            get { return "stand-in-board"; }
        }

        public override int VendorID
        {
            get { return UsbHid.VendorId; }
        }

        public override int ProductID
        {
            get { return board.Bootloader ? BootloaderHid.ProductId : UsbHid.ProductId; }
        }

        public override int ReleaseNumberBcd
        {
            get { return 0x0100; }
        }

        public override string GetFileSystemName()
        {
            return DevicePath;
        }

        public override int GetMaxFeatureReportLength()
        {
            return StandInBoard.ReportLength;
        }

        public override int GetMaxInputReportLength()
        {
            return 0;
        }

        public override int GetMaxOutputReportLength()
        {
            return 0;
        }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            return new StandInStream(this, board);
        }
    }

    // Takes feature reports, and gives back the last one with byte 2 set to the board's answer
    class StandInStream : HidStream
    {
        StandInBoard board;
        byte[] reply = new byte[StandInBoard.ReportLength];

        public StandInStream(HidDevice device, StandInBoard board) : base(device)
        {
            this.board = board;
        }

        public override void SetFeature(byte[] buffer, int offset, int count)
        {
            byte[] report = new byte[StandInBoard.ReportLength];
            Array.Copy(buffer, offset, report, 0, Math.Min(count, report.Length));
            reply = (byte[])report.Clone();
            reply[2] = board.Receive(report);
        }

        public override void GetFeature(byte[] buffer, int offset, int count)
        {
            Array.Copy(reply, 0, buffer, offset, Math.Min(count, reply.Length));
        }

        // The board has no input or output reports
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The timeouts are only stored and nothing reads them, while a HidSharp stream applies
        /// them to its reads and writes.
        /// </summary>
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
    }
}
