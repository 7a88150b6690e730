/*
 * Downloads and installs the new executable. The constructor kills the first process with the
 * application's name and reads url and ver from the temp\tmp.html that Form1 wrote. It keeps both
 * in hidden text boxes and starts an asynchronous download into the temp folder. On success, the
 * completion handler copies the file over the executable in the startup folder, deletes the temp
 * copy and writes the new ver into update.dat. It then starts the program and closes the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Example
{
    public class about : Form
    {
        private TextBox textBox1;
        private Button button1;
        private Button button2;
        private TextBox textBox2;
        private Label label3;
        private ProgressBar progressBar1;
        private Label label4;
        private TextBox textBox3;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        private IContainer components = null;
        /// <summary>
        /// Shared by the constructor, which starts the download, the two event handlers and
        /// button2, which cancels it.
        /// </summary>
        private WebClient MyWebClient = new WebClient();

        public about()
        {
            InitializeComponent();
            // Stops at the first matching process so the executable can be overwritten later.
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName == "决策星")
                {
                    process.Kill();
                    break;
                }
            }
            string iniPath = Application.StartupPath + "\\temp\\tmp.html";
            StringBuilder url = new StringBuilder(255);
            GetPrivateProfileString("file0", "url", "无法读取对应数值！", url, 255, iniPath);
            StringBuilder ver = new StringBuilder(255);
            GetPrivateProfileString("file0", "ver", "无法读取对应数值！", ver, 255, iniPath);
            // Concatenation calls StringBuilder.ToString. If the key is missing, the default text
            // becomes the URL, and new Uri throws into the catch below.
            textBox1.Text = "" + url;
            textBox2.Text = "" + ver;
            // The completion handler reads this path back as the copy source.
            textBox3.Text = Application.StartupPath + "\\temp\\决策星.exe";
            try
            {
                progressBar1.Value = 0;
                // DownloadFileAsync returns immediately. Progress and completion arrive through
                // the handlers attached in about_Load.
                MyWebClient.DownloadFileAsync(new Uri(textBox1.Text), textBox3.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "信息提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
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
            textBox1 = new TextBox();
            button1 = new Button();
            button2 = new Button();
            textBox2 = new TextBox();
            label3 = new Label();
            progressBar1 = new ProgressBar();
            label4 = new Label();
            textBox3 = new TextBox();
            SuspendLayout();
            // 
            // textBox1
            // 
            textBox1.Location = new Point(37, 144);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(20, 21);
            textBox1.TabIndex = 1;
            textBox1.Visible = false;
            // 
            // button1
            // 
            button1.Location = new Point(89, 144);
            button1.Name = "button1";
            button1.Size = new Size(75, 23);
            button1.TabIndex = 2;
            button1.Text = "开始下载";
            button1.UseVisualStyleBackColor = true;
            button1.Visible = false;
            button1.Click += new EventHandler(button1_Click);
            // 
            // button2
            // 
            button2.Location = new Point(170, 144);
            button2.Name = "button2";
            button2.Size = new Size(75, 23);
            button2.TabIndex = 5;
            button2.Text = "取消下载";
            button2.UseVisualStyleBackColor = true;
            button2.Visible = false;
            button2.Click += new EventHandler(button2_Click);
            // 
            // textBox2
            // 
            textBox2.Location = new Point(63, 144);
            textBox2.Name = "textBox2";
            textBox2.Size = new Size(20, 21);
            textBox2.TabIndex = 4;
            textBox2.Visible = false;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(12, 43);
            label3.Name = "label3";
            label3.Size = new Size(263, 12);
            label3.TabIndex = 6;
            label3.Text = "下载(字节)：                               ";
            // 
            // progressBar1
            // 
            progressBar1.Location = new Point(83, 8);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(297, 23);
            progressBar1.TabIndex = 7;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 13);
            label4.Name = "label4";
            label4.Size = new Size(65, 12);
            label4.TabIndex = 8;
            label4.Text = "更新进度：";
            // 
            // textBox3
            // 
            textBox3.Location = new Point(12, 144);
            textBox3.Name = "textBox3";
            textBox3.Size = new Size(19, 21);
            textBox3.TabIndex = 9;
            textBox3.Visible = false;
            // 
            // about
            // 
            AutoScaleDimensions = new SizeF(6f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(391, 69);
            Controls.Add(textBox3);
            Controls.Add(label4);
            Controls.Add(progressBar1);
            Controls.Add(label3);
            Controls.Add(button2);
            Controls.Add(textBox2);
            Controls.Add(button1);
            Controls.Add(textBox1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Name = "about";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "决策星自动更新";
            Load += new EventHandler(about_Load);
            ResumeLayout(false);
            PerformLayout();
        }

        private void MyWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Error is checked before Cancelled, so a failed download always reports the error
            // message.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "信息提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (e.Cancelled)
            {
                MessageBox.Show("更新被取消！", "信息提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                MessageBox.Show("更新完成！", "信息提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                try
                {
                    string source = textBox3.Text;
                    string target = Application.StartupPath + "\\决策星.exe";
                    // Overwrites the existing executable. On failure it returns before the delete,
                    // so the temp copy and update.dat stay unchanged.
                    File.Copy(source, target, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "信息提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                File.Delete(textBox3.Text);
                string ver = textBox2.Text;
                string iniPath = Application.StartupPath + "\\update.dat";
                // Records the new version so the next comparison in Form1 finds the texts equal.
                WritePrivateProfileString("File0", "ver", ver, iniPath);
                Process.Start(Application.StartupPath + "\\决策星.exe");
                Close();
            }
        }

        private void MyWebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
            // TotalBytesToReceive is -1 when the server sends no length.
            label3.Text = "已经下载" + e.BytesReceived.ToString() + " 字节，全部共有" + e.TotalBytesToReceive.ToString() + "字节";
        }

        private void about_Load(object sender, EventArgs e)
        {
            MyWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(MyWebClient_DownloadFileCompleted);
            MyWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(MyWebClient_DownloadProgressChanged);
        }

        private void button1_Click(object sender, EventArgs e)
        {
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // The completion handler then runs with either Cancelled or Error set.
            MyWebClient.CancelAsync();
        }
    }
}
