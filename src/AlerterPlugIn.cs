/*
 * Collects agent log entries handed to the plug-in and, on a background thread, turns those marked
 * as alerts into email, network-message and SMS notifications for the users set on each computer's
 * policy. ProcessData is the producer: under a lock on synchObj it appends entries whose
 * destination is 2 or 3 to alertList. AlerterThread is the consumer: every five seconds it takes
 * the same lock, refreshes the cached per-policy recipient lists, resolves each alert's policy,
 * checks the policy's five-character event flags and each recipient's working hours, sends
 * notifications, then empties the list. The shared field currentPolicyGuid is the search key read
 * by FindPolicyUsers, so it must be set just before every Find or FindIndex call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using ESECCrmi;
using Settings = ESECCrmi.Settings;
using GfiLogging;
using OpCommon;

namespace OpAlerting
{
    /// <summary>
    /// Initialize must run before ProcessData, because it creates the lock object and the alert
    /// list that ProcessData uses.
    /// </summary>
    public class AlerterPlugIn : PluginBase, OpCommon.IPlugin
    {
        private string pluginName = "Alerting";
        /// <summary>
        /// Pause in milliseconds between passes of the alerter thread, so a queued alert waits up
        /// to about five seconds plus the time of the current pass.
        /// </summary>
        const int threadSleepValue = 5000;
        /// <summary>
        /// Lock shared by ProcessData and AlerterThread; every read or write of alertList happens
        /// while holding it.
        /// </summary>
        private object synchObj;
        /// <summary>
        /// Pending alerts queued by ProcessData and emptied by the alerter thread after each pass,
        /// which handles the whole list at once.
        /// </summary>
        private List<OpCommon.AgentLogsEntry> alertList;
        /// <summary>
        /// Cache of recipient settings, one entry per policy GUID, kept in step with the policy
        /// store by RefreshPolicyUsers.
        /// </summary>
        private List<PolicyUsers> listPolicyUsers;
        /// <summary>
        /// Search key compared by FindPolicyUsers; both RefreshPolicyUsers and AlerterThread
        /// overwrite it, so its value only means something right after it is set.
        /// </summary>
        private string currentPolicyGuid;
        private ESECCrmi.Policies policies;
        private AlertSender alertSender;

        public override string PluginName
        {
            get
            {
                return pluginName;
            }
        }

        /// <summary>
        /// Registers for the InsertAgentLogs protocol by adding it to usedProtocols, creates the
        /// shared state, fills the policy cache once and starts the consumer thread. Always returns
        /// true.
        /// </summary>
        public override bool Initialize(OpCommon.IServiceProvider serviceProvider,
          List<string> usedProtocols)
        {
            base.Initialize(serviceProvider, usedProtocols);

            synchObj = new object();
            alertList = new List<OpCommon.AgentLogsEntry>();
            usedProtocols.Add("InsertAgentLogs");
            policies = new Policies();
            alertSender = new AlertSender();
            RefreshPolicyUsers();
            Thread t = new Thread(new ThreadStart(AlerterThread));
            // As a background thread it does not keep the process alive; nothing else ends its
            // loop, Uninitialize included.
            t.IsBackground = true;
            t.Start();
            return true;
        }

        /// <summary>
        /// Accepts only InsertAgentLogs, whose payload must be a List&lt;AgentLogsEntry&gt;; a
        /// payload of another type throws on the cast and is caught and logged. Returns true on
        /// every path, including unknown protocols and lock timeouts.
        /// </summary>
        public override object ProcessData(string protocolName, object protocol)
        {
            switch (protocolName)
            {
                case "InsertAgentLogs":
                {
                    bool lockTaken = false;
                    try
                    {
                        List<AgentLogsEntry> logList = (List<AgentLogsEntry>)protocol;
                        // An empty list returns without touching the lock.
                        if (logList.Count > 0)
                        {
                            // Waits up to 60 seconds for the alerter thread to finish its pass; on
                            // timeout the whole batch is dropped after a warning, and finally
                            // skips Monitor.Exit because lockTaken stays false.
                            if (!(lockTaken = Monitor.TryEnter(synchObj, 60000)))
                            {
                                GFILog.LogWarning("Unable to synchronize in a given time.");
                                return true;
                            }
                            foreach (AgentLogsEntry log in logList)
                            {
                            	GFILog.LogInfo("Agent log received, time={0}, destination = {1}", 
                            		DateTime.FromOADate(log.MessageTimeStamp).ToString(),
                            		log.LogDestination);
                                // Only destinations 2 and 3 are queued as alerts; any other entry
                                // is only logged.
                                if (log.LogDestination == 2 || log.LogDestination == 3)
                                {
                                    GFILog.LogInfo("Alert received, timestamp = {0}, message type = {1}",
                                        DateTime.FromOADate(log.MessageTimeStamp).ToString(),
                                        log.MessageType);
                                	alertList.Add(log);
                                }
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        GFILog.LogError("Error occurred while processing alerts: {0}", e.Message);
                    }
                    finally
                    {
                        // Exits only when TryEnter succeeded, since releasing a monitor that is
                        // not held throws.
                        if (lockTaken)
                        {
                            Monitor.Exit(synchObj);
                        }
                    }
                    break;
                }
                default:
                {
                    GFILog.LogError("Unknown protocol name: {0}", protocolName);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Only logs; the background thread started in Initialize keeps looping.
        /// </summary>
        public override void Uninitialize()
        {
            GFILog.LogInfo("Uninitialize OPAlerting.");
        }

        /// <summary>
        /// Consumer loop that never returns. Each pass takes the lock (waiting up to 60 seconds),
        /// handles every queued alert, clears the list, releases the lock and sleeps five seconds.
        /// The lock is held while notifications are sent, so ProcessData waits during that time.
        /// </summary>
        private void AlerterThread()
        {
            while (true)
            {
                bool lockTaken = false;
                try
                {
                    if ((lockTaken = Monitor.TryEnter(synchObj, 60000)))
                    {
                        if (alertList.Count > 0)
                        {
                            // Recipient lists are reloaded only when alerts are waiting, so policy
                            // changes are picked up at the start of each non-empty pass.
                            RefreshPolicyUsers();
                            string policyGuid = "";
                            // One Users cursor is reused for every recipient; MoveToUser positions
                            // it and the GetUserProperty calls after it read the selected user.
                            Settings.Users users = new Settings.Users();

                            foreach (AgentLogsEntry log in alertList)
                            {
                                // Reset per alert so a GUID found for an earlier alert cannot
                                // carry over into this one.
                                policyGuid = "";
                                Computers computers = new Computers();
                                computers.Begin();
                                // Looks the sender up by computer name; a known computer supplies
                                // its policy GUID directly.
                                ESECCrmi.Computer computer = computers.GetComputerByName(log.ComputerName);
                                computers.Cancel();
                                if (computer == null)
                                {
                                    // For an unknown computer, an event 1001 carries its own
                                    // policy GUID, which is used when non-empty.
                                    if (log.MessageType == 1001)
                                    {
                                        if (log.PolicyGuid == "")
                                        {
                                            GFILog.LogWarning("No policy Guid data was received for event 1001!");
                                            continue;
                                        }
                                        else
                                        {
                                            policyGuid = log.PolicyGuid;
                                            currentPolicyGuid = log.PolicyGuid;
                                        }

                                    }
                                    else
                                    {

                                        // Other events from an unknown computer borrow the GUID of
                                        // a 1001 entry with the same computer name in the same
                                        // batch; for example a 2000 from PC1 queued alongside a
                                        // 1001 from PC1 uses that 1001's GUID. With no such entry
                                        // the alert is logged and skipped.
                                        foreach (AgentLogsEntry tempLog in alertList)
                                        {
                                            if (tempLog.MessageType == 1001 && tempLog.ComputerName ==
                                                    log.ComputerName)
                                            {

                                                if (tempLog.PolicyGuid == "")
                                                {
                                                    GFILog.LogWarning("No policy Guid data was received for event 1001!");
                                                    // This continue moves on to the next entry of this
                                                    // inner scan, not to the next alert.
                                                    continue;
                                                }
                                                else
                                                {
                                                    policyGuid = tempLog.PolicyGuid;
                                                    currentPolicyGuid = tempLog.PolicyGuid;
                                                    break;
                                                }

                                            }
                                        }

                                        if (policyGuid == "")
                                        {
                                            GFILog.LogError("Unable to find computer with name {0} in the computers!",
                                            log.ComputerName);
                                            continue;
                                        }
                                    }
                                }
                                else
                                {

                                    // On this path the local policyGuid stays empty; only
                                    // currentPolicyGuid feeds the lookup below.
                                    currentPolicyGuid = computer.PolicyGuid;
                                }


                                // FindPolicyUsers matches on currentPolicyGuid, which every path
                                // reaching here has just set.
                                PolicyUsers policyUsers =
                                    listPolicyUsers.Find(new Predicate<PolicyUsers>(FindPolicyUsers));
                                if (policyUsers == null)
                                {
                                    GFILog.LogError("Unable to find policy {0} in the policy list!",
                                    currentPolicyGuid);
                                    continue;
                                }
                                // Five-character flag string in which each position enables one
                                // group of event types; 00000 disables them all.
                                string alerts = policyUsers.alertEventTypes;
                                if (alerts == "00000")
                                {
                                    GFILog.LogWarning("No alerts should be made on this event!");
                                    continue;
                                }

                                // Maps the event type to its flag position: 1000 to 1003 to 0,
                                // 3000 to 1, 3001 to 2, 2000 and 2002 to 3, 2001 and 2003 to 4. A
                                // continue inside this switch skips to the next alert, as unknown
                                // types do. With flags 01001, a 3000 or 2001 alert goes on and a
                                // 1002 does not.
                                switch (log.MessageType)
                                {
                                    case 1000:
                                    case 1001:
                                    case 1002:
                                    case 1003:
                                    {
                                        if (alerts[0] != '1')
                                        {
                                            continue;
                                        }
                                        break;
                                    }
                                    case 3000:
                                    {
                                        if (alerts[1] != '1')
                                        {
                                            continue;
                                        }
                                        break;
                                    }
                                    case 3001:
                                    {
                                        if (alerts[2] != '1')
                                        {
                                            continue;
                                        }
                                        break;
                                    }
                                    case 2000:
                                    case 2002:
                                    {
                                        if (alerts[3] != '1')
                                        {
                                            continue;
                                        }
                                        break;
                                    }
                                    case 2001:
                                    case 2003:
                                    {
                                        if (alerts[4] != '1')
                                        {
                                            continue;
                                        }
                                        break;
                                    }
                                    default:
                                    {
                                        GFILog.LogError("Unknown agent event type: {0}", log.MessageType);
                                        continue;
                                    }
                                }
                                // Converts DayOfWeek, where Sunday is 0, into a Monday-first index
                                // 0 to 6 for the working-hours grid, so Monday becomes 0 and
                                // Sunday 6.
                                int todayDay = 0;
                                DateTime today = DateTime.Now;
                                switch (today.DayOfWeek)
                                {
                                    case DayOfWeek.Monday:
                                    {
                                        todayDay = 0;
                                        break;
                                    }
                                    case DayOfWeek.Tuesday:
                                    {
                                        todayDay = 1;
                                        break;
                                    }
                                    case DayOfWeek.Wednesday:
                                    {
                                        todayDay = 2;
                                        break;
                                    }
                                    case DayOfWeek.Thursday:
                                    {
                                        todayDay = 3;
                                        break;
                                    }
                                    case DayOfWeek.Friday:
                                    {
                                        todayDay = 4;
                                        break;
                                    }
                                    case DayOfWeek.Saturday:
                                    {
                                        todayDay = 5;
                                        break;
                                    }
                                    case DayOfWeek.Sunday:
                                    {
                                        todayDay = 6;
                                        break;
                                    }
                                }

                                // Email recipients: each user's working-hours grid decides whether
                                // the emailWH or the emailOutWH setting applies, and a user whose
                                // MoveToUser fails is skipped. For example on Sunday at 14:00 cell
                                // [6,14] is read; if it is true and emailWH is 1, mail goes to the
                                // user's General/mail address.
                                if (policyUsers.emailSelected && policyUsers.emailUsers.Count > 0)
                                {
                                    foreach (string user in policyUsers.emailUsers)
                                    {
                                        if (!users.MoveToUser(user, false))
                                        {
                                            GFILog.LogError("Error moving to user {0}!", user);
                                            continue;
                                        }

                                        // Built per user from that user's WorkingHours/hours
                                        // property and indexed by day, then hour.
                                        NormalOpTimeEncoder opDaysTimeEncoder =
                                        new NormalOpTimeEncoder(users.GetUserProperty("WorkingHours", "hours"));

                                        bool inWorkHours = opDaysTimeEncoder[todayDay, DateTime.Now.Hour];
                                        GFILog.LogInfo(
                                            "InWorkHours = {0}, emailWH={1}, emailOutWH={2}, timestamp = {3}, devicepath={4}, dayofweek={5}, hour={6}.", 
                                            inWorkHours,
                                            users.GetUserProperty("Alerts", "emailWH"),
                                            users.GetUserProperty("Alerts", "emailOutWH"),
                                            DateTime.FromOADate(log.MessageTimeStamp).ToString(),
                                            log.DevicePath,
                                            todayDay,
                                            DateTime.Now.Hour);
                                        if (inWorkHours &&
                                            users.GetUserProperty("Alerts", "emailWH") == "1")
                                        {
                                            GFILog.LogInfo("Sending email to user with id: {0}, to mail address: {1}.",
                                                user, users.GetUserProperty("General", "mail"));
                                            alertSender.SendEmail(
                                                users.GetUserProperty("General", "mail"), log);
                                        }
                                        else if (!inWorkHours &&
                                            users.GetUserProperty("Alerts", "emailOutWH") == "1")
                                        {
                                            GFILog.LogInfo("Sending email to user with id: {0}, to mail address: {1}.",
                                                user, users.GetUserProperty("General", "mail"));
                                            alertSender.SendEmail(
                                                 users.GetUserProperty("General", "mail"), log);
                                        }
                                        else
                                        {
                                            GFILog.LogInfo("Message is not needed to be sent. InWorkHours = {0}, emailWH={1}, emailOutWH={2}.", 
                                                inWorkHours,
                                                users.GetUserProperty("Alerts", "emailWH"),
                                                users.GetUserProperty("Alerts", "emailOutWH"));
                                        }
                                    }
                                }

                                // Network messages follow the same working-hours rule with
                                // networkWH and networkOutWH and go to the user's
                                // General/computers property; nothing is logged when no message is
                                // sent.
                                if (policyUsers.netMsgSelected 
                                    && policyUsers.netMsgUsers.Count > 0)
                                {
                                    foreach (string user in policyUsers.netMsgUsers)
                                    {
                                        if (!users.MoveToUser(user, false))
                                        {
                                            GFILog.LogError("Error moving to user {0}!", user);
                                            continue;
                                        }

                                        NormalOpTimeEncoder opDaysTimeEncoder =
                                        new NormalOpTimeEncoder(users.GetUserProperty("WorkingHours", "hours"));

                                        bool inWorkHours = opDaysTimeEncoder[todayDay, DateTime.Now.Hour];

                                        if (inWorkHours == true && users.GetUserProperty("Alerts", "networkWH") == "1")
                                        {
                                            alertSender.sendNetMsg(
                                                users.GetUserProperty("General","computers"), log);
                                        }
                                        else if (inWorkHours == false
                                                && users.GetUserProperty("Alerts", "networkOutWH") == "1")
                                        {
                                            alertSender.sendNetMsg(
                                                users.GetUserProperty("General", "computers"), log);
                                        }
                                    }
                                }

                                // SMS follows the same rule with smsWH and smsOutWH and goes to
                                // the user's General/mobile number.
                                if (policyUsers.smsSelected 
                                    && policyUsers.smsUsers.Count > 0)
                                {
                                    foreach (string user in policyUsers.smsUsers)
                                    {
                                        if (!users.MoveToUser(user, false))
                                        {
                                            GFILog.LogError("Error moving to user {0}!", user);
                                            continue;
                                        }

                                        NormalOpTimeEncoder opDaysTimeEncoder =
                                        new NormalOpTimeEncoder(users.GetUserProperty("WorkingHours", "hours"));

                                        bool inWorkHours = opDaysTimeEncoder[todayDay, DateTime.Now.Hour];
                                        if (inWorkHours == true && 
                                            users.GetUserProperty("Alerts", "smsWH") == "1")
                                        {
                                            alertSender.SendSMS(
                                                users.GetUserProperty("General", "mobile"), log);
                                        }
                                        else if (inWorkHours == false
                                                && users.GetUserProperty("Alerts", "smsOutWH") == "1")
                                        {
                                            alertSender.SendSMS(
                                                users.GetUserProperty("General", "mobile"), log);
                                        }
                                    }
                                }
                            }
                        }
                        // Clearing after the pass means each alert is handled at most once,
                        // including those skipped by continue; nothing is retried.
                        if (lockTaken)
                        {
                            alertList.Clear();
                        }
                    }
                    else
                    {
                        GFILog.LogWarning("Unable to synchronize thread in a given time amount.");
                    }
                    
                }
                catch(Exception e)
                {
                    GFILog.LogError("Error in alerter thread: {0}",e.Message);
                    // On an exception the rest of the batch is discarded as well, so an alert that
                    // throws cannot fail again on every later pass.
                    if (lockTaken)
                    {
                        alertList.Clear();
                    }
                }
                finally
                {
                    // Released before sleeping so ProcessData can queue new alerts during the
                    // pause.
                    if (lockTaken)
                    {
                        Monitor.Exit(synchObj);
                    }
                }
                Thread.Sleep(threadSleepValue);
            }
        }

        /// <summary>
        /// Brings listPolicyUsers in line with the policy store: adds an entry for each new policy,
        /// rebuilds an entry when its policy file was written after the entry's lastRead, and
        /// removes entries whose policy no longer exists. Unchanged policies cost only a file
        /// timestamp check. Leaves currentPolicyGuid set to the last policy visited.
        /// </summary>
        private void RefreshPolicyUsers()
        {
            Settings.Groups groups = new Settings.Groups();
            Settings.Users users = new Settings.Users();

            if (listPolicyUsers == null)
            {
                listPolicyUsers = new List<PolicyUsers>();
            }
            // Reloaded before iterating so the cursor walks the current set of policies.
            policies.Reload();
            bool hasRecords = policies.MoveFirstPolicy();

            while (hasRecords)
            {
                currentPolicyGuid = policies.GetProperty("policyGUID");
                PolicyUsers policyUser = 
                    listPolicyUsers.Find(new Predicate<PolicyUsers>(FindPolicyUsers));
                if (policyUser != null)
                {
                    // The file name is the GUID with hyphens removed plus .xml, so a-b-c becomes
                    // abc.xml in PoliciesFolder; LastWriteTime is turned into an OLE Automation
                    // date to compare with lastRead.
                    System.IO.FileInfo policyFile = 
                        new System.IO.FileInfo(ESECCrmi.Config.PoliciesFolder
                        + currentPolicyGuid.Replace("-", "") + ".xml");
                    if (policyFile.LastWriteTime.ToOADate() > policyUser.lastRead)
                    {
                        // FindIndex uses the same currentPolicyGuid key, so it finds the entry
                        // located above for in-place replacement.
                        int index = listPolicyUsers.FindIndex(
                            new Predicate<PolicyUsers>(FindPolicyUsers));
                        policyUser = new PolicyUsers(currentPolicyGuid, users, groups);
                        listPolicyUsers[index] = policyUser;
                    }
                }
                else
                {
                    policyUser = new PolicyUsers(currentPolicyGuid, users, groups);
                    listPolicyUsers.Add(policyUser);
                }
                hasRecords = policies.MoveNextPolicy();
            }

            // Iterates over a copy because removing from the list inside a foreach over it would
            // throw. An empty string from PolicyIdExists means the GUID is gone from the store.
            foreach (PolicyUsers policyUser in listPolicyUsers.ToArray())
            {
                if (policies.PolicyIdExists(policyUser.policyGuid) == "")
                {
                    listPolicyUsers.Remove(policyUser);
                }
            }
            
        }

        /// <summary>
        /// Predicate for Find and FindIndex; it compares against the shared currentPolicyGuid field
        /// because List.Find passes only the element.
        /// </summary>
        private bool FindPolicyUsers(PolicyUsers policyUser)
        {
            if (policyUser.policyGuid == currentPolicyGuid)
            {
                return true;
            }
            return false;
        }
	}
}
