// Stand-in for the host service's ESECCrmi settings library: reads policies, computers, users,
// groups, alerting settings, strings and comms settings from plain XML files in the folder that the
// environment variable ESECCRMI_DATA names, read again at each load. A value the data lacks reads
// as "".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ESECCrmi
{
    public static class Config
    {
        /// <summary>The folder of the policy files, ending with a separator.</summary>
        public static string PoliciesFolder
        {
            get { return DataPath("policies") + Path.DirectorySeparatorChar; }
        }

        /// <summary>The registry key, under HKLM, of the product's settings.</summary>
        public static string RegistryPath
        {
            get { return @"SOFTWARE\OpAlerting"; }
        }

        internal static string DataPath(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("ESECCRMI_DATA") ?? "", name);
        }

        internal static XElement Load(string path)
        {
            return XDocument.Load(path).Root;
        }

        internal static string Attr(XElement element, string name)
        {
            return (string)element?.Attribute(name) ?? "";
        }

        /// <summary>The first child element named name whose attribute key is value, or null.</summary>
        internal static XElement Child(XElement parent, string name, string key, string value)
        {
            return parent?.Elements(name).FirstOrDefault(e => Attr(e, key) == value);
        }
    }

    /// <summary>A cursor over the policy files.</summary>
    public class Policies
    {
        private List<XElement> policies = new List<XElement>();
        private int current;

        public void Reload()
        {
            policies = Directory.GetFiles(Config.PoliciesFolder, "*.xml").OrderBy(f => f).Select(Config.Load).ToList();
        }

        public bool MoveFirstPolicy()
        {
            current = 0;
            return current < policies.Count;
        }

        public bool MoveNextPolicy()
        {
            current++;
            return current < policies.Count;
        }

        public string GetProperty(string name)
        {
            return Config.Attr(policies.ElementAtOrDefault(current), name);
        }

        /// <summary>The policy's GUID, or "" when no such policy was loaded.</summary>
        public string PolicyIdExists(string policyGuid)
        {
            return policies.Any(p => Config.Attr(p, "policyGUID") == policyGuid) ? policyGuid : "";
        }
    }

    /// <summary>The settings of one policy: a selected node and a cursor over its sub-nodes.</summary>
    public class PolicySettings
    {
        private XElement policy;
        private XElement node;
        private List<XElement> subNodes = new List<XElement>();
        private int current;

        public PolicySettings(string policyGuid)
        {
            policy = Config.Load(Config.PoliciesFolder + policyGuid.Replace("-", "") + ".xml");
        }

        public void SelectNode(string name)
        {
            node = policy.Element(name);
        }

        public string GetNodeProperty(string name)
        {
            return Config.Attr(node, name);
        }

        public bool MoveFirstSubNode(string name)
        {
            subNodes = node?.Elements(name).ToList() ?? new List<XElement>();
            current = 0;
            return current < subNodes.Count;
        }

        public bool MoveNextSubNode(string name)
        {
            current++;
            return current < subNodes.Count;
        }

        public string GetSubNodeProperty(string name)
        {
            return Config.Attr(subNodes.ElementAtOrDefault(current), name);
        }
    }

    public class Computer
    {
        public string PolicyGuid { get; internal set; }
    }

    /// <summary>The registered computers.</summary>
    public class Computers
    {
        private XElement computers;

        public void Begin()
        {
            computers = Config.Load(Config.DataPath("computers.xml"));
        }

        /// <summary>The computer, or null when none of that name is registered.</summary>
        public Computer GetComputerByName(string name)
        {
            XElement computer = Config.Child(computers, "Computer", "name", name);
            return computer == null ? null : new Computer { PolicyGuid = Config.Attr(computer, "policyGuid") };
        }

        public void Cancel()
        {
            computers = null;
        }
    }

    /// <summary>The texts of one module of strings.xml.</summary>
    public class ModuleStrings
    {
        private XElement module;

        public void SetModule(string id)
        {
            module = Config.Child(Config.Load(Config.DataPath("strings.xml")), "Module", "id", id);
        }

        public string GetString(string id)
        {
            return (string)Config.Child(module, "String", "id", id) ?? "";
        }
    }

    /// <summary>The descriptions of the access-mask bits, in strings.xml.</summary>
    public class AccessCodes
    {
        private XElement codes = Config.Load(Config.DataPath("strings.xml")).Element("AccessCodes");

        public string GetAccessCodeDescription(string code)
        {
            return (string)Config.Child(codes, "Code", "id", code) ?? "";
        }
    }

    /// <summary>The comms settings, kept in comms.xml.</summary>
    public class GfiComms
    {
        public GfiComms()
        {
            Configuration = new CommsConfiguration(Config.Load(GetXMLPath()));
        }

        public CommsConfiguration Configuration { get; private set; }

        public string GetXMLPath()
        {
            return Path.GetFullPath(Config.DataPath("comms.xml"));
        }
    }

    public class CommsConfiguration
    {
        private XElement comms;
        private XElement option;

        internal CommsConfiguration(XElement comms)
        {
            this.comms = comms;
        }

        public bool MoveToOptionByName(string name)
        {
            option = Config.Child(comms, "Option", "name", name);
            return option != null;
        }

        public string GetOptionAttribute(string name)
        {
            return Config.Attr(option, name);
        }
    }

    public class Utils
    {
        /// <summary>text is base64 of the UTF-8 bytes XOR-ed with the key's UTF-8 bytes, repeated.</summary>
        public string DecryptStr(string key, string text)
        {
            byte[] data = Convert.FromBase64String(text);
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= keyBytes[i % keyBytes.Length];
            }
            return Encoding.UTF8.GetString(data);
        }
    }

    /// <summary>A week of working hours: 7 rows of 24 characters, Monday first, '1' inside.</summary>
    public class NormalOpTimeEncoder
    {
        private string hours;

        public NormalOpTimeEncoder(string hours)
        {
            this.hours = hours;
        }

        public bool this[int day, int hour]
        {
            get { return hours[day * 24 + hour] == '1'; }
        }
    }
}

namespace ESECCrmi.Settings
{
    /// <summary>A cursor on one user of users.xml.</summary>
    public class Users
    {
        private XElement users = Config.Load(Config.DataPath("users.xml"));
        private XElement user;

        public bool MoveToUser(string id, bool create)
        {
            user = Config.Child(users, "User", "id", id);
            return user != null;
        }

        public string GetUserProperty(string section, string name)
        {
            return Config.Attr(user?.Element(section), name);
        }
    }

    /// <summary>A cursor on one group of groups.xml and on its members.</summary>
    public class Groups
    {
        private XElement groups = Config.Load(Config.DataPath("groups.xml"));
        private List<XElement> members = new List<XElement>();
        private int current;

        public bool MoveToGroup(string id, bool create)
        {
            XElement group = Config.Child(groups, "Group", "id", id);
            members = group?.Elements("User").ToList() ?? new List<XElement>();
            return group != null;
        }

        public bool MoveFirstUser()
        {
            current = 0;
            return current < members.Count;
        }

        public bool MoveNextUser()
        {
            current++;
            return current < members.Count;
        }

        public string GetUserId()
        {
            return Config.Attr(members.ElementAtOrDefault(current), "id");
        }
    }

    /// <summary>The alerting settings and a cursor over the mail servers, tried in order.</summary>
    public class Alerting
    {
        private XElement alerting = Config.Load(Config.DataPath("alerting.xml"));
        private List<XElement> mailServers = new List<XElement>();
        private int current;

        public string GetProperty(string name)
        {
            return Config.Attr(alerting, name);
        }

        /// <summary>The index of the first mail server, or -1 when there is none.</summary>
        public int MoveFirstMailServer()
        {
            mailServers = alerting.Elements("MailServer").ToList();
            current = 0;
            return current < mailServers.Count ? current : -1;
        }

        /// <summary>The index of the next mail server, or -1 when there is none.</summary>
        public int MoveNextMailServer()
        {
            current++;
            return current < mailServers.Count ? current : -1;
        }

        public string GetMailServerProperty(string name)
        {
            return Config.Attr(mailServers.ElementAtOrDefault(current), name);
        }
    }
}
