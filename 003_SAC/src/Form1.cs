/*
 * The main window keeps an on-screen and in-memory list of events. When the server is enabled, two
 * timers ping the server and send the JSON jobs waiting in the queue folder. Form1_Load runs each
 * timer's handler once before starting it, so the first ping happens at start; the send timer only
 * works after a successful ping has set Settings.m_PingServer. The PC object reports through
 * PcCallback, which passes the call to the UI thread. Closing the form stops the timers and frees
 * the PC.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LibPC;

namespace SAC
{
    /// <summary>
    /// 主窗体: the list of events, the server check and the sending of the queued jobs.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// 事件列表
        /// </summary>
        private List<EventPack> m_EventList = new List<EventPack>();

        private PC m_PC;

        private ListView listViewEvent;
        private MenuStrip menuStrip;
        private Timer timerPingServer;
        private Timer timerSendServer;

        public Form1()
        {
            InitializeComponent();

            // user32 is Windows-only; without it the id stays 0 and no message closes the window.
            try
            {
                // RegisterWindowMessage gives every process the same id for the same string, so
                // using SAC_TitleStr on both sides is what links the sender to this window.
                Settings.m_RwmID = Settings.RegisterWindowMessage(Settings.SAC_TitleStr);
            }
            catch (Exception)
            {
                Settings.m_RwmID = 0;
            }

            m_PC = new PC();
            m_PC.m_FilterApStr = Settings.SAC_DefaultSupportAp;
            m_PC.GetPCInfo();
            // The callback is attached only after GetPCInfo has run, so that first run has no
            // callback set.
            m_PC.PcCallback = PcCallback;
            AddEvent("Info", string.Format("{0} ({1})", m_PC.m_PCInfo.MachineName, m_PC.m_PCInfo.Net_IP), Settings.SAC_DefTextColor);
        }

        /// <summary>
        /// 加入事件
        /// </summary>
        private void AddEvent(string group, string text, Color textColor)
        {
            EventPack eventPack = new EventPack();
            eventPack.m_BackgroundColor = Settings.SAC_DefBackgroundColor;
            eventPack.m_TextColor = textColor;
            eventPack.m_Group = group;
            eventPack.m_Time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            eventPack.m_Event = text;
            // m_EventList and the list view get the same entries in the same order. This must run
            // on the UI thread, because it touches listViewEvent.
            m_EventList.Add(eventPack);

            ListViewItem item = new ListViewItem(new string[] { eventPack.m_Time, eventPack.m_Group, eventPack.m_Event });
            item.BackColor = eventPack.m_BackgroundColor;
            item.ForeColor = eventPack.m_TextColor;
            listViewEvent.Items.Add(item);
            if (Settings.m_LogMode) EventLog.Write(string.Format("[{0}] {1}", group, text));
        }

        /// <summary>
        /// The PC's reports come on other threads.
        /// </summary>
        private void PcCallback(string m_Str)
        {
            if (this.IsHandleCreated)
                this.BeginInvoke(new Action(() => AddEvent("PC", m_Str, Settings.SAC_DefTextColor)));
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            if (!Settings.m_EnableServer)
                return;

            // Seconds become milliseconds, with a minimum of 1 s: 0 in the ini gives 1000 ms and
            // 60 gives 60000. A Windows Forms Timer throws on an Interval below 1, which the Max
            // avoids.
            timerPingServer.Interval = (int)Math.Max(1, Settings.m_PingServerTime) * 1000;
            timerSendServer.Interval = (int)Math.Max(1, Settings.m_SendServerTime) * 1000;
            // The handlers are called directly, with null arguments, for an immediate first round.
            // The ping runs first so that the send sees its result.
            timerPingServer_Tick(null, null);
            timerSendServer_Tick(null, null);
            timerPingServer.Start();
            timerSendServer.Start();
        }

        /// <summary>
        /// 確認SERVER
        /// </summary>
        private void timerPingServer_Tick(object sender, EventArgs e)
        {
            string smsg;
            // Settings.m_ServerInfo is replaced on each tick. It is null when the ping fails or
            // the answer does not parse.
            Settings.m_PingServer = CPublic.ApiPing(Settings.m_ServerIP, Settings.m_ServerPort, m_PC, out smsg, out Settings.m_ServerInfo);
            if (Settings.m_PingServer)
                AddEvent("Server", "Connected: " + (Settings.m_ServerInfo != null ? Settings.m_ServerInfo.Message : smsg), Settings.SAC_DefTextColor);
            else
                AddEvent("Server", "Not connected: " + Settings.m_ServerIP, Color.Red);
        }

        /// <summary>
        /// 傳送佇列中的工作: each file is deleted once it is sent; the rest wait for the next time.
        /// </summary>
        private void timerSendServer_Tick(object sender, EventArgs e)
        {
            // Nothing is sent while the last ping has failed. A failure partway through breaks out
            // of the loop, so the later files also wait for the next tick.
            if (!Settings.m_PingServer || !Directory.Exists(Settings.m_JobQueueFolder))
                return;

            foreach (string file in Directory.GetFiles(Settings.m_JobQueueFolder, "*.json"))
            {
                string apiodata;
                if (!CPublic.SendScannerJob2Server(File.ReadAllText(file, CPublic.GetFileEncoding(file)), out apiodata))
                    break;
                // A file is deleted only after it has been sent, so a stop between sending and
                // deleting sends it again on a later tick.
                File.Delete(file);
                AddEvent("Job", "Sent " + Path.GetFileName(file), Settings.SAC_DefTextColor);
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (AboutForm aboutForm = new AboutForm())
            {
                aboutForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Closes on the registered quit message that -quit broadcasts, and when Windows ends.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The form is closed before the message is passed on to base.WndProc, so the timers
            // stop and the PC is freed before Windows ends the session.
            if ((Settings.m_RwmID != 0 && (uint)m.Msg == Settings.m_RwmID) || m.Msg == Settings.WM_QUERYENDSESSION)
            {
                this.Close();
            }
            base.WndProc(ref m);
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            timerPingServer.Stop();
            timerSendServer.Stop();
            // Free runs after the timers stop, so no tick can use the PC after it is freed.
            m_PC.Free();
        }

        private void InitializeComponent()
        {
            this.listViewEvent = new ListView();
            this.menuStrip = new MenuStrip();
            this.timerPingServer = new Timer();
            this.timerSendServer = new Timer();

            ToolStripMenuItem aboutToolStripMenuItem = new ToolStripMenuItem("About");
            aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            aboutToolStripMenuItem.Click += new EventHandler(this.aboutToolStripMenuItem_Click);
            this.menuStrip.Items.Add(aboutToolStripMenuItem);

            this.listViewEvent.Name = "listViewEvent";
            this.listViewEvent.Dock = DockStyle.Fill;
            this.listViewEvent.View = View.Details;
            this.listViewEvent.FullRowSelect = true;
            this.listViewEvent.Columns.Add("Time", 130);
            this.listViewEvent.Columns.Add("Group", 70);
            this.listViewEvent.Columns.Add("Event", 380);

            this.timerPingServer.Tick += new EventHandler(this.timerPingServer_Tick);
            this.timerSendServer.Tick += new EventHandler(this.timerSendServer_Tick);

            this.Controls.Add(this.listViewEvent);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.BackColor = Settings.SAC_DefBackgroundColor;
            this.ForeColor = Settings.SAC_DefTextColor;
            this.ClientSize = new Size(600, 360);
            this.Name = "Form1";
            this.Text = Settings.SAC_TitleStr;
            this.Load += new EventHandler(this.Form1_Load);
            this.FormClosed += new FormClosedEventHandler(this.Form1_FormClosed);
        }
    }
}
