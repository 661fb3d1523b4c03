/*
 * Watches two system signals, network address changes and WMI power-management events, and reports
 * them as text through the PcCallback delegate. The constructor subscribes to both. Free detaches
 * the address handler and stops and disposes the watcher. GetPCInfo fills m_PCInfo through
 * CPublic, and the address handler does nothing until that has run.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;

namespace LibPC
{
    public class PC : PCBase
    {
        public delegate void PcEvent(string m_Str);
        public PcEvent PcCallback;
        public ManagementEventWatcher eventWatcher;
        public WqlEventQuery query;

        public PCINFO m_PCInfo;

        /// <summary>
        /// Passed to CPublic.GetRegInstData on every load of the installed list, so set it before
        /// GetPCInfo or UpdateRegInstData.
        /// </summary>
        public string m_FilterApStr = "";

        public PC()
        {
            Init();
        }

        ~PC()
        {

        }

        /// <summary>
        /// The finalizer is empty, so only this method releases the static network subscription and
        /// the running watcher.
        /// </summary>
        public void Free()
        {
            NetworkChange.NetworkAddressChanged -= AddressChangedCallback;
            if (eventWatcher != null)
            {
                eventWatcher.Stop();
                eventWatcher.Dispose();
            }
        }

        public void GetPCInfo()
        {
            this.m_PCInfo = new PCINFO();

            CPublic.GetInfo(ref m_PCInfo);

            CPublic.GetRegInstData(m_FilterApStr, ref m_PCInfo);
        }

        public void UpdateRegInstData()
        {
            // Cleared first so the reload does not add to entries from the previous read;
            // GetPCInfo must run before this, since m_PCInfo is null until then.
            this.m_PCInfo.InstApList.Clear();

            CPublic.GetRegInstData(m_FilterApStr, ref m_PCInfo);
        }

        private void Init()
        {
            // 网络状况
            NetworkChange.NetworkAddressChanged += AddressChangedCallback;

            // 电源监控
            query = new WqlEventQuery("Win32_PowerManagementEvent");
            eventWatcher = new ManagementEventWatcher();
            eventWatcher.Query = query;
            eventWatcher.EventArrived += new EventArrivedEventHandler(eventWatcher_EventArrived);
            eventWatcher.Start();
        }

        /// <summary>
        /// With no listener attached, or before GetPCInfo has read the facts, nothing is refreshed
        /// and the cached IP stays unchanged.
        /// </summary>
        private void AddressChangedCallback(object sender, EventArgs e)
        {
            // Monitor IP
            if (PcCallback == null || m_PCInfo == null) return;

            // Only a current IP that differs from the cached one triggers a refresh and a
            // callback.
            if (this.m_PCInfo.Net_IP != CPublic.GetAvailableIP())
            {
                CPublic.UpdateNetCardInfo(ref m_PCInfo);

                PcCallback.Invoke("New IP:" + m_PCInfo.Net_IP);
            }
        }

        private void eventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // get the event type    
            // to extract the type of event, use the EventType property 
            if (PcCallback == null) return;

            // In Win32_PowerManagementEvent, type 4 means entering suspend and 7 means resuming
            // from suspend; other types are ignored.
            switch (Convert.ToInt32(e.NewEvent.Properties["EventType"].Value))
            {
                case 4:
                    PcCallback.Invoke("Sleep. zzZ");
                    break;            //case4  
                case 7:
                    PcCallback.Invoke("Resume. zzZ");
                    break;                 //case7   
            } //switch   end  
        } // private void eventWatcher_EventArrived(object sender, EventArrivedEventArgs e)   

    }
}
