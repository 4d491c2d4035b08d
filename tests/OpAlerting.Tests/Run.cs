using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using MailServer;
using OpAlerting;
using OpCommon;
using Xunit;

namespace OpAlerting.Tests
{
    /// <summary>Shared by every test: the mail server on 127.0.0.1 and the captured log.</summary>
    public sealed class MailFixture : IDisposable
    {
        /// <summary>
        /// Fixed for the fixture's life; every Run's default alerting.xml points its mail server
        /// here.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// Filled from the server's threads, so every read and write locks the list.
        /// </summary>
        public readonly List<string> Mails = new List<string>();
        /// <summary>
        /// Once the constructor redirects the console, this takes all console output of every run,
        /// GFILog lines included; Run.Log cuts out its own part.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();
        public readonly string Outbox = Path.Combine(Directory.CreateTempSubdirectory("opalerting").FullName, "outbox.txt");
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        /// <summary>The native stand-ins read the process environment, which
        /// Environment.SetEnvironmentVariable does not change on Linux.</summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public MailFixture()
        {
            // Set before any Run exists, so every native send finds the path.
            setenv("STUB_OUTBOX", Outbox, 1);
            Console.SetOut(Log);
            // The task is not awaited: the server keeps serving in the background until Dispose
            // cancels stop. A logon passes only for user "alerts" with password "s3cret-pass".
            MailStub.Run(Port, mail => { lock (Mails) Mails.Add(mail); },
                (user, password) => user == "alerts" && password == "s3cret-pass", stop.Token);
        }

        public void Dispose()
        {
            stop.Cancel();
        }

        /// <summary>Console.SetOut wraps the writer in one that locks itself, so the log is read
        /// under that lock.</summary>
        public string LogText()
        {
            lock (Console.Out)
            {
                return Log.ToString();
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener stops at once, so the port
            // is free again, and a server entry on it has nothing listening.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>The tests share the environment variables, so none runs in parallel.</summary>
    [CollectionDefinition("plug-in")]
    public class PluginCollection : ICollectionFixture<MailFixture>
    {
    }

    /// <summary>One initialized plug-in over a data folder of its own. Users: u1 inside
    /// its working hours, alerted inside; u2 and u3 outside, u2 alerted only inside, u3 only outside.
    /// Groups g1 = u1, u2 and g2 = u1, u3; every channel goes to g1 and u3; PC1 is registered.</summary>
    public sealed class Run
    {
        /// <summary>
        /// The policy file's name is this GUID without its dashes.
        /// </summary>
        public const string PolicyGuid = "0b5e7c1a-2d3f-4e5a-8b9c-1d2e3f4a5b6c";
        /// <summary>
        /// A new temp folder per Run; its name is the prefix of every token.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("opalerting").FullName;
        public readonly List<string> Protocols = new List<string>();
        public readonly AlerterPlugIn Plugin = new AlerterPlugIn();
        private readonly MailFixture fixture;
        /// <summary>
        /// The length of the shared log just before Initialize, so Log() starts with this run's own
        /// output.
        /// </summary>
        private readonly int logStart;

        public Run(MailFixture fixture, Action<Run> edit = null)
        {
            this.fixture = fixture;
            // The default server is the fixture's, with the one password that the fixture's logon
            // check accepts.
            Alerting(MailServer(fixture.Port, "LogonRequired=\"1\" Password=\"s3cret-pass\""));
            // Each user gets 168 hour characters, 7 days of 24. They are all '1' for u1, always
            // inside working hours, and all '0' for u2 and u3, always outside. With the flags
            // given, u1 and u3 are alerted on every channel and u2 on none.
            Write("users.xml", "<Users>" + User("u1", "u1@test;u1b@test", "PC-A;PC-B", "+100;+101", '1', "1", "0")
                + User("u2", "u2@test", "PC-U2", "+200", '0', "1", "0")
                + User("u3", "u3@test", "PC-C", "+300", '0', "0", "1") + "</Users>");
            Write("groups.xml", "<Groups><Group id=\"g1\"><User id=\"u1\"/><User id=\"u2\"/></Group>"
                + "<Group id=\"g2\"><User id=\"u1\"/><User id=\"u3\"/></Group></Groups>");
            Write("computers.xml", "<Computers><Computer name=\"PC1\" policyGuid=\"" + PolicyGuid + "\"/></Computers>");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "strings.xml"), Path.Combine(Folder, "strings.xml"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "comms.xml"), Path.Combine(Folder, "comms.xml"));
            Policy("11111", Alert("email") + Alert("network") + Alert("sms"));
            // edit runs after the defaults and before Initialize, so a test's changes are what the
            // plug-in reads at start.
            if (edit != null)
            {
                edit(this);
            }
            // Set only once every file is written, because Initialize reads from this folder.
            Environment.SetEnvironmentVariable("ESECCRMI_DATA", Folder);
            logStart = fixture.LogText().Length;
            Plugin.Initialize(null, Protocols);
        }

        public string PolicyFile
        {
            // The same name that PolicySettings builds: the policies folder, the GUID without
            // dashes, then ".xml".
            get { return Path.Combine(Folder, "policies", PolicyGuid.Replace("-", "") + ".xml"); }
        }

        public void Write(string name, string xml)
        {
            // Path.Combine returns name unchanged when it is absolute, so Write(PolicyFile, ...)
            // works as well; CreateDirectory makes the policies subfolder.
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
        }

        public void Policy(string alertEventTypes, string alerts)
        {
            // alertEventTypes is a string of '0' and '1' flags, five long in every test.
            Write(PolicyFile, "<Policy policyGUID=\"" + PolicyGuid + "\"><Alerting alertEventTypes=\""
                + alertEventTypes + "\">" + alerts + "</Alerting></Policy>");
        }

        public static string Alert(string type, string groups = "g1", string users = "u3", string selected = "1")
        {
            // groups and users are ";"-separated ids, "" for none; selected "0" switches the
            // channel off.
            return String.Format("<Alert type=\"{0}\" selected=\"{1}\" groups=\"{2}\" users=\"{3}\"/>", type, selected, groups, users);
        }

        public void Alerting(string mailServers)
        {
            // DevicePath opens the subject, the network message and the SMS, each followed by a
            // space, which lets the token matches below end at that space.
            Write("alerting.xml", "<Alerting EmailSubject=\"%DEVICEPATH% %MESSAGETYPE% on %COMPUTERNAME%\""
                + " EmailMessage=\"user %USERNAME% access %REQUESTEDACCESS% mask %ACCESSMASK% process %PROCESSID%.\""
                + " NetMessage=\"%DEVICEPATH% %MESSAGETYPE%\" SMSMessage=\"%DEVICEPATH% %DEVICECLASSDESCRIPTION%\">"
                + mailServers + "</Alerting>");
        }

        public static string MailServer(int port, string logon)
        {
            // logon is added as raw attributes, such as LogonRequired, Password or PasswordE.
            return "<MailServer ServerName=\"127.0.0.1\" Port=\"" + port
                + "\" SenderEmail=\"alerts@test\" SenderDisplayName=\"Alerts\" Username=\"alerts\" " + logon + "/>";
        }

        private static string User(string id, string mail, string computers, string mobile, char hours, string inside, string outside)
        {
            return String.Format("<User id=\"{0}\"><General mail=\"{1}\" computers=\"{2}\" mobile=\"{3}\"/>"
                + "<Alerts emailWH=\"{5}\" emailOutWH=\"{6}\" networkWH=\"{5}\" networkOutWH=\"{6}\" smsWH=\"{5}\" smsOutWH=\"{6}\"/>"
                + "<WorkingHours hours=\"{4}\"/></User>", id, mail, computers, mobile, new string(hours, 168), inside, outside);
        }

        /// <summary>An alert whose DevicePath is this run's token for name.</summary>
        public AgentLogsEntry Entry(string name, int type = 2000, int destination = 2, string computer = "PC1")
        {
            // The time stamp is now as an OLE Automation date; the defaults are type 2000,
            // destination 2 and the registered PC1.
            return new AgentLogsEntry
            {
                MessageTimeStamp = DateTime.Now.ToOADate(), LogDestination = destination, MessageType = type,
                ComputerName = computer, UserName = "jdoe", DevicePath = Token(name), DeviceDescription = "Stick"
            };
        }

        public void Send(params AgentLogsEntry[] logs)
        {
            // The batch goes in as a List, the shape the host hands over.
            Plugin.ProcessData("InsertAgentLogs", logs.ToList());
        }

        private string Token(string name)
        {
            return Path.GetFileName(Folder) + "-" + name;
        }

        /// <summary>The outbox lines of this kind ("NET" or "SMS") for name.</summary>
        private IEnumerable<string> OutboxLines(string kind, string name)
        {
            // The outbox may not exist before the first native send, giving no lines. Matching ":
            // " + token + " " with the trailing space keeps token "-a" from matching "-ab".
            return (File.Exists(fixture.Outbox) ? File.ReadAllLines(fixture.Outbox) : new string[0])
                .Where(line => line.StartsWith(kind + " ") && line.Contains(": " + Token(name) + " "));
        }

        /// <summary>The recipients of those lines.</summary>
        private List<string> Outbox(string kind, string name)
        {
            // "SMS +100;+101: <token> Stick" gives "+100;+101", the text between "SMS " and the
            // first ": ".
            return OutboxLines(kind, name)
                .Select(line => line.Substring(kind.Length + 1, line.IndexOf(": ") - kind.Length - 1)).ToList();
        }

        public List<string> Net(string name)
        {
            return Outbox("NET", name);
        }

        public List<string> Sms(string name)
        {
            return Outbox("SMS", name);
        }

        public string SmsLine(string name)
        {
            // First throws when no line matches, so callers wait before reading.
            return OutboxLines("SMS", name).First();
        }

        public List<string> Mails(string name)
        {
            lock (fixture.Mails)
            {
                // The trailing space after the token keeps one name from matching another that
                // starts with it.
                return fixture.Mails.Where(mail => mail.Contains("Subject: " + Token(name) + " ")).ToList();
            }
        }

        /// <summary>What the plug-in has logged since this run started.</summary>
        public string Log()
        {
            return fixture.LogText().Substring(logStart);
        }

        /// <summary>Waits for the worker's pass, which comes every 5 s, by polling with a bound.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            // The 30 s bound covers several of the 5 s passes.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            // The condition is checked once more after the loop, so a result that arrives right at
            // the deadline still passes.
            Assert.True(condition(), "the worker's pass did not give the awaited result in time");
        }

        /// <summary>Waits for the last send of a log that reaches every channel: its SMS to u3.</summary>
        public void WaitForLastSend(string name)
        {
            // In the default data u3 takes SMS outside its working hours and is always outside
            // them, so its "+300" line marks the send.
            WaitFor(() => Sms(name).Contains("+300"));
        }
    }
}
