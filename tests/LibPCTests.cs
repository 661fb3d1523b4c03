/*
 * Drives LibPC's PC class in the test process: it reads the machine facts, then fires the private
 * address-change handler and the power-event handler by reflection and checks the texts PcCallback
 * receives.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using LibPC;
using Xunit;

namespace Tests
{
    public class LibPCTests
    {
        [Fact]
        public void PcReadsItsFactsAndReportsAddressAndPowerEvents()
        {
            PC pc = new PC();
            List<string> reports = new List<string>();
            pc.PcCallback = reports.Add;
            // Called before GetPCInfo, while no address is known yet, the handler must report
            // nothing.
            MethodInfo addressChanged = typeof(PC).GetMethod("AddressChangedCallback", BindingFlags.NonPublic | BindingFlags.Instance);
            addressChanged.Invoke(pc, new object[] { null, EventArgs.Empty });
            Assert.Empty(reports);
            pc.GetPCInfo();

            Assert.Equal(Environment.MachineName, pc.m_PCInfo.MachineName);
            Assert.Equal(Environment.ProcessorCount.ToString(), pc.m_PCInfo.ProcessorCount);
            Assert.Matches(@"^\d+ (GB|MB)$", pc.m_PCInfo.PhysicalMemory);
            Assert.Matches(@" build \d+$", pc.m_PCInfo.OS_Name);
            Assert.Equal(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", pc.m_PCInfo.OS_Bits);
            Assert.NotEqual("", pc.m_PCInfo.Net_IP);
            Assert.NotEqual("", pc.m_PCInfo.Net_SubnetMask);

            // A dummy IP makes the next address change differ from the real one, so a New IP
            // report follows and the real address is read back.
            pc.m_PCInfo.Net_IP = "0.0.0.0";
            addressChanged.Invoke(pc, new object[] { null, EventArgs.Empty });

            // Takes the delegate stored in the watcher's private EventArrived field, so events can
            // be raised without a real power change.
            EventArrivedEventHandler powerEvent = (EventArrivedEventHandler)typeof(ManagementEventWatcher)
                .GetField("EventArrived", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pc.eventWatcher);
            // Three types are fed in, but the expected list holds only two power reports, so one
            // of them must add none.
            foreach (int eventType in new[] { 4, 7, 10 })
            {
                ManagementBaseObject power = new ManagementBaseObject();
                power.Properties["EventType"].Value = (ushort)eventType;
                powerEvent(pc.eventWatcher, new EventArrivedEventArgs(power));
            }
            pc.Free();

            Assert.Equal(new[] { "New IP:" + pc.m_PCInfo.Net_IP, "Sleep. zzZ", "Resume. zzZ" }, reports);
            Assert.NotEqual("0.0.0.0", pc.m_PCInfo.Net_IP);
        }
    }
}
