using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.XPath;

namespace SyviRen
{
    // The main window: opens a configuration XML and lists its block and hash
    class MainForm : Form
    {
        ListBox listBox = new ListBox();
        Button openConfigButton = new Button();
        Label hashLabel = new Label();
        ConfigCreator configCreator = new ConfigCreator();

        public MainForm()
        {
            Text = "SyviRen";
            ClientSize = new Size(640, 400);

            openConfigButton.Text = "Open Config";
            openConfigButton.SetBounds(10, 10, 110, 25);
            openConfigButton.Click += OpenConfigClick;
            hashLabel.SetBounds(130, 15, 500, 20);
            listBox.SetBounds(10, 45, 620, 340);
            listBox.Font = new Font(FontFamily.GenericMonospace, 9);

            Controls.AddRange(new Control[] { openConfigButton, hashLabel, listBox });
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
                hashLabel.Text = BitConverter.ToString(configCreator.GetHash()).Replace("-", "");
            }
        }
    }
}
