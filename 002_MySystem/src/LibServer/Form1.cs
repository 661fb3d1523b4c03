/*
 * A fixed-size dialog that edits the proxy settings kept in one file. The constructor reads the
 * file through MyProxyXml.Read and fills the controls. The OK button gathers the controls back
 * into a new ProxyInfo and writes it with MyProxyXml.Save. The window closes with OK only when the
 * save succeeds; otherwise the error text is shown and the dialog stays open. Cancel closes with
 * DialogResult.Cancel and writes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MyControl;

namespace LibServer
{
    /// <summary>
    /// The proxy settings dialog: shows the settings of proxyFile and saves them there on OK.
    /// </summary>
    class Form1 : Form
    {
        private readonly string proxyFile;

        private CheckBox checkBoxUseProxy = new CheckBox();
        private CheckBox checkBoxAutoDetect = new CheckBox();
        private TextBox textBoxHost = new TextBox();
        private MyIntTextBox textBoxPort = new MyIntTextBox();
        private CheckBox checkBoxDefaultUser = new CheckBox();
        private TextBox textBoxUser = new TextBox();
        private TextBox textBoxPassword = new TextBox();
        private Button buttonOK = new Button();
        private Button buttonCancel = new Button();

        public Form1(string localeId, string proxyFile, string serverUrl)
        {
            this.proxyFile = proxyFile;
            InitializeComponent();

            ProxyInfo proxyInfo;
            string message;
            // Read always gives a ProxyInfo, the default one when the file cannot be read, so the
            // controls are filled even then and no error is shown.
            MyProxyXml.Read(proxyFile, out proxyInfo, out message);
            checkBoxUseProxy.Checked = proxyInfo.useProxy;
            checkBoxAutoDetect.Checked = proxyInfo.autoDetectProxy;
            textBoxHost.Text = proxyInfo.proxyHost;
            textBoxPort.Text = proxyInfo.proxyPort.ToString();
            checkBoxDefaultUser.Checked = proxyInfo.useDefaultUser;
            textBoxUser.Text = proxyInfo.proxyUser;
            textBoxPassword.Text = proxyInfo.proxyPassword;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            ProxyInfo proxyInfo = new ProxyInfo();
            proxyInfo.useProxy = checkBoxUseProxy.Checked;
            proxyInfo.autoDetectProxy = checkBoxAutoDetect.Checked;
            proxyInfo.proxyHost = textBoxHost.Text;
            // A port that is not a whole number leaves proxyPort at 0, because TryParse writes 0
            // on failure; Save then also turns values outside 0 to 65535 into 0.
            int.TryParse(textBoxPort.Text, out proxyInfo.proxyPort);
            proxyInfo.useDefaultUser = checkBoxDefaultUser.Checked;
            proxyInfo.proxyUser = textBoxUser.Text;
            proxyInfo.proxyPassword = textBoxPassword.Text;

            string message;
            if (!MyProxyXml.Save(proxyFile, proxyInfo, out message))
            {
                MessageBox.Show(message, this.Text);
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            int y = 12;
            foreach (Control control in new Control[] { checkBoxUseProxy, checkBoxAutoDetect, textBoxHost, textBoxPort, checkBoxDefaultUser, textBoxUser, textBoxPassword })
            {
                control.Location = new Point(100, y);
                control.Size = new Size(200, 20);
                this.Controls.Add(control);
                y += 28;
            }
            checkBoxUseProxy.Name = "checkBoxUseProxy";
            checkBoxUseProxy.Text = "Use proxy";
            checkBoxAutoDetect.Name = "checkBoxAutoDetect";
            checkBoxAutoDetect.Text = "Detect automatically";
            textBoxHost.Name = "textBoxHost";
            textBoxPort.Name = "textBoxPort";
            checkBoxDefaultUser.Name = "checkBoxDefaultUser";
            checkBoxDefaultUser.Text = "Use default user";
            textBoxUser.Name = "textBoxUser";
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.UseSystemPasswordChar = true;

            string[] labels = { "Host", "Port", "User", "Password" };
            Control[] boxes = { textBoxHost, textBoxPort, textBoxUser, textBoxPassword };
            for (int i = 0; i < labels.Length; i++)
            {
                this.Controls.Add(new Label { Text = labels[i], Location = new Point(12, boxes[i].Top + 3), AutoSize = true });
            }

            buttonOK.Name = "buttonOK";
            buttonOK.Text = "OK";
            buttonOK.Location = new Point(144, y);
            buttonOK.Click += new EventHandler(buttonOK_Click);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Text = "Cancel";
            buttonCancel.Location = new Point(225, y);
            buttonCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(buttonOK);
            this.Controls.Add(buttonCancel);

            this.AcceptButton = buttonOK;
            this.CancelButton = buttonCancel;
            this.ClientSize = new Size(315, y + 35);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Proxy Setting";
        }
    }
}
