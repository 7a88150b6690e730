/*
 * Checks for a newer version while the form is being constructed. It downloads an INI-style page
 * into temp\tmp.html, reads the "ver" key of section "file0" from that page and from the local
 * update.dat, and shows each value in a label. If the two texts match, the form closes. Otherwise
 * it hides to the tray and asks whether to upgrade, opening the about dialog on OK. The _isClosed
 * flag ties the constructor to Form1_Closing: a close goes through only when the flag is set, and
 * any other close just hides the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Example
{
    public class Form1 : Form
    {
        private Label label1;
        private Label label2;
        private NotifyIcon notifyIcon1;
        /// <summary>
        /// Set to true right before each programmatic Close, so Form1_Closing lets that close
        /// proceed instead of cancelling it.
        /// </summary>
        private bool _isClosed;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Copies the value of section/key into retVal, up to size characters, or copies def when
        /// the key or file is absent.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        private IContainer components = null;

        public Form1()
        {
            InitializeComponent();
            string localIni = Application.StartupPath + "\\update.dat";
            string url = "http://update-server.example/app/update/update.htm";
            string tempDir = Application.StartupPath + "\\temp";
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);
            // The about form reads url and ver from this same path, so it must be written before
            // that form is created.
            string tempFile = tempDir + "\\tmp.html";
            WebClient client = new WebClient();
            Stream stream;
            try
            {
                // The page is fetched twice, once to disk and once as a stream. A WebException
                // from either call shows the message and returns early, leaving both labels with
                // their designer text.
                client.DownloadFile(url, tempFile);
                stream = client.OpenRead(url);
            }
            catch (WebException ex)
            {
                MessageBox.Show(ex.Message, "信息提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // Reads at most 10000 bytes. The loop ends when the buffer is full or Read returns 0
            // at end of stream, and offset is the byte count kept.
            byte[] buffer = new byte[10000];
            int remaining = buffer.Length;
            int offset = 0;
            while (remaining > 0)
            {
                int read = stream.Read(buffer, offset, remaining);
                if (read == 0)
                    break;
                offset += read;
                remaining -= read;
                Application.DoEvents();
            }
            stream.Close();
            client.Dispose();
            // OpenOrCreate does not truncate, so any bytes past offset from the earlier download
            // stay in the file.
            FileStream fileStream = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write);
            fileStream.Write(buffer, 0, offset);
            fileStream.Close();
            StreamReader reader = new StreamReader(tempFile, Encoding.Default);
            try
            {
                string line;
                // Each non-empty line re-reads the same two keys, so the labels depend only on the
                // files. A page with no non-empty lines leaves "label1" and "label2", which
                // compare unequal.
                while ((line = reader.ReadLine()) != null)
                {
                    if (line != "")
                    {
                        StringBuilder remoteVer = new StringBuilder(255);
                        GetPrivateProfileString("file0", "ver", "服务器地址读取错误。", remoteVer, 255, tempFile);
                        label1.Text = remoteVer.ToString();
                        StringBuilder localVer = new StringBuilder(255);
                        GetPrivateProfileString("file0", "ver", "无法读取对应数值！", localVer, 255, localIni);
                        label2.Text = localVer.ToString();
                    }
                    Application.DoEvents();
                }
            }
            catch (Exception)
            {
            }
            reader.Close();
            // Plain string comparison, so "1.2" against "1.20" counts as a new version.
            if (label1.Text == label2.Text)
            {
                _isClosed = true;
                Close();
            }
            else
            {
                Visible = false;
                notifyIcon1.Visible = true;
                DialogResult result = MessageBox.Show("有最新版本,现在升级吗？", "消息提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
                if (result == DialogResult.OK)
                {
                    // ShowDialog blocks until the download form closes. After that, _isClosed is
                    // still false here.
                    about form = new about();
                    form.ShowDialog();
                }
                else
                {
                    _isClosed = true;
                    Close();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            label1 = new Label();
            label2 = new Label();
            notifyIcon1 = new NotifyIcon(components);
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(56, 160);
            label1.Name = "label1";
            label1.Size = new Size(41, 12);
            label1.TabIndex = 0;
            label1.Text = "label1";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(103, 160);
            label2.Name = "label2";
            label2.Size = new Size(41, 12);
            label2.TabIndex = 1;
            label2.Text = "label2";
            // 
            // notifyIcon1
            // 
            notifyIcon1.Icon = (Icon)resources.GetObject("notifyIcon1.Icon");
            notifyIcon1.Text = "决策星自动更新程序";
            notifyIcon1.Visible = true;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(6f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(228, 185);
            Controls.Add(label2);
            Controls.Add(label1);
            Name = "Form1";
            ShowInTaskbar = false;
            Text = "决策星自动更新程序";
            WindowState = FormWindowState.Minimized;
            SizeChanged += new EventHandler(Form1_SizeChanged);
            Closing += new CancelEventHandler(Form1_Closing);
            notifyIcon1.Click += new EventHandler(notifyIcon1_Click);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Minimizing hides the window and leaves only the tray icon.
        /// </summary>
        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                notifyIcon1.Visible = true;
            }
        }

        /// <summary>
        /// Clicking the tray icon restores the window and hides the icon.
        /// </summary>
        private void notifyIcon1_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            Visible = true;
            notifyIcon1.Visible = false;
        }

        private void Form1_Closing(object sender, CancelEventArgs e)
        {
            if (_isClosed)
            {
                e.Cancel = false;
            }
            else
            {
                // Cancels the close and hides the window and the icon instead.
                Hide();
                ShowInTaskbar = false;
                notifyIcon1.Visible = false;
                e.Cancel = true;
            }
        }
    }
}
