/*
 * Exercises the service's lifecycle one tick at a time: WorkProcess is called directly, then the
 * tests check the heartbeat and status rows in Ambassador_SrvDetails, the lines in Ambassador_Logs
 * and any notices in Modules_Notifications. Competing instances are inserted beside the existing
 * Ambassador1 row with a priority and a last-processed time, and these decide whether this
 * instance runs, takes over or stays off. The last test runs installutil under Mono against the
 * built assembly.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using Xunit;

namespace pelreRex.Tests
{
    /// <summary>
    /// Start, stop, the tick's heartbeat and interval, failover between instances, install.
    /// </summary>
    public class ServiceTests : ServiceTest
    {
        string Now = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        /// <summary>
        /// An hour old, so the takeover message reads 0 Days 1 Hours 0 minutes; both stamps use the
        /// yyyyMMddHHmmssfff format of srv_dateProcessed.
        /// </summary>
        string Stale = DateTime.Now.AddHours(-1).ToString("yyyyMMddHHmmssfff");

        void Instance(string name, string status, int priority, string dateProcessed)
        {
            // The creation date is fixed; the tests vary only name, status, priority and
            // dateProcessed.
            Sql("insert into Ambassador_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority) values (@p0, @p1, '20260801000000000', @p2, @p3)", name, status, dateProcessed, priority);
        }

        string Status(string name)
        {
            // Takes the first row, so the named instance must exist.
            return Column("select srv_status from Ambassador_SrvDetails where srv_name = @p0", name)[0];
        }

        [Fact]
        public void StartAndStopAreLogged()
        {
            service.Start();
            service.Stop();
            // The started and stopped entries must appear one right after the other, in that
            // order.
            Assert.Contains("Ambassador: Ambassador Service Started\nAmbassador: Ambassador Service Stoped", Logs());
        }

        [Fact]
        public void TickWritesHeartbeatAndTakesConfiguredDelay()
        {
            service.WorkProcess(null, EventArgs.Empty);
            // ParseExact with the invariant culture fails the test unless the heartbeat is in
            // yyyyMMddHHmmssfff.
            DateTime processed = DateTime.ParseExact(Column("select srv_dateProcessed from Ambassador_SrvDetails where srv_name = 'Ambassador1'")[0], "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            Assert.InRange(DateTime.Now - processed, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            // 3600000 is the delay the base constructor writes into the config, and the counter
            // shows the next tick is the second.
            Assert.Contains("PROCESS: OUT isProcessON = True NEXT TICK = 2 IN 3600000 ms", Logs());
        }

        [Fact]
        public void TickWithoutConfigFallsBackToTimerSetting()
        {
            Sql("delete from Ambassador_Config");
            service.WorkProcess(null, EventArgs.Empty);
            // With no config row, the 60000 ms comes from the timer setting and no programme runs.
            Assert.Contains("ERROR: Couldnt get Ambassador configuration-Didnt Run The Service  NEXT TICK = 2 IN 60000 ms", Logs());
        }

        [Fact]
        public void TickThatFailsLeavesTheTimerRunning()
        {
            // A delay of -1 makes the tick fail; the private timer field, read by reflection, must
            // still be enabled afterwards.
            Sql("update Ambassador_Config set srv_MsTimeDelay = -1");
            service.WorkProcess(null, EventArgs.Empty);
            Timer timer = (Timer)typeof(Ambassador).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Assert.True(timer.Enabled);
        }

        [Fact]
        public void StaleInstanceIsTakenOverWithNotification()
        {
            Sql("update Ambassador_SrvDetails set srv_status = 'OFF'");
            // Ambassador2 claims ON but its heartbeat is an hour old, so Ambassador1 at priority 1
            // turns ON, Ambassador2 goes OFF and a notice is written.
            Instance("Ambassador2", "ON", 2, Stale);
            service.WorkProcess(null, EventArgs.Empty);
            Assert.Equal("ON", Status("Ambassador1"));
            Assert.Equal("OFF", Status("Ambassador2"));
            Assert.Contains("Service Ambassador2 not running since 0 Days 1 Hours 0 minutes. Service Ambassador1 is turned ON instead at priority : 1", Column("select body from Modules_Notifications")[0]);
            Assert.Contains("PROCESS: OUT isProcessON = True", Logs());
        }

        [Fact]
        public void LivePriorityOneBlocksTakeoverByPriorityTwo()
        {
            Sql("update Ambassador_SrvDetails set srv_status = 'OFF', priority = 2");
            // Ambassador0 is OFF, but its heartbeat is current and its priority is 1, which keeps
            // Ambassador1 at priority 2 from taking over the stale Ambassador3: nothing changes
            // and no notice is written.
            Instance("Ambassador0", "OFF", 1, Now);
            Instance("Ambassador3", "ON", 3, Stale);
            service.WorkProcess(null, EventArgs.Empty);
            Assert.Equal("OFF", Status("Ambassador1"));
            Assert.Equal("ON", Status("Ambassador3"));
            Assert.Empty(Column("select id from Modules_Notifications"));
            Assert.Contains("PROCESS: OUT isProcessON = False", Logs());
        }

        [Fact]
        public void WithoutAutoSwitchStaleInstanceIsOnlyNotified()
        {
            // With auto-switch off, the stale instance stays ON and only a Service Maintenance
            // notice is written.
            Sql("update Ambassador_Config set srv_autoSwitch = 0");
            Instance("Ambassador2", "ON", 2, Stale);
            service.WorkProcess(null, EventArgs.Empty);
            Assert.Equal("ON", Status("Ambassador2"));
            Assert.Equal(new[] { "Service Maintenance" }, Column("select subject from Modules_Notifications"));
        }

        [Fact]
        public void InstanceSwitchedOffRunsNoProgramme()
        {
            Sql("update Ambassador_SrvDetails set srv_status = 'OFF'");
            Member(101, 10);
            Payment(101, 201, 1);
            service.WorkProcess(null, EventArgs.Empty);
            Assert.Contains("PROCESS: OUT isProcessON = False", Logs());
            // DateNotified stays empty, so no reminder went out.
            Assert.Equal(new[] { "" }, Column("select DateNotified from users_Ambassador"));
        }

        [Fact]
        public async Task LogConnectionsAreClosedSoTicksGoOn()
        {
            // Forty ticks in a row on a pool thread must finish within a minute.
            Task ticks = Task.Run(() => { for (int i = 0; i < 40; i++) service.WorkProcess(null, EventArgs.Empty); });
            Assert.Same(ticks, await Task.WhenAny(ticks, Task.Delay(TimeSpan.FromMinutes(1))));
            // At least three log rows per tick, 120 for the 40 ticks.
            Assert.InRange(Column("select id from Ambassador_Logs").Count, 120, int.MaxValue);
            // After 40 ticks the counter announces tick 41.
            Assert.Contains("PROCESS: OUT isProcessON = True NEXT TICK = 41 IN", Logs());
        }

        [Fact]
        public void InstallUtilRunsProjectInstaller()
        {
            string exe = typeof(Ambassador).Assembly.Location;
            // Needs mono with installutil at /usr/lib/mono/4.5; it runs in the assembly's folder
            // with standard output captured.
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + Path.GetFileName(exe)) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (Process installutil = Process.Start(start))
            {
                string output = installutil.StandardOutput.ReadToEnd();
                installutil.WaitForExit();
                Assert.Equal(0, installutil.ExitCode);
                // Success means exit code 0 and the installer's OnAfterInstall in the output.
                Assert.Contains("OnAfterInstall", output);
            }
        }
    }
}
