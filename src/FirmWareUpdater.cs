/*
 * Flashes firmware into a device through its bootloader, reading a text file of prefixed hex lines
 * and reporting progress through a BackgroundWorker. Callers set DeviceToUpdate and Bootloader and
 * call SetFirmwareFile before Start, which checks those three things. If the first bootloader
 * found connects, Start flashes through it. Otherwise it invalidates the running device's
 * firmware, resets the device and disconnects. The XML navigator kept by SetFirmwareFile also
 * supplies the key values that updateFirmware sends when keys are to be set. A failed command in
 * the flash loop stops the loop, and a failed validation returns Failed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace SyviRen
{
    public class FirmWareUpdater
    {
        bool useOldCommands = false;
        public bool UseOldCommands { get { return useOldCommands; } set { useOldCommands = value; } }


        private String fileName = "";
        public int Progress = 20;

        private bool setKeys;
        UsbHid deviceToUpdate;
        BootloaderHid bootloader;
        public ProgressBar ProgressBar {set { progressBar = value; }}
        ProgressBar progressBar;
        System.Xml.XPath.XPathNavigator navigator=null;
        public UsbHid DeviceToUpdate
        {
            get { return deviceToUpdate; }
            set { deviceToUpdate = value; }
        }
        public BootloaderHid Bootloader{set {bootloader = value;}}
        /// <summary>
        /// Takes the firmware file name from the Firmware element of the given XML, resolved
        /// against that XML file's folder. If the XML or the firmware file is missing, a file
        /// dialog repeats until an existing file is chosen. When the dialog is cancelled, the
        /// method clears the name and returns false, so a later Start reports NoFileSet.
        /// </summary>
        public bool SetFirmwareFile(String xmlDoc)
        {
            System.IO.FileInfo FileInfo = new System.IO.FileInfo(xmlDoc);

            if (FileInfo.Exists)
            {
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();

                document.Load(xmlDoc);
                string path = System.IO.Path.GetDirectoryName(xmlDoc);
                navigator = document.CreateNavigator();

                // A missing Firmware element makes SelectSingleNode return null, and reading
                // .Value then throws.
                fileName = path + @"\" + navigator.SelectSingleNode("/Config/Bootloader/Firmware").Value;

            }
            else
            {
                fileName = "";
            }

            while (fileName == "" || (FileInfo = new System.IO.FileInfo(fileName)).Exists == false)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Arcaze Secure Firmware Files (*.sfw)|*.sfw|All files (*.*)|*.*";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    fileName = dlg.FileName;
                }
                else
                {
                    fileName = "";
                    return false;
                }

            }
            return true;
        }
        BackgroundWorker backgroundWorker;
        public FirmWareUpdater(BackgroundWorker backgroundWorker, string xmlDoc)
        {
            this.backgroundWorker = backgroundWorker;
            // Needed because updateFirmware calls ReportProgress, which throws when the worker is
            // not set to report progress.
            this.backgroundWorker.WorkerReportsProgress = true;

        }
        public enum Messages
        {
            Success = 0x00, // sucess
            Failed = 0x01, // general failure
            NoDeviceSet = 0x02, // DeviceToUpdate not set
            NoBootloaderSet = 0x03, // Bootloader not set
            FirmwareInvalidated = 0x04, // Keys set and firmware bytes cleared
            KeysSet = 0x05, // keys are set
            NoFileSet = 0x06, // Firmware file not selected
            NotConnectedToBootloader = 0x07, // Not connected to Bootloader

            NoBootloaderFound = 0x08, // can't find bootloader
            KeysAlreadySet = 0x09, // keys are already set
            KeySectorCleared = 0x0A  // keyblock was cleared
         }

      

        /// <summary>
        /// Only the first bootloader returned by Find is tried, and if it connects, the update
        /// result is returned directly. Otherwise a connected device has its firmware invalidated
        /// and is reset, with 500 ms pauses between commands, and FirmwareInvalidated is returned
        /// without flashing. NoBootloaderFound means neither path was possible.
        /// </summary>
        public Messages Start( bool setKeys)
        {
            this.setKeys = setKeys;

            if (deviceToUpdate == null) { return Messages.NoDeviceSet; }
            if (bootloader == null) { return Messages.NoBootloaderSet; }
            if (fileName == "") { return Messages.NoFileSet; }
  

            List<DeviceInfo> bootloaders = new List<DeviceInfo>();


            bootloader.Find(bootloaders);
            // try to connect to bootloader
            if (bootloaders.Count > 0)
            {
                bootloader.Connect(bootloaders[0].Path);
                if (bootloader.Info.Connected == true) // bootloader found
                {
                    return updateFirmware();
                }
            }

            if (deviceToUpdate.Info.Connected)
            {
                deviceToUpdate.Command.CmdInvalidateFirmware();
                System.Threading.Thread.Sleep(500);
                deviceToUpdate.Command.CmdReset();
                System.Threading.Thread.Sleep(500);
                deviceToUpdate.Disconnect();
                return Messages.FirmwareInvalidated;
            }
            return Messages.NoBootloaderFound;

        }
        /// <summary>
        /// Reads the string as pairs of hex digits, for example "0A1F" gives {0x0A, 0x1F}. A
        /// trailing odd digit is dropped, and a non-hex pair throws FormatException.
        /// </summary>
        byte [] stringToArray(string line)
        {
            // convert string to uint8 array
            byte[] buffer = new byte[line.Length / 2];
                    
            for (int i = 0; i < (line.Length / 2); i++)
            {
                buffer[i] = byte.Parse(line.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return buffer;

        }
        /// <summary>
        /// Counts lines that start with '.', one per flash write in updateFirmware, so progress can
        /// be shown as a percentage. An empty line throws, because line2[0] is read without a
        /// length check.
        /// </summary>
        int getNumSectors(string fileName)
        {
            using System.IO.FileStream fs2 = new System.IO.FileStream(fileName, System.IO.FileMode.Open);
            using System.IO.StreamReader sr2 = new System.IO.StreamReader(fs2);

            int NumSectors = 0;
            while (!sr2.EndOfStream)
            {

                String line2 = sr2.ReadLine();
                if (line2[0] == '.')
                {
                    NumSectors++;
                }
            }
            sr2.Close();
            fs2.Close();
            return NumSectors;
        }

        /// <summary>
        /// Sends keys when requested, clears flash and RAM, then streams the file. Each ':' line
        /// holds 96 hex digits (48 bytes), which are written to RAM. Each '.' line holds 64 hex
        /// digits (32 bytes), which are passed to CmdProgFlashAES, after which RAM is cleared.
        /// Lines starting with any other character are skipped and leave the last result unchanged.
        /// </summary>
        Messages updateFirmware()
        {

            // Placeholders sent as key values when SetFirmwareFile loaded no XML.
            string serial = "?";
            string group = "?";
            string aesKey = "?";
            if (fileName == "") { return Messages.NoFileSet; }
            if (bootloader.Info.Connected == false ) { return Messages.NotConnectedToBootloader; }


            int NumSectors = getNumSectors(fileName);

            using System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open);
            using System.IO.StreamReader sr = new System.IO.StreamReader(fs);
            BootloaderCommand.Messages cmdMessage = BootloaderCommand.Messages.Success;
            if (navigator != null)
            {
                serial = navigator.SelectSingleNode("/Config/Bootloader/Serialnumber").Value;
                group = navigator.SelectSingleNode("/Config/Bootloader/UserGroup").Value;
                aesKey = navigator.SelectSingleNode("/Config/Bootloader/AesKey").Value;
            }
            
            if (setKeys == true)
            {
                
                BootloaderCommand.Messages keyMessage = bootloader.Command.CmdSetKeys(aesKey, serial, group);

                // handling if keys already written
              
                if (keyMessage == BootloaderCommand.Messages.KeyAlreadySet && MessageBox.Show("Keys are already set\nClear Keys?", "", MessageBoxButtons.YesNo) == DialogResult.Yes) { 
                
                        // Reached only when the keys already exist and the user answers Yes. The
                        // key area is cleared and the method returns KeySectorCleared without
                        // flashing, so the user must reconnect and start again. Answering No
                        // continues with the update.
                        bootloader.Command.CmdClearFlash(6, 6);
                       
                        MessageBox.Show("Keys are cleared\nPlease:\n  1) disconnect device\n  2) reconnect device\n  3) Click \"Start Update\" again", "", MessageBoxButtons.OK);
                        sr.Close(); // close open streams
                        fs.Close();
                        return Messages.KeySectorCleared;
                
                    }



                }

            bootloader.Command.CmdClearFlash(21, 21);
            bootloader.Command.CmdClearFlash(8, 20);

            System.Threading.Thread.Sleep(500);
            bootloader.Command.CmdClearRam();
            

            int counter = 0;

            while (!sr.EndOfStream)
            {
                String line = sr.ReadLine();

                if (line[0] == ':')
                {
                    byte[] buffer = stringToArray(line.Substring(1, 96));

                    cmdMessage = bootloader.Command.CmdWriteToRamAES(buffer);
                }
                else if (line[0] == '.')
                {
                    counter++;
                    byte[] buffer = stringToArray(line.Substring(1, 64));

                    cmdMessage = bootloader.Command.CmdProgFlashAES(buffer);
                    bootloader.Command.CmdClearRam();
                    // Progress is the share of '.' lines done. For example, the 3rd of 12 reports
                    // 300 / 12 = 25, and integer division rounds down.
                    backgroundWorker.ReportProgress((counter * 100) / NumSectors);

                }
                // The first failed command ends the loop, but the validation below still runs and
                // decides the result.
                if (cmdMessage != BootloaderCommand.Messages.Success)
                {
                    break;
                }


            }
            sr.Close();
            fs.Close();
            cmdMessage = bootloader.Command.CmdValidateFirmware();
            if (cmdMessage != BootloaderCommand.Messages.Success)
            {
                return Messages.Failed;
            }
            // The application is started and both connections are closed only after validation
            // succeeds. On failure both devices stay connected.
            bootloader.Command.CmdStartApplication();
            bootloader.Disconnect();

            deviceToUpdate.Disconnect();
            return Messages.Success;
        }
    }
}
