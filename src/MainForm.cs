using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.XPath;

namespace SyviRen
{
    // The main window: opens a configuration XML and lists its block and hash, and updates the
    // board's firmware
    class MainForm : Form
    {
        ListBox listBox = new ListBox();
        Button openConfigButton = new Button();
        Label hashLabel = new Label();
        ConfigCreator configCreator = new ConfigCreator();
        Button selectFirmwareButton = new Button();
        CheckBox setKeysCheckBox = new CheckBox();
        Button startUpdateButton = new Button();
        ProgressBar progressBar = new ProgressBar();
        Label statusLabel = new Label();
        BackgroundWorker backgroundWorker = new BackgroundWorker();
        FirmWareUpdater firmWareUpdater;

        public MainForm()
        {
            Text = "SyviRen";
            ClientSize = new Size(640, 470);

            openConfigButton.Text = "Open Config";
            openConfigButton.SetBounds(10, 10, 110, 25);
            openConfigButton.Click += OpenConfigClick;
            hashLabel.SetBounds(130, 15, 500, 20);
            listBox.SetBounds(10, 45, 620, 340);
            listBox.Font = new Font(FontFamily.GenericMonospace, 9);

            selectFirmwareButton.Text = "Select Firmware";
            selectFirmwareButton.SetBounds(10, 400, 110, 25);
            selectFirmwareButton.Click += SelectFirmwareClick;
            setKeysCheckBox.Text = "Set Keys";
            setKeysCheckBox.SetBounds(130, 400, 90, 25);
            startUpdateButton.Text = "Start Update";
            startUpdateButton.SetBounds(230, 400, 110, 25);
            startUpdateButton.Click += StartUpdateClick;
            progressBar.SetBounds(350, 400, 280, 25);
            statusLabel.SetBounds(10, 440, 620, 20);

            Controls.AddRange(new Control[] { openConfigButton, hashLabel, listBox,
                selectFirmwareButton, setKeysCheckBox, startUpdateButton, progressBar, statusLabel });

            // Progress goes to the bar two ways: through this property, and through
            // UpdateProgressChanged below.
            firmWareUpdater = new FirmWareUpdater(backgroundWorker, "");
            firmWareUpdater.ProgressBar = progressBar;
            backgroundWorker.DoWork += UpdateDoWork;
            backgroundWorker.ProgressChanged += UpdateProgressChanged;
            backgroundWorker.RunWorkerCompleted += UpdateCompleted;
        }

        // Asks for an XML file; null when the dialog is cancelled
        string OpenXmlFile()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                return dlg.FileName;
            }
            return null;
        }

        void OpenConfigClick(object sender, EventArgs e)
        {
            string file = OpenXmlFile();
            if (file != null)
            {
                configCreator.Import(listBox, new XPathDocument(file));
                // The hash shows as one run of hex digits, two per byte, e.g. bytes 0xAB 0x01
                // become "AB01".
                hashLabel.Text = BitConverter.ToString(configCreator.GetHash()).Replace("-", "");
            }
        }

        void SelectFirmwareClick(object sender, EventArgs e)
        {
            string file = OpenXmlFile();
            if (file != null)
            {
                firmWareUpdater.SetFirmwareFile(file);
            }
        }

        // Connects to the first board found and runs the update; after FirmwareInvalidated the
        // board comes back as its bootloader and Start Update is clicked again
        void StartUpdateClick(object sender, EventArgs e)
        {
            List<DeviceInfo> devices = new List<DeviceInfo>();
            UsbHid device = new UsbHid();
            device.Find(devices);
            // Only the first board found is used. With none, the device is handed on unconnected
            // and Start reports what it finds.
            if (devices.Count > 0)
            {
                device.Connect(devices[0].Path);
            }
            firmWareUpdater.DeviceToUpdate = device;
            // A fresh BootloaderHid each click. It is not connected here.
            firmWareUpdater.Bootloader = new BootloaderHid();
            // Disabled until UpdateCompleted, so RunWorkerAsync is never called while the worker
            // is busy, which would throw.
            startUpdateButton.Enabled = false;
            statusLabel.Text = "";
            // The checkbox is read here on the UI thread and passed as the argument, so the worker
            // thread never touches a control.
            backgroundWorker.RunWorkerAsync(setKeysCheckBox.Checked);
        }

        void UpdateDoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a pool thread. The result is read only in UpdateCompleted.
            e.Result = firmWareUpdater.Start((bool)e.Argument);
        }

        void UpdateProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Raised on the UI thread. A value outside the bar's 0 to 100 range would throw.
            progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on the UI thread whether Start returned or threw. Error is tested first because
        /// reading Result when Error is set throws.
        /// </summary>
        void UpdateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            startUpdateButton.Enabled = true;
            // A malformed firmware file ends the update with an exception, shown here
            statusLabel.Text = e.Error != null ? e.Error.Message : e.Result.ToString();
        }
    }
}
