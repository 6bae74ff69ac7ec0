/*
 * Runs as a Windows service whose timer ticks reconcile users' uploaded contact lists with their
 * stored contacts. Each tick turns the timer off, reads a configuration row, pushes its settings
 * into Functions and, if the maintenance check allows, diffs each upload against that user's
 * stored contacts, marking missing numbers Removed and inserting new ones as NotEnrolled. The
 * timer is re-armed at the end with the configured or default delay, so the next tick is timed
 * from the end of this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Web;
using Timer = System.Timers.Timer;

namespace ralteNex
{
    public partial class ralteNex : ServiceBase
    {
        Timer timer;
        /// <summary>
        /// Ticks since construction, only written to log lines; OnStop does not reset it.
        /// </summary>
        int timerTick;
        /// <summary>
        /// Set by OnStop and read in the finally block, so a tick that finishes after stop leaves
        /// the timer off.
        /// </summary>
        bool isStopped;
        AESEncDecryption clsEnc;
        
        public ralteNex()
        {
            InitializeComponent();
            timer = new Timer(Functions.getInstance().defaultTimerDelay);
            timer.Elapsed += new ElapsedEventHandler(WorkProcess);
            clsEnc = new AESEncDecryption();
        }


        public void WorkProcess(object sender, ElapsedEventArgs e)
        {
            try
            {
                string message = string.Empty;
                // Disabling first stops the AutoReset timer from raising Elapsed again on another
                // thread while a slow tick still runs.
                timer.Enabled = false;
                timerTick = timerTick + 1;
                Functions.getInstance().Log("PROCESS", "IN", "CURRENT TICK = " + timerTick, DateTime.Now);
                Models.ContactsConfig cc = Functions.getInstance().getContactsConfig();
                // A null row or a zero delay counts as unusable, so the else branch falls back to
                // the default delay and skips processing.
                if (cc != null && cc.srv_MsTimeDelay != 0)
                {
                    Dictionary<string, object> newStuffs = new Dictionary<string, object>();
                    newStuffs.Add("srv_TimerDelay", cc.srv_MsTimeDelay);
                    newStuffs.Add("srv_autoSwitch", cc.srv_autoSwitch);
                    newStuffs.Add("srv_minutesToNotifyMaintenance", cc.srv_minutesToNotifyMaintenance);
                    Functions.getInstance().setContactsConfigUtilities(newStuffs);
                    // The interval is read back from Functions after the settings are pushed, not
                    // taken from cc directly.
                    timer.Interval = Functions.getInstance().srv_TimerDelay;
                    // Contact processing runs only when this returns true; the OUT log and timer
                    // re-arm below run either way.
                    bool isProcessON = Functions.getInstance().checkSrvMaintenanceAndProcess();
                    if (isProcessON)
                    {
                        Functions.SelfInstance.UpdateNotRegisteredContacts(cc.LastUserIDRead);
                        Functions.SelfInstance.UpdateContactsConfig();
                        var newContacts = Functions.SelfInstance.GetContacts(cc.LastIDRead);

                        if (newContacts != null && newContacts.Count != 0)
                        {
                            foreach (var item in newContacts)
                            {
                                // Each upload takes one of three paths: a null stored list is
                                // logged and skipped, an empty one inserts every uploaded contact,
                                // otherwise both lists are diffed. An exception ends the loop for
                                // this tick.
                                var oldContacts = Functions.SelfInstance.GetUserContacts(item.UserID);
                                if (oldContacts != null)
                                {
                                    if (oldContacts.Count != 0)
                                    {

                                        List<Models.ContactJson> newCont = Functions.SelfInstance.deserializeJSON<List<Models.ContactJson>>(item.ContactJson);
                                        // Stored rows are mapped to the same name/number shape so
                                        // ContactJson.Equals applies; a changed name alone counts
                                        // as removed and added, so stored {Ann, 555} and uploaded
                                        // {Anne, 555} marks 555 Removed, then inserts it
                                        // NotEnrolled.
                                        List<Models.ContactJson> oldCont = oldContacts.Select(xe => new Models.ContactJson { number = xe.MobileNo, name = xe.Name }).ToList();
                                        List<Models.ContactJson> remjson = Models.ContactJsonExtension.Except(oldCont, newCont).ToList();
                                        foreach (var cont in remjson)
                                        {
                                            Functions.SelfInstance.UpdateRegisteredContacts(item.UserID, cont.number, "Removed");
                                        }
                                        List<Models.ContactJson> conjson = Models.ContactJsonExtension.Except(newCont, oldCont).ToList();
                                        foreach (var contj in conjson)
                                        {
                                            // A null or empty formatted number rejects the
                                            // contact, which is logged as invalid and not
                                            // inserted.
                                            string formattedMobile = Functions.SelfInstance.FormatMobile(contj.number);
                                            if (!string.IsNullOrEmpty(formattedMobile))
                                            {
                                                Functions.SelfInstance.InsertIntoRegisteredContacts(item.UserID, contj.number, contj.name, formattedMobile, "NotEnrolled");
                                            }
                                            else
                                            {
                                                message = contj.number + " is Invalid";
                                                Functions.getInstance().Log("PROCESS", "ALERT", message, DateTime.Now);
                                            }
                                        }
                                        // The count includes contacts rejected as invalid, so a
                                        // single invalid new number still triggers this call.
                                        if (conjson.Count > 0)
                                        {
                                            Functions.SelfInstance.UpdateNotRegisteredContacts(0);
                                        }
                                    }
                                    else
                                    {
                                        // With no stored contacts every upload entry goes through
                                        // format-then-insert, and the call after the loop runs
                                        // even if all were invalid.
                                        List<Models.ContactJson> newCont = Functions.SelfInstance.deserializeJSON<List<Models.ContactJson>>(item.ContactJson);

                                        foreach (var contj in newCont)
                                        {
                                            string formattedMobile = Functions.SelfInstance.FormatMobile(contj.number);
                                            if (!string.IsNullOrEmpty(formattedMobile))
                                            {
                                                Functions.SelfInstance.InsertIntoRegisteredContacts(item.UserID, contj.number, contj.name, formattedMobile, "NotEnrolled");

                                            }
                                            else
                                            {
                                                message = contj.number + " is Invalid";
                                                Functions.getInstance().Log("PROCESS", "ALERT", message, DateTime.Now);
                                            }
                                        }

                                        Functions.SelfInstance.UpdateNotRegisteredContacts(0);
                                    }
                                }
                                else
                                {
                                    message = "User Contacts is null";
                                    Functions.getInstance().Log("PROCESS", "Error", message, DateTime.Now);
                                }
                            }

                        }
                        else
                        {
                            message = "No New Contacts";
                            Functions.getInstance().Log("PROCESS", "ALERT", message, DateTime.Now);
                        }
                    }

                    Functions.getInstance().Log("PROCESS", "OUT", "isProcessON = " + isProcessON.ToString() + " NEXT TICK = " + (timerTick + 1) + " IN " + timer.Interval + " ms", DateTime.Now);
                    // The finally block runs after this and overrides it with !isStopped.
                    timer.Enabled = true;
                }
                else
                {
                    // Polling continues at the default delay, so a missing or zero-delay config is
                    // retried on the next tick.
                    timer.Interval = Functions.getInstance().defaultTimerDelay;
                    Functions.getInstance().Log("PROCESS", "ERROR", "Couldnt get ref Token configuration-Didnt Run The Service " + " NEXT TICK = " + (timerTick + 1) + " IN " + timer.Interval + " ms", DateTime.Now);
                    timer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step above, including partway through the upload loop, land
                // here, and the interval resets to the default delay.
                timer.Interval = Functions.getInstance().defaultTimerDelay;
                Functions.getInstance().Log("PROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                timer.Enabled = true;
            }

            finally
            {
                // Re-enables the timer on every path, including exceptions, so the service keeps
                // polling until OnStop.
                timer.Enabled = !isStopped;
            }
        }

        protected override void OnStart(string[] args)
        {
            Functions.getInstance().Log("START", "START", "initialTimerDelay = " + Functions.getInstance().defaultTimerDelay, DateTime.Now);
            // Cleared before enabling so that after a stop and restart the finally block re-arms
            // the timer.
            isStopped = false;
            timer.Enabled = true;
        }

        protected override void OnStop()
        {
            Functions.getInstance().Log("STOP", "STOP", "Ticks = " + timerTick, DateTime.Now);
            // Setting the flag before disabling makes a tick still running leave the timer off
            // when its finally block runs.
            isStopped = true;
            timer.Enabled = false;
        }
    }
}
