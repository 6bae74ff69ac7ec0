/*
 * Checks failover between the service instances listed in Contacts_SrvDetails, and the log's
 * fallback to a text file. Services rebuilds those rows with heartbeats a given number of minutes
 * old. Reset sets srv_minutesToNotifyMaintenance to 10, so a heartbeat 60 minutes old counts as
 * stalled and one 0 minutes old counts as fresh. Each test runs one tick as the instance named in
 * Functions.srvName, then checks statuses, whether GetContacts started and which notifications
 * were raised. The last test points the log connection at a dead address and reads the daily text
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ralteNex.Tests
{
    [Collection("database")]
    public class FailoverTests
    {
        /// <summary>Replaces the service rows; each is name, status, priority, minutes since its heartbeat.</summary>
        static void Services(bool autoSwitch, params object[][] rows)
        {
            // Reset also sets srvName back to ralteNex1, so a test that runs as another instance
            // must set srvName after calling Services.
            Db.Reset();
            Db.Execute("update Contacts_Config set srv_autoSwitch = @p0", autoSwitch);
            Db.Execute("delete from Contacts_SrvDetails");
            foreach (object[] row in rows)
                Db.Execute("insert into Contacts_SrvDetails (srv_name, srv_status, priority, srv_dateProcessed) values (@p0, @p1, @p2, @p3)", row[0], row[1], row[2], DateTime.Now.AddMinutes(-(int)row[3]).ToString("yyyyMMddHHmmssfff"));
        }

        static List<string> Statuses()
        {
            return Db.Rows("select srv_name, srv_status from Contacts_SrvDetails order by srv_name").Select(r => r[0] + " " + r[1]).ToList();
        }

        static bool DidContactWork()
        {
            // The contact work is seen only through its START log, so false means the tick did no
            // contact work.
            return Db.Logged("GetContacts", "START").Count > 0;
        }

        [Fact]
        public void PriorityOneWritesItsHeartbeatAndTakesOverAStalledService()
        {
            // ralteNex1 is OFF but has priority 1, and ralteNex2's heartbeat is 60 minutes old.
            // The tick is expected to switch ralteNex1 ON and ralteNex2 OFF.
            Services(true, new object[] { "ralteNex1", "OFF", 1, 60 }, new object[] { "ralteNex2", "ON", 2, 60 });
            Db.Tick();

            Assert.Equal(new[] { "ralteNex1 ON", "ralteNex2 OFF" }, Statuses());
            string heartbeat = (string)Db.Rows("select srv_dateProcessed from Contacts_SrvDetails where srv_name = @p0", "ralteNex1").Single()[0];
            // A heartbeat less than a minute old shows that this tick wrote it.
            Assert.True(DateTime.Now - DateTime.ParseExact(heartbeat, "yyyyMMddHHmmssfff", null) < TimeSpan.FromMinutes(1));
            Assert.True(DidContactWork());
            object[] notification = Db.Rows("select module_name, priority, isNotificationPopUp, isRead, subject from Modules_Notifications").Single();
            // Exactly one notification is expected: module Contacts, priority 1, shown as a pop-up
            // and unread.
            Assert.Equal(new object[] { "Contacts", 1, true, false, "Service ralteNex1 Maintenance" }, notification);
        }

        [Fact]
        public void PriorityTwoWaitsWhilePriorityOneIsFreshAndDoesNoWorkWhileOff()
        {
            // ralteNex1 is fresh at 0 minutes, so ralteNex2 must stay OFF even though ralteNex3
            // has stalled.
            Services(true, new object[] { "ralteNex1", "ON", 1, 0 }, new object[] { "ralteNex2", "OFF", 2, 60 }, new object[] { "ralteNex3", "ON", 3, 60 });
            // This is set after Services, because the Reset inside it sets srvName back.
            Functions.getInstance().srvName = "ralteNex2";
            Db.Tick();

            Assert.Equal(new[] { "ralteNex1 ON", "ralteNex2 OFF", "ralteNex3 ON" }, Statuses());
            Assert.False(DidContactWork());
            Assert.Empty(Db.Rows("select id from Modules_Notifications"));
        }

        [Fact]
        public void PriorityTwoTakesOverWhenPriorityOneIsStalledToo()
        {
            // This time priority 1 is ON but 60 minutes stale, so ralteNex2 takes over and one
            // notification is raised.
            Services(true, new object[] { "ralteNex1", "ON", 1, 60 }, new object[] { "ralteNex2", "OFF", 2, 60 });
            Functions.getInstance().srvName = "ralteNex2";
            Db.Tick();

            Assert.Equal(new[] { "ralteNex1 OFF", "ralteNex2 ON" }, Statuses());
            Assert.True(DidContactWork());
            Assert.Single(Db.Rows("select id from Modules_Notifications"));
        }

        [Fact]
        public void MissingHigherPriorityLevelDoesNotBlockTheTakeover()
        {
            // No priority 1 row exists. The test expects one WARNING and ralteNex2 still taking
            // over from ralteNex3.
            Services(true, new object[] { "ralteNex2", "OFF", 2, 60 }, new object[] { "ralteNex3", "ON", 3, 60 });
            Functions.getInstance().srvName = "ralteNex2";
            Db.Tick();

            Assert.Single(Db.Logged("checkSrvMaintenanceAndProcess", "WARNING"));
            Assert.Equal(new[] { "ralteNex2 ON", "ralteNex3 OFF" }, Statuses());
            Assert.True(DidContactWork());
        }

        [Fact]
        public void PriorityZeroIsLoggedAsInvalidAndTakesNothingOver()
        {
            // Priority 0 is refused: ralteNex1 logs an ERROR, no status changes and no contact
            // work runs.
            Services(true, new object[] { "ralteNex1", "OFF", 0, 60 }, new object[] { "ralteNex2", "ON", 2, 60 });
            Db.Tick();

            Assert.Contains("Invalid Priority 0 for current service srvname = ralteNex1", Db.Logged("checkSrvMaintenanceAndProcess", "ERROR"));
            Assert.Equal(new[] { "ralteNex1 OFF", "ralteNex2 ON" }, Statuses());
            Assert.False(DidContactWork());
        }

        [Fact]
        public void WithAutoSwitchOffEachStalledServiceRaisesANoticeAndNoStatusChanges()
        {
            // With srv_autoSwitch false, each stalled row (ralteNex2 and ralteNex3, 60 minutes)
            // raises a notice stating its status. The fresh ralteNex1 raises none, statuses stay
            // put and the work still runs.
            Services(false, new object[] { "ralteNex1", "ON", 1, 0 }, new object[] { "ralteNex2", "ON", 2, 60 }, new object[] { "ralteNex3", "OFF", 3, 60 });
            Db.Tick();

            Assert.Equal(new[] { "ralteNex1 ON", "ralteNex2 ON", "ralteNex3 OFF" }, Statuses());
            List<string> bodies = Db.Rows("select body from Modules_Notifications order by id").Select(r => (string)r[0]).ToList();
            Assert.Equal(2, bodies.Count);
            Assert.EndsWith("Service ralteNex2 status is currently ON", bodies[0]);
            Assert.EndsWith("Service ralteNex3 status is currently OFF", bodies[1]);
            Assert.True(DidContactWork());
        }

        [Fact]
        public void LogGoesToTheDailyTextFileWhenTheLogDatabaseFails()
        {
            Db.Reset();
            Functions functions = Functions.getInstance();
            string logs = functions.conStringLogs;
            // The file lies under the executable's folder as Contacts/year/month/day/day.txt. The
            // quoted parts of the format are literal text.
            string file = Path.GetDirectoryName(Application.ExecutablePath) + DateTime.Now.ToString("/'Contacts'/yyyy/MM/dd/dd'.txt'");
            try
            {
                // Port 1 with a five-second timeout makes the log connection fail quickly.
                functions.conStringLogs = "Data Source=127.0.0.1,1;User ID=ralteNex;Password=ralteNex;Connect Timeout=5";
                functions.Log("FailoverTests", "CHECK", "log database down", DateTime.Now);
                // FileShare.None holds the day's file so the second Log can't write either. It
                // must still return within 30 seconds instead of hanging.
                using (new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.None))
                    Assert.True(Task.Run(() => functions.Log("FailoverTests", "CHECK", "text file locked", DateTime.Now)).Wait(30000), "Log did not return while the text file was locked");
            }
            finally
            {
                // Functions is one shared instance, so the log connection string must be put back
                // for later tests.
                functions.conStringLogs = logs;
            }

            Assert.Contains(File.ReadAllLines(file), l => l.StartsWith("eventName : FailoverTests, eventType : CHECK, description : \"log database down\""));
            // Neither entry may reach the log table, since its connection was down.
            Assert.Empty(Db.Logged("FailoverTests", "CHECK"));
        }
    }
}
