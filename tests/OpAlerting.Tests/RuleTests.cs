/*
 * Checks the rules behind the plug-in's choices: which event types the policy's alertEventTypes
 * flags let through, who the recipients are, how mail falls back between servers and logs on, and
 * how the access tags are filled. Where a rule depends on the policy or on alerting.xml, the test
 * changes that data through Run's edit callback, before Initialize runs.
 */
using System.Collections.Generic;
using Xunit;

namespace OpAlerting.Tests
{
    /// <summary>The rules that the plug-in's alerts rest on.</summary>
    [Collection("plug-in")]
    public class RuleTests
    {
        private readonly MailFixture fixture;

        public RuleTests(MailFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void EventGroupFlags_SkipTheGroupsSwitchedOff()
        {
            // With flags "10010", the test expects 1002 and 2002 to be alerted and 2001, 3000 and
            // 3001 to be skipped; "e" (2002) comes last and is the entry waited for.
            Run run = new Run(fixture, r => r.Policy("10010", Run.Alert("sms")));
            run.Send(run.Entry("a", type: 1002), run.Entry("b", type: 3000), run.Entry("c", type: 3001),
                run.Entry("d", type: 2001), run.Entry("e", type: 2002));
            run.WaitForLastSend("e");
            Assert.Equal(2, run.Sms("a").Count);
            Assert.Empty(run.Sms("b"));
            Assert.Empty(run.Sms("c"));
            Assert.Empty(run.Sms("d"));

            // All flags are off here. The test relies on the rewritten policy file being read on
            // the next pass, without a new Initialize.
            run.Policy("00000", Run.Alert("sms"));
            run.Send(run.Entry("f", type: 2002));
            Run.WaitFor(() => run.Log().Contains("No alerts should be made on this event!"));
            Assert.Empty(run.Sms("f"));
        }

        [Fact]
        public void Recipients_AreGroupMembersAndExplicitUsersEachOnce_AndAnUnselectedChannelSendsNothing()
        {
            // Email members: g1 gives u1 and u2, g2 gives u1 and u3, and u3 and u1 are also named
            // directly. u1 and u3 each get one mail, and u2 none, since it is outside its hours.
            Run run = new Run(fixture, r => r.Policy("11111", Run.Alert("email", groups: "g1;g2", users: "u3;u1")
                + Run.Alert("network", selected: "0") + Run.Alert("sms")));
            run.Send(run.Entry("a"));
            run.WaitForLastSend("a");
            List<string> mails = run.Mails("a");
            Assert.Equal(2, mails.Count);
            Assert.Contains("to u1@test, u1b@test,", mails[0]);
            Assert.Contains("to u3@test,", mails[1]);
            Assert.Empty(run.Net("a"));
        }

        [Fact]
        public void Mail_TriesTheNextServer_AndLogsOnWithTheDecryptedPassword()
        {
            // The first server is on a free port with nothing listening, so the mail has to go
            // through the second, the fixture's server. That server requires a logon, and its
            // Password is empty while PasswordE is set.
            Run run = new Run(fixture, r => r.Alerting(Run.MailServer(MailFixture.FreePort(), "LogonRequired=\"0\"")
                + Run.MailServer(fixture.Port, "LogonRequired=\"1\" Password=\"\" PasswordE=\"T3EnFNzniEGoUR7=\"")));
            run.Send(run.Entry("a"));
            run.WaitForLastSend("a");
            List<string> mails = run.Mails("a");
            Assert.Equal(2, mails.Count);
            // Each mail shows "alerts", the Username of the server entry, as the logon user.
            Assert.All(mails, mail => Assert.Contains(", logon alerts", mail));

            // When no server takes the mail, the send is not reported as done.
            run.Alerting(Run.MailServer(MailFixture.FreePort(), "LogonRequired=\"0\""));
            // With only the unreachable server left, SendEmail is expected to return -1.
            Assert.Equal(-1, new AlertSender().SendEmail("u1@test", run.Entry("b")));
        }

        [Fact]
        public void Tags_GiveFullAccessAndEveryMaskBit_AndStayEmptyOutsideTypes2000To2003()
        {
            Run run = new Run(fixture);
            OpCommon.AgentLogsEntry full = run.Entry("a", type: 2002);
            // 0xBFFFF: the low bits 0x1FF give Read data through Write attributes, then 0x10000
            // gives Delete, 0x20000 Read control and 0x80000 Write owner. The set bits 0x200 to
            // 0x8000 add no name to the expected text, and 0x40000 is clear.
            full.RequestedAccess = 0xBFFFF;
            full.ProcessId = 7;
            OpCommon.AgentLogsEntry other = run.Entry("b", type: 3000);
            // Type 3000 is outside 2000 to 2003, so all three tags stay empty although every mask
            // bit is set, which leaves the double spaces in the text.
            other.RequestedAccess = 0xFFFFF;
            other.ProcessId = 7;
            run.Send(full, other);
            run.WaitForLastSend("b");
            Assert.Contains("access Full access mask Read data, Write data, Append data, Read extended attributes, "
                + "Write extended attributes, Execute, Delete child, Read attributes, Write attributes, Delete, "
                + "Read control, Write owner process 7.", run.Mails("a")[0]);
            Assert.Contains("access  mask  process .", run.Mails("b")[0]);
        }
    }
}
