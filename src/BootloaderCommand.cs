/*
 * Sends bootloader commands to a device through a USB HID feature report and decodes the replies.
 * Each command method clears the report buffer held by the shared UsbHid object and writes a
 * leading zero byte, the command id and any payload. It then sends the report with Set and, for
 * most commands, reads the reply with Get and takes the status from byte 2. Every call rebuilds
 * the same FeatureReport, so a reply is only readable until the next command clears it. Results
 * come back as a raw int, a Messages code or a FirmwareStatus value, depending on the command.
 */
using System;

namespace SyviRen
{
    public class BootloaderCommand
    {
        /// <summary>
        /// Command ids are written as byte 1 of the report, right after the leading zero byte.
        /// </summary>
        public const int CmdIdClearFlash           = 0x04;
        public const int CmdIdStartApplication     = 0x06;
        public const int CmdIdReset                = 0x07;
        public const int CmdIdClearRam             = 0x08;
        public const int CmdIdCheckFirmware        = 0x09;
        public const int CmdIdValidateFirmware     = 0x11;
        public const int CmdIdInvalidateFirmware   = 0x12;
        public const int CmdIdWriteToRamAES        = 0x15;
        public const int CmdIdProgFlashAES         = 0x16;
        public const int CmdIdSetKeys              = 0x17;


        /// <summary>
        /// Status codes read from byte 2 of the device reply. Methods cast that byte directly, so a
        /// byte outside this list still comes back as an undeclared enum value.
        /// </summary>
        public enum Messages
        {
            Success                 = 0,
            HashFailure             = 1,
            FlashFailure            = 2,
            CompareFailure          = 3,
            SectorRangeError        = 4,
            FlashUpdateNotAllowed   = 5,
            SectornumError          = 6,
            RamNotCleared           = 7,
            AddressError            = 8,
            OutOfSector             = 9,
            KeyAlreadySet           = 10,
            KeyNotSet               = 11,
            FirmwareStillValid      = 12,
        };

        /// <summary>
        /// Turns a status into its name for display.
        /// </summary>
        public static string ErrMsgToString(Messages msg)
        {
            switch (msg)
            {
                case Messages.Success: 
                    return "Success";
                case Messages.HashFailure: 
                    return "HashFailure";
                case Messages.FlashFailure: 
                    return "FlashFailure";
                case Messages.CompareFailure: 
                    return "CompareFailure";
                case Messages.SectorRangeError: 
                    return "SectorRangeError";
                case Messages.FlashUpdateNotAllowed: 
                    return "FlashUpdateNotAllowed";
                case Messages.SectornumError: 
                    return "SectornumError";
                case Messages.RamNotCleared: 
                    return "RamNotCleared";
                case Messages.AddressError: 
                    return "AddressError";
                case Messages.OutOfSector: 
                    return "OutOfSector";
                case Messages.KeyAlreadySet: 
                    return "KeyAlreadySet";
                case Messages.KeyNotSet: 
                    return "KeyNotSet";
                case Messages.FirmwareStillValid: 
                    return "FirmwareStillValid";
            }
            // Undeclared codes fall through to their number as text, so a reply byte of 20 gives
            // "20".
            return ((int)msg).ToString();
        }

        /// <summary>
        /// Values CmdCheckFirmware reads from byte 2. Other byte values pass through the cast
        /// unchanged.
        /// </summary>
        public enum FirmwareStatus
        {
            NoFirmware = 0xff,
            Valid = 0xfe,
            Invalide = 0xfc,
        };

        /// <summary>
        /// Every command method writes to and reads from this object's FeatureReport.
        /// </summary>
        internal UsbHid usbHid;

        public BootloaderCommand(UsbHid usbHid)
        {
            this.usbHid = usbHid;
        }


        /// <summary>
        /// Both sector numbers are written as single bytes through WriteUInt8. The result is
        /// whatever Get returns, not a decoded status byte as in the later commands.
        /// </summary>
        public int CmdClearFlash(int startSector, int endSector)
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdClearFlash);
            usbHid.FeatureReport.WriteUInt8(startSector);
            usbHid.FeatureReport.WriteUInt8(endSector);
            usbHid.FeatureReport.Set();
            return usbHid.FeatureReport.Get();
        }

        /// <summary>
        /// Only sends the report. The reply is never fetched, as in CmdReset.
        /// </summary>
        public void CmdStartApplication()
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdStartApplication);
            usbHid.FeatureReport.Set();
        }

        public void CmdClearRam()
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdClearRam);
            usbHid.FeatureReport.Set();
            // The reply is fetched but its status is ignored.
            usbHid.FeatureReport.Get();
        }

        public void CmdReset()
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReset);
            usbHid.FeatureReport.Set();
        }

        public void CmdInvalidateFirmware()
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdInvalidateFirmware);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public FirmwareStatus CmdCheckFirmware()
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdCheckFirmware);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            // Byte 2 of the reply holds the status, as in the methods that return Messages.
            return (FirmwareStatus)usbHid.FeatureReport.ReadUInt8(2);
        }

        public Messages CmdWriteToRamAES(byte[] data)
        {
            // The payload is capped at 48 bytes. A 64-byte array sends only its first 48 bytes, a
            // 20-byte array is sent whole, and an empty array sends just the two header bytes.
            int length = data.Length;
            if(length > 48) length = 48;
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdWriteToRamAES);
            usbHid.FeatureReport.WriteArray(data, 0, length);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            return (Messages)usbHid.FeatureReport.ReadUInt8(2);
        }

        public Messages CmdValidateFirmware()
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdValidateFirmware);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            return (Messages)usbHid.FeatureReport.ReadUInt8(2);
        }

        public Messages CmdProgFlashAES(byte[] hash)
        {
            // The hash payload is capped at 32 bytes, so a longer array is cut to its first 32.
            int length = hash.Length;
            if (length > 32) length = 32;
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdProgFlashAES);
            usbHid.FeatureReport.WriteArray(hash, 0, length);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            return (Messages)usbHid.FeatureReport.ReadUInt8(2);
        }

        public Messages CmdSetKeys(String aesKey, String serialNumber, String userGroup)
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdSetKeys);
            // Fields are placed at fixed offsets, 2, 34 and 44. This leaves 32 positions for the
            // key and 10 for the serial number before the next field begins.
            usbHid.FeatureReport.WriteString(2, aesKey, false);
            usbHid.FeatureReport.WriteString(34, serialNumber, false);
            usbHid.FeatureReport.WriteString(44, userGroup, false);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            // Byte 2 is read only after Get has replaced the sent report, so it holds the reply
            // status and not the start of the key.
            return (Messages)usbHid.FeatureReport.ReadUInt8(2);
        }
    }
}
