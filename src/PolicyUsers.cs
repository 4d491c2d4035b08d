/*
 * Builds, for one policy, the lists of user ids to alert by email, SMS and network message. It
 * reads the policy's Alerting node, then for each Alert sub-node expands the listed groups into
 * member ids, adds the explicitly listed users, and stores the result under that sub-node's type
 * together with a selected flag. All work happens in the constructor; any exception is logged and
 * leaves the fields set so far as they are.
 */
using System;
using System.Collections.Generic;

using ESECCrmi.Settings;
using GfiLogging;
namespace OpAlerting
{
    /// <summary>
    /// Holds information that is relevant for a user
    /// </summary>
    class PolicyUsers
    {
        internal string policyGuid; 
        /// <summary>
        /// Construction time as an OLE Automation date in local time.
        /// </summary>
        internal double lastRead;
        /// <summary>
        /// Raw alertEventTypes value of the Alerting node, kept as the stored string.
        /// </summary>
        internal string alertEventTypes;
        /// <summary>
        /// Each list stays null until an Alert sub-node of its type is read; a later sub-node of
        /// the same type replaces both list and flag.
        /// </summary>
        internal List<string> emailUsers;
        internal bool emailSelected;
        internal List<string> smsUsers;
        internal bool smsSelected;
        internal List<string> netMsgUsers;
        internal bool netMsgSelected;

        /// <summary>
        /// PolicyUsers Constructor
        /// </summary>
        /// <param name="policyGUID">The GUID of the required policy. It can be default GUID.</param>
        /// <param name="usersXml">Users object.</param>
        /// <param name="groupsXml">Groups object.</param>
        public PolicyUsers(string policyGUID, Users usersXml, Groups groupsXml)
        {
            // An exception part way leaves the fields set so far, so lists may be null; it is
            // logged and not rethrown.
            try
            {
                policyGuid = policyGUID;
                lastRead = DateTime.Now.ToOADate();

                //read policy settings
                ESECCrmi.PolicySettings p = new ESECCrmi.PolicySettings(policyGUID);

                //read global alert options for policy
                p.SelectNode("Alerting");
                alertEventTypes = p.GetNodeProperty("alertEventTypes");

                //read alert users
                List<string> auExp = new List<string>();    //user ids list - expanded list from groups+users
                // The do-while body runs only after MoveFirstSubNode finds an Alert sub-node, then
                // once per further sub-node.
                if (p.MoveFirstSubNode("Alert"))
                {
                    do
                    {
                        //get group ids
                        string[] groupIds = p.GetSubNodeProperty("groups").Split(';');
                        // Empty items are skipped, so "g1;;g2;" yields only g1 and g2.
                        foreach (string groupId in groupIds)
                        {
                            if (groupId == "")
                            {
                                continue;
                            }

                            //get list of users
                            groupsXml.MoveToGroup(groupId, false);
                            // Walks the group's members until MoveNextUser returns false; each
                            // member id is added once even if it appears in several groups.
                            for (bool moreUsers = groupsXml.MoveFirstUser(); moreUsers; moreUsers = groupsXml.MoveNextUser())
                            {
                                string id = groupsXml.GetUserId();
                                usersXml.MoveToUser(id, false);

                                if (!auExp.Contains(id))
                                {
                                    auExp.Add(id);
                                }
                                
                            }
                        }

                        //add explicitly configured users too
                        string[] ids = p.GetSubNodeProperty("users").Split(';');
                        foreach (string id in ids)
                        {
                            // Explicit users follow group members, with empties and duplicates
                            // dropped: members u1, u2 plus users "u2;u3" give u1, u2, u3.
                            if (id != "" && !auExp.Contains(id))
                            {
                                auExp.Add(id);
                            }
                        }

                        //add users to appropriate list based on alert type
                        string type = p.GetSubNodeProperty("type");
                        // Matching is exact and case-sensitive; an unknown type is logged and this
                        // sub-node's users are dropped.
                        switch (type)
                        {
                            case "email":
                                // The users are copied into a new list because auExp is cleared
                                // after every sub-node.
                                emailUsers = new List<string>();
                                foreach (string user in auExp)
                                {
                                    emailUsers.Add(user);
                                }
                                // Only the exact value "1" enables the channel.
                                if (p.GetSubNodeProperty("selected") == "1")
                                {
                                    emailSelected = true;
                                }
                                else
                                {
                                    emailSelected = false;
                                }
                                break;
                            case "sms":
                                smsUsers = new List<string>();
                                foreach (string user in auExp)
                                {
                                    smsUsers.Add(user);
                                }
                                if (p.GetSubNodeProperty("selected") == "1")
                                {
                                    smsSelected = true;
                                }
                                else
                                {
                                    smsSelected = false;
                                }
                                break;
                            case "network":
                                netMsgUsers = new List<string>();
                                foreach (string user in auExp)
                                {
                                    netMsgUsers.Add(user);
                                }
                                if (p.GetSubNodeProperty("selected") == "1")
                                {
                                    netMsgSelected = true;
                                }
                                else
                                {
                                    netMsgSelected = false;
                                }
                                break;
                            default:
                                GFILog.LogError("Unknown alert type: {0}", type);
                                break;
                        }

                        // Reset the user list.
                        auExp.Clear();

                    } while (p.MoveNextSubNode("Alert"));
                }
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error constructing policy users: {0}", ex.Message);
            }
        }
    }
}
