/*
 * Sends alerts about a logged agent event by email over SMTP, by Windows network message, or by
 * SMS through a native library, each time filling a configured text template with the event's
 * fields. The constructor reads the configuration file path and the selected service once, and the
 * path is later handed to the native SMS call. Each send method loads the alerting settings
 * afresh, builds its text through FormatStringWithTags, and turns failures into log entries and a
 * return value instead of exceptions. Email walks the configured mail servers in turn until one
 * accepts the message or a recipient failure ends the attempt.
 */
using System;
using System.Text;
using System.Net.Mail;
using System.Runtime.InteropServices;

using ESECCrmi;
using GfiLogging;

namespace OpAlerting
{
    /// <summary>
    /// This class is used to send the different types of alerts.
    /// </summary>
    class AlertSender
    {

        /// <summary>
        /// The 'value' attribute of the selectedservice option, read once in the constructor; null
        /// when that option is not found.
        /// </summary>
        private string m_transportProtocol;
        /// <summary>
        /// Path of the configuration file, fixed at construction and passed unchanged to every
        /// native SMS call.
        /// </summary>
        private string m_configFilePath;

        #region NetAPI and GFICommsWrapper.dll imports

        /// <summary>
        /// Windows messenger API. Strings are marshalled as UTF-16, so buflen is a byte count, and
        /// a return of 0 means success; sendNetMsg logs any other value as the error code.
        /// </summary>
        [DllImport("Netapi32", CharSet = CharSet.Unicode)]
        private static extern int NetMessageBufferSend(
         [MarshalAs(UnmanagedType.LPWStr)] string servername,
         [MarshalAs(UnmanagedType.LPWStr)] string msgname,
         [MarshalAs(UnmanagedType.LPWStr)] string fromname,
         [MarshalAs(UnmanagedType.LPWStr)] string buf,
         int buflen);

        /// <summary>
        /// No CharSet is given, so strings are marshalled as ANSI and the bool result is read as a
        /// 4-byte Win32 BOOL; SendSMS treats true as sent and false as failed.
        /// </summary>
        [DllImport("GFICommsWrapper.dll")]
        private static extern bool SendSmsMessage(string numbers, string text, string configFilePath, string regKey);

        #endregion

        public AlertSender()
        {
            // Both settings come from this one object; the constructor has no try, so an exception
            // here reaches whoever creates the AlertSender.
            GfiComms gfiComms = new GfiComms();
            m_configFilePath = gfiComms.GetXMLPath();
            if (gfiComms.Configuration.MoveToOptionByName("selectedservice"))
            {
                m_transportProtocol = gfiComms.Configuration.GetOptionAttribute("value");
            }
        }

        /// <summary>
        /// Used to send an email.
        /// </summary>
        /// <param name="emailAddresses">the destination email addresses.</param>
        /// <param name="agentlog">The structure that holds the event that has been logged.</param>
        /// <returns>1 if the email was sent, 2 if it could not be sent to the recipients, -1 if there was an error.</returns>
        internal int SendEmail(string emailAddresses, OpCommon.AgentLogsEntry agentlog)
        {        
            // Failures that escape the inner catch, such as a malformed address in To.Add or a
            // non-numeric Port in int.Parse (FormatException), land in the outer catch and give -1
            // without trying further servers.
            try
            {
                GFILog.LogInfo("Sending emails to addresses: {0}", emailAddresses);

                // Each pass reads the server properties after MoveFirstMailServer or
                // MoveNextMailServer, so the message and client are built from whichever server
                // that move selected.
                ESECCrmi.Settings.Alerting alertSettings = new ESECCrmi.Settings.Alerting();

                // A return of -1 means there is no mail server. The loop below then never runs,
                // and the method returns -1.
                long mailServerIndex = alertSettings.MoveFirstMailServer();
                if (mailServerIndex == -1)
                {
                    GFILog.LogWarning("Could not send mail message, no mail server found!");
                }

                // Becomes true only when Send returns without throwing, and picks 1 over -1 at the
                // end.
                bool sent = false;
                // Each pass rebuilds the message and the client, so sender, host, port and
                // credentials can differ per server; the using declarations dispose both at the
                // end of every pass, including the one that returns 2.
                while (mailServerIndex >=0 )
                {
                    using MailMessage mail = new MailMessage();

                    // Sender address and display name come from the current server's settings, not
                    // from the general alert properties.
                    MailAddress sender = new MailAddress(alertSettings.GetMailServerProperty("SenderEmail"),
                                        alertSettings.GetMailServerProperty("SenderDisplayName"));

                    mail.From = sender;
                    
                    // Addresses are split on ';'. Empty items, such as one left by a trailing ';',
                    // are skipped.
                    string[] destinations = emailAddresses.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string dest in destinations)
                    {
                        // MailAddressCollection.Add also parses comma-separated lists, so an item
                        // holding two comma-separated addresses adds two recipients; a malformed
                        // item throws FormatException to the outer catch.
                        mail.To.Add(dest);
                    }

                    // Subject and body pass through the same tag substitution; the body is HTML
                    // only when EmailHTMLFormat is exactly "1".
                    mail.Subject = FormatStringWithTags(alertSettings.GetProperty("EmailSubject"), agentlog);
                    mail.IsBodyHtml = alertSettings.GetProperty("EmailHTMLFormat") == "1";
                    mail.Body = FormatStringWithTags(alertSettings.GetProperty("EmailMessage"), agentlog);
                    
                    using SmtpClient mailClient = new SmtpClient(alertSettings.GetMailServerProperty("ServerName"), 
                                                           int.Parse(alertSettings.GetMailServerProperty("Port")));

                    // Credentials are attached only when LogonRequired is exactly "1"; otherwise
                    // the client sends without them.
                    if (alertSettings.GetMailServerProperty("LogonRequired") == "1")
                    {
                        // A non-empty plain Password is used as is; only an empty or missing one
                        // falls back to decrypting the PasswordE value.
                        string mailPassword = alertSettings.GetMailServerProperty("Password");

                        //checks if is stored the encrypted password.
                        // The empty string is returned in case hasn't been found any encrypted password
                        if (String.IsNullOrEmpty(mailPassword))
                        {
                            string encryptedMailPassword = alertSettings.GetMailServerProperty("PasswordE");

                            Utils utils = new Utils();
                            // Decrypt the encrypted mail password
                            mailPassword = utils.DecryptStr("<ENCRYPTION_KEY>", encryptedMailPassword);
                        }

                        // The same Username is paired with whichever password was chosen above.
                        mailClient.Credentials = new System.Net.NetworkCredential(alertSettings.GetMailServerProperty("Username"), mailPassword);
                    }
                 
                    // Cleared before Send so the loop ends after a success or a recipient failure;
                    // only the SmtpException branch moves it on with MoveNextMailServer.
                    mailServerIndex = -1;
                    try
                    {
                        mailClient.Send(mail);
                        sent = true;
                    }
                    catch (SmtpFailedRecipientsException exRec)
                    {
                        // This clause must precede the SmtpException one because
                        // SmtpFailedRecipientsException derives from SmtpException; it returns 2
                        // at once, with no retry on another server.
                        GFILog.LogWarning("Unable to send the email to all the recipients.");
                        if (exRec.InnerExceptions.Length > 0)
                        {
                            // Only the first failed recipient's status code is logged.
                            GFILog.LogWarning("Status code: {0}", exRec.InnerExceptions[0].StatusCode);
                        }
                        return 2;
                    }
                    catch (SmtpException ex)
                    {
                        // Example with servers A and B: A throws, MoveNextMailServer selects B, B
                        // sends and the method returns 1; if B throws too, the index becomes -1,
                        // the loop ends and the method returns -1.
                        GFILog.LogWarning("Some errors occurred during mail send: {0}. Trying next mail server if exists.", ex.Message);
                        // This function will return -1 in case there is no other mail server
                        mailServerIndex = alertSettings.MoveNextMailServer();
                    }

                }

                // 1 only when a server took the mail; -1 when every server failed with SmtpException
                // or there was none.
                return sent ? 1 : -1;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error sending mail: {0}", ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Used to send a network message.
        /// </summary>
        /// <param name="destinationAddresses">The destinations. Each destination is separated by ';'</param>
        /// <param name="agentlog">The structure that holds the event that has been logged.</param>
        /// <returns>Always true; errors are only logged.</returns>
        internal bool sendNetMsg(string destinationAddresses, OpCommon.AgentLogsEntry agentlog)
        {
            try
            {
                // The template is read and filled once, then the same text goes to every
                // recipient.
                ESECCrmi.Settings.Alerting alertSettings = new ESECCrmi.Settings.Alerting();

                string message = FormatStringWithTags(alertSettings.GetProperty("NetMessage"), agentlog);

                // Each ';'-separated item is passed as the message name for one call, in the given
                // order.
                string[] recipients = destinationAddresses.Split(';');
                foreach (string recipient in recipients)
                {
                    GFILog.LogInfo("Sending network message to: {0}", recipient);
                    
                    //unicode - 16 bits char; '+ 2' - for the 2 null chars at the end of the string
                    int nRet = NetMessageBufferSend(null, recipient, null, message, message.Length * 2 + 2);
                    // nRet holds the API status; for a five-character message the call above
                    // passes 5 * 2 + 2 = 12 bytes as buflen.
                    if (nRet != 0)
                    {
                        GFILog.LogError("Error sending network message to {0}. Error code: {1}.", recipient, nRet);
                    }
               }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining recipients, whereas a nonzero status only logs
                // and moves on to the next one.
                GFILog.LogError("Error sending network message: {0}", ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Used to send an SMS message
        /// </summary>
        /// <param name="mobileNr">The destination mobile nr(s). Numbers should be separted by ';'</param>
        /// <param name="agentLog">The structure that holds the event that has been logged.</param>
        /// <returns>true if there were no errors, false, if there were any errors.</returns>
        internal bool SendSMS(string mobileNr, OpCommon.AgentLogsEntry agentLog)
        {

            try
            {
                ESECCrmi.Settings.Alerting alertSettings = new ESECCrmi.Settings.Alerting();

                string message = FormatStringWithTags(alertSettings.GetProperty("SMSMessage"), agentLog);

                // The whole ';'-separated number list goes to the native library in one call, so
                // the true or false result covers all numbers together; the registry key is the
                // configured path prefixed with HKLM\.
                if (SendSmsMessage(mobileNr, message, m_configFilePath, (@"HKLM\" + ESECCrmi.Config.RegistryPath)))
                {
                    GFILog.LogInfo("SMS sent to: {0}", mobileNr);
                    return true;
                }
                else
                {
                    GFILog.LogError("Error sending sms to: {0}", mobileNr);
                    return false;
                }
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error sending SMS message to {0}: {1}", mobileNr, ex.Message);
                return false;
            }
        }

        #region private methods

        /// <summary>
        /// Replaces the tags in the sent string with the corresponding values.
        /// </summary>
        /// <param name="rawMessage">String that contains tags.</param>
        /// <param name="agentLog">The struct that has all the information from the 
        /// log.</param>
        /// <returns>The formated message</returns>
        private string FormatStringWithTags(string rawMessage, OpCommon.AgentLogsEntry agentLog)
        {
            // ComputerName
            if (rawMessage.Contains("%COMPUTERNAME%"))
            {
                // Tags are replaced in this fixed order on the growing result, so a field value
                // that itself contains a later tag, such as a user name holding %DEVICEPATH%, gets
                // that tag replaced too. Matching is case-sensitive, and a null field value simply
                // removes its tag. A null template throws at the first Contains, which each
                // caller's catch turns into its failure result.
                rawMessage = rawMessage.Replace("%COMPUTERNAME%", agentLog.ComputerName);
            }

            // MessageTimeStamp
            if (rawMessage.Contains("%MESSAGETIMESTAMP%"))
            {
                // MessageTimeStamp is an OLE Automation date, whole days with the fraction as time
                // of day, so adding 0.5 adds twelve hours; ToString uses the current culture, and
                // an out-of-range value throws ArgumentException.
                rawMessage = rawMessage.Replace("%MESSAGETIMESTAMP%",
                    DateTime.FromOADate(agentLog.MessageTimeStamp).ToString());
            }

            // MessageType
            if (rawMessage.Contains("%MESSAGETYPE%"))
            {
                string eventType = "";
                // The listed codes fall through to one lookup keyed by the code, e.g. 2002 looks
                // up "IDS_Event2002"; any other code, such as 1004, becomes "<Unknown message
                // type: 1004>".
                switch (agentLog.MessageType)
                {
                    case 1000:
                    case 1001:
                    case 1002:
                    case 1003:

                    // Device Access Event Messages.
                    case 2000:
                    case 2001:
                    case 2002:
                    case 2003:

                    case 3000:
                    case 3001:

                        ESECCrmi.ModuleStrings alerterStrings = new ESECCrmi.ModuleStrings();
                        alerterStrings.SetModule("idAlerter");
                        eventType = alerterStrings.GetString("IDS_Event" + agentLog.MessageType);
                        break;

                    default:
                        eventType = "<Unknown message type: " + agentLog.MessageType + ">";
                        break;
                }
                rawMessage = rawMessage.Replace("%MESSAGETYPE%", eventType);
            }

            // UserName
            if (rawMessage.Contains("%USERNAME%"))
            {
                rawMessage = rawMessage.Replace("%USERNAME%", agentLog.UserName);
            }
            
            // DevicePath
            if (rawMessage.Contains("%DEVICEPATH%"))
            {
                rawMessage = rawMessage.Replace("%DEVICEPATH%", agentLog.DevicePath);
            }

            // Access Mask
            if (rawMessage.Contains("%ACCESSMASK%"))
            {
                // Only types 2000 to 2003 get a mask; for any other type the tag is removed.
                if ((agentLog.MessageType >= 2000) && 
                    (agentLog.MessageType <= 2003))
                {
                    // Bits 0 to 8 and 16 to 19 are tested in ascending order, each set bit adding
                    // its description, looked up by bit number, plus ", ". Example:
                    // RequestedAccess 0x10003 has bits 0, 1 and 16 set, giving "d0, d1, d16, "
                    // before trimming; bits 9 to 15 and above 19 are ignored.
                    ESECCrmi.AccessCodes accessCodes = new ESECCrmi.AccessCodes();
                    string accessMask = "";

                    if (this.GetBit(agentLog.RequestedAccess, 0) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("0") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 1) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("1") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 2) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("2") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 3) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("3") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 4) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("4") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 5) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("5") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 6) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("6") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 7) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("7") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 8) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("8") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 16) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("16") + ", ";
                    }                    

                    if (this.GetBit(agentLog.RequestedAccess, 17) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("17") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 18) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("18") + ", ";
                    }

                    if (this.GetBit(agentLog.RequestedAccess, 19) == true)
                    {
                        accessMask = accessMask + accessCodes.GetAccessCodeDescription("19") + ", ";
                    }
                    // Removes the last ", "; with no tested bit set the mask stays empty and the
                    // tag is replaced by nothing.
                    accessMask = accessMask.TrimEnd(new Char[] { ' ', ','});
                    rawMessage = rawMessage.Replace("%ACCESSMASK%", accessMask);
                }
                else
                {
                    rawMessage = rawMessage.Replace("%ACCESSMASK%", "");
                }
            }

            // Requested Access
            if (rawMessage.Contains("%REQUESTEDACCESS%"))
            {
                // Types 2000 and 2001 get the read-only string, 2002 and 2003 the full-access one.
                // For 2000 and 2001 the else below still runs, but the tag is already gone by
                // then; other types lose the tag.
                if ((agentLog.MessageType == 2000) || 
                    (agentLog.MessageType == 2001))
                {
                    ESECCrmi.ModuleStrings alerterStrings = new ESECCrmi.ModuleStrings();
                    alerterStrings.SetModule("idAlerter");
                    rawMessage = rawMessage.Replace("%REQUESTEDACCESS%", alerterStrings.GetString("IDS_ReadOnly"));
                }
                if ((agentLog.MessageType == 2002) || 
                    (agentLog.MessageType == 2003))
                {
                    ESECCrmi.ModuleStrings alerterStrings = new ESECCrmi.ModuleStrings();
                    alerterStrings.SetModule("idAlerter");
                    rawMessage = rawMessage.Replace("%REQUESTEDACCESS%", alerterStrings.GetString("IDS_FullAccess"));
                }
                else
                {
                    rawMessage = rawMessage.Replace("%REQUESTEDACCESS%", "");
                }
            }

            // Application Name
            if (rawMessage.Contains("%APPLICATIONNAME%"))
            {
                rawMessage = rawMessage.Replace("%APPLICATIONNAME%", agentLog.ApplicationName);
            }

            // Process Id
            if (rawMessage.Contains("%PROCESSID%"))
            {
                // The process id is shown only for types 2000 to 2003; for others the tag is
                // removed.
                if ((agentLog.MessageType >= 2000) && 
                    (agentLog.MessageType <= 2003))
                {
                    rawMessage = rawMessage.Replace("%PROCESSID%", agentLog.ProcessId.ToString());
                }
                else
                {
                    rawMessage = rawMessage.Replace("%PROCESSID%", "");
                }
            }

            // DeviceClassName
            if (rawMessage.Contains("%DEVICECLASSNAME%"))
            {
                rawMessage = rawMessage.Replace("%DEVICECLASSNAME%", agentLog.DeviceClassName);
            }

            // DeviceClassDescription
            if (rawMessage.Contains("%DEVICECLASSDESCRIPTION%"))
            {
                rawMessage = rawMessage.Replace("%DEVICECLASSDESCRIPTION%", agentLog.DeviceDescription);
            }

            // CategoryName
            if (rawMessage.Contains("%CATEGORYNAME%"))
            {
                rawMessage = rawMessage.Replace("%CATEGORYNAME%", agentLog.CategoryName);
            }

            // DeviceDescription
            if (rawMessage.Contains("%DEVICEDESCRIPTION%"))
            {
                rawMessage = rawMessage.Replace("%DEVICEDESCRIPTION%", agentLog.DeviceDescription);
            }

            // ConnectionPortName
            if (rawMessage.Contains("%CONNECTIONPORTNAME%"))
            {
                rawMessage = rawMessage.Replace("%CONNECTIONPORTNAME%", agentLog.ConnectionPortName);
            }

            // ProductVendorName
            if (rawMessage.Contains("%PRODUCTVENDORNAME%"))
            {
                rawMessage = rawMessage.Replace("%PRODUCTVENDORNAME%", agentLog.ProductVendorName);
            }

            // ProductProductId
            if (rawMessage.Contains("%PRODUCTPRODUCTID%"))
            {
                rawMessage = rawMessage.Replace("%PRODUCTPRODUCTID%", agentLog.ProductProductId);
            }

            // ProductName
            if (rawMessage.Contains("%PRODUCTNAME%"))
            {
                rawMessage = rawMessage.Replace("%PRODUCTNAME%", agentLog.ProductName);
            }
            return rawMessage;
        }

        /// <summary>
        /// This method is used to determine if a certain bit is '1'
        /// </summary>
        /// <param name="number">Number in which the bit is.</param>
        /// <param name="bitPos">The nr of the bit.</param>
        /// <returns>true if the bit is set.</returns>
        private bool GetBit(int number, int bitPos)
        {
            // Example: number 5 (binary 101) with bitPos 2 masks with 4, so 5 & 4 = 4 and the
            // result is true; with bitPos 1 the mask is 2 and 5 & 2 = 0 gives false.
            return (number & (1 << bitPos)) != 0;
        }

        #endregion
    }
}
