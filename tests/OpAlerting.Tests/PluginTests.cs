/*
 * Drives an AlerterPlugIn the way the host does, each test through a fresh Run. A Run has its own
 * data folder and an already-initialized plug-in; the test sends batches through ProcessData,
 * waits for the worker's pass, and then reads what arrived at the mail server and in the outbox.
 * Every entry's DevicePath carries the run's token, so mails and outbox lines left by earlier runs
 * are filtered out. With the default data the recipients are u1 and u3, so an SMS goes to
 * "+100;+101" and to "+300".
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace OpAlerting.Tests
{
    /// <summary>What the plug-in does, each test driving it as the host does.</summary>
    [Collection("plug-in")]
    public class PluginTests
    {
        private readonly MailFixture fixture;

        public PluginTests(MailFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Start_RegistersTheProtocolAndReadsTheRecipientsBeforeTheWorkerRuns()
        {
            Run run = new Run(fixture);
            Assert.Equal("Alerting", run.Plugin.PluginName);
            Assert.Equal(new[] { "InsertAgentLogs" }, run.Protocols);

            // The policy file is unchanged, so the recipients read at Initialize still hold.
            run.Write("groups.xml", "<Groups/>");
            run.Send(run.Entry("a"));
            run.WaitForLastSend("a");
            // u1 still comes through g1 although groups.xml is now empty. u2 is in g1 too, but it
            // is outside its working hours and alerted only inside them, so it gets nothing.
            Assert.Equal(new List<string> { "+100;+101", "+300" }, run.Sms("a"));
            run.Plugin.Uninitialize();
        }

        [Fact]
        public void TakingLogs_QueuesDestinations2And3Only_AndLogsAnUnknownProtocol()
        {
            Run run = new Run(fixture);
            // ProcessData answers true even for a protocol it does not handle, and the entry "x"
            // is not queued, so it gets no SMS below.
            Assert.Equal(true, run.Plugin.ProcessData("UpdateComputers", new List<OpCommon.AgentLogsEntry> { run.Entry("x") }));
            Assert.Contains("Unknown protocol name: UpdateComputers", run.Log());

            // The test expects only the destination 2 and 3 entries to be queued; "c" is last, and
            // waiting for its SMS stands for the whole batch having been handled.
            run.Send(run.Entry("a", destination: 1), run.Entry("b", destination: 2), run.Entry("c", destination: 3));
            run.WaitForLastSend("c");
            Assert.Empty(run.Sms("x"));
            Assert.Empty(run.Sms("a"));
            // Two SMS lines for "b": one to u1's numbers and one to u3's.
            Assert.Equal(2, run.Sms("b").Count);
        }

        [Fact]
        public void Email_GoesToTheUsersAlertedOnThisSideOfTheirWorkingHours()
        {
            Run run = new Run(fixture);
            run.Send(run.Entry("a"));
            run.WaitForLastSend("a");
            List<string> mails = run.Mails("a");
            // u1 is inside its hours and alerted inside; u3 is outside and alerted outside; u2 is
            // outside but alerted only inside, so only two mails arrive.
            Assert.Equal(2, mails.Count);
            // Both of u1's addresses from "u1@test;u1b@test" go in one mail; the sender and the
            // logon user come from the MailServer entry of alerting.xml.
            Assert.StartsWith("MAIL from alerts@test to u1@test, u1b@test, logon alerts", mails[0]);
            Assert.StartsWith("MAIL from alerts@test to u3@test, logon alerts", mails[1]);
            // The subject fills "%DEVICEPATH% %MESSAGETYPE% on %COMPUTERNAME%" with the token, the
            // text for type 2000 and PC1.
            Assert.Contains("Subject: " + Path.GetFileName(run.Folder) + "-a Device access allowed on PC1", mails[1]);
        }

        [Fact]
        public void NetworkMessage_GoesToEachComputerOfTheUser()
        {
            Run run = new Run(fixture);
            run.Send(run.Entry("a", type: 3000));
            run.WaitForLastSend("a");
            // One line per computer: PC-A and PC-B from u1's "PC-A;PC-B" and PC-C from u3; u2's
            // PC-U2 gets none.
            Assert.Equal(new List<string> { "PC-A", "PC-B", "PC-C" }, run.Net("a"));
        }

        [Fact]
        public void Sms_GoesToTheUsersMobileNumbers()
        {
            Run run = new Run(fixture);
            run.Send(run.Entry("a"));
            run.WaitForLastSend("a");
            Assert.Equal(new List<string> { "+100;+101", "+300" }, run.Sms("a"));
            // The line ends with the full comms.xml path in this run's folder, as
            // GfiComms.GetXMLPath gives it, and Config.RegistryPath prefixed with HKLM.
            Assert.EndsWith("(config " + Path.Combine(run.Folder, "comms.xml") + @", key HKLM\SOFTWARE\OpAlerting)", run.SmsLine("a"));
        }

        [Fact]
        public void UnregisteredComputer_TakesThePolicyOfEvent1001InItsBatch_OrIsDropped()
        {
            Run run = new Run(fixture);
            OpCommon.AgentLogsEntry registration = run.Entry("b", type: 1001, computer: "NEWPC");
            registration.PolicyGuid = Run.PolicyGuid;
            // NEWPC is not in computers.xml. The 1001 entry carries the policy GUID, and "a",
            // which comes before it in the batch, is still expected to be alerted.
            run.Send(run.Entry("a", type: 3000, computer: "NEWPC"), registration,
                run.Entry("c", computer: "GHOST"), run.Entry("d"));
            run.WaitForLastSend("d");
            Assert.Equal(2, run.Sms("a").Count);
            Assert.Equal(2, run.Sms("b").Count);
            // GHOST has no 1001 entry in the batch, so it is dropped and logged; "d" on PC1 comes
            // last and gives the wait its marker.
            Assert.Empty(run.Sms("c"));
            Assert.Contains("Unable to find computer with name GHOST", run.Log());
        }

        [Fact]
        public void RecipientsCache_IsRebuiltWhenThePolicyFileChanges_AndDroppedWhenThePolicyIsGone()
        {
            Run run = new Run(fixture);
            // File times are coarser than the clock: let the new write come clearly later.
            Thread.Sleep(100);
            // Empty groups leave only the explicit user u3: a rebuilt cache yields "+300" alone,
            // while a stale one would also send to u1's numbers.
            run.Policy("11111", Run.Alert("sms", groups: ""));
            run.Send(run.Entry("a"));
            run.WaitForLastSend("a");
            Assert.Equal(new List<string> { "+300" }, run.Sms("a"));

            File.Delete(run.PolicyFile);
            run.Send(run.Entry("b"));
            // With the policy file gone no SMS will come, so the wait is on the log line instead.
            Run.WaitFor(() => run.Log().Contains("Unable to find policy " + Run.PolicyGuid));
            Assert.Empty(run.Sms("b"));
        }

        [Fact]
        public void Tags_FillTheAccessMaskRequestedAccessAndProcessId()
        {
            Run run = new Run(fixture);
            OpCommon.AgentLogsEntry log = run.Entry("a");
            // 0x10001 sets bit 0x1 (Read data) and bit 0x10000 (Delete); for this value the test
            // expects "Read only" as the requested access.
            log.RequestedAccess = 0x10001;
            log.ProcessId = 42;
            run.Send(log);
            run.WaitForLastSend("a");
            Assert.Contains("user jdoe access Read only mask Read data, Delete process 42.", run.Mails("a")[0]);
        }
    }
}
