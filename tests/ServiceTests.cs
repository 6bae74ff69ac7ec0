/*
 * Checks the service as a whole. One test starts the built ralteNex.exe under mono-service and
 * stops it with SIGTERM, reading the START, tick and STOP logs. The others run single ticks
 * against edited Contacts_Config rows and read which delay the tick logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ralteNex.Tests
{
    [Collection("database")]
    public class ServiceTests
    {
        [Fact]
        public void MonoServiceRunsTheBuiltServiceFromStartThroughTicksToStop()
        {
            Db.Reset();
            // BaseDirectory ends with a slash; trimming it keeps the paths joined below to single
            // slashes.
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            string lockFile = Path.Combine(Path.GetTempPath(), "ralteNex-tests.lock");
            // mono-service won't start while its lock file exists, so a file left by an earlier
            // run is removed first.
            File.Delete(lockFile);
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " -d:" + bin + " " + bin + "/ralteNex.exe") { UseShellExecute = false });
            try
            {
                // This waits up to 60 × 500 ms = 30 s for the first tick to log its PROCESS OUT
                // line.
                for (int i = 0; i < 60 && Db.Logged("PROCESS", "OUT").Count == 0; i++)
                    Thread.Sleep(500);
            }
            finally
            {
                // The kill sits in finally so the service is stopped even if waiting fails.
                // SIGTERM makes mono-service stop the service, which logs STOP.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(20000));
            }

            Assert.Equal(new[] { "initialTimerDelay = 10000" }, Db.Logged("START", "START"));
            Assert.Contains("CURRENT TICK = 1", Db.Logged("PROCESS", "IN"));
            Assert.Contains("isProcessON = True NEXT TICK = 2 IN 10000 ms", Db.Logged("PROCESS", "OUT"));
            Assert.Single(Db.Logged("STOP", "STOP"));
        }

        [Fact]
        public void TickWithoutUsableSettingsSkipsTheWorkAndKeepsTheDefaultDelay()
        {
            Db.Reset();
            // A delay of 0, and then no settings row at all, must each make the tick skip the work
            // and log the default 10000 ms delay.
            Db.Execute("update Contacts_Config set srv_MsTimeDelay = 0");
            Db.Tick();
            Db.Execute("delete from Contacts_Config");
            Db.Tick();

            Assert.Equal(2, Db.Logged("PROCESS", "ERROR").FindAll(d => d == "Couldnt get ref Token configuration-Didnt Run The Service  NEXT TICK = 2 IN 10000 ms").Count);
            Assert.Empty(Db.Logged("checkSrvMaintenanceAndProcess", "START"));
        }

        [Fact]
        public void TickTakesItsDelayFromTheNewestSettingsRow()
        {
            Db.Reset();
            // Reset's row has 10000, and this second, newer row with 7000 must be the one used.
            Db.Execute("insert into Contacts_Config (srv_MsTimeDelay, srv_autoSwitch, srv_minutesToNotifyMaintenance) values (7000, @p0, 10)", false);
            Db.Tick();

            Assert.Equal(new[] { "isProcessON = True NEXT TICK = 2 IN 7000 ms" }, Db.Logged("PROCESS", "OUT"));
        }
    }
}
