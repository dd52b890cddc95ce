/*
 * Holds one mail message's header and body fields and one account's server, port, SSL and
 * credential settings, behind plain get/set properties over protected fields. ClearPOPVariables
 * empties the per-message fields and keeps the account settings, so an instance can be reused from
 * message to message; ClearVariables empties both groups. SetUserVariables fills a target MLMail
 * from the local machine registry, picking the account by that object's EmailAddress, so
 * EmailAddress must be set first. IsListed reads mllist.ini from the install directory and matches
 * a sender address, its domain or an origination IP against white or black list entries.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace VELDEMEX
{
    /// <summary>
    /// Mail object
    /// </summary>
    public class MLMail : IDisposable
    {

        /// <summary>
        /// Close and cleanup
        /// </summary>
        public virtual void Close()
        { 
            // Close is virtual so subclasses can add cleanup; this base version only tells the
            // runtime not to finalize this instance.
            GC.SuppressFinalize(this); 
            
        }

        /// <summary>
        /// Close and cleanup
        /// </summary>
        void IDisposable.Dispose()
        {
            // Explicit interface implementation: Dispose is reachable only through an IDisposable
            // reference, such as a using block, and callers holding an MLMail call Close instead.
            this.Close();
        }

        /// <summary>
        /// Clear values specific to incoming messages
        /// </summary>
        public void ClearPOPVariables()
        {
            // Account settings (EmailAddress, UserName, Password, servers, ports, SSL flags,
            // MLKey), From, ReplyTo, Priority, SpoofAction, BlacklistedAction and InstallDir are
            // left as they are.
            strRecips = "";
            strTO = "";
            strCC = "";
            strBCC = "";
            strFromAddress = "";
            strFromDomain = "";
            strSubject = "";
            strDeliveryType = "";
            intRecipCount = 0;
            intAttachmentCount = 0;
            strSMTPDate = "";
            strMessageID = "";
            strMailFile = "";
            intBodyFormat = 0;
            strBodyText = "";
            strRecipsSorted = "";
            // The empty state of the database key is "0", not "", matching the field initializer;
            // ClearVariables does the same.
            strMLDatabaseKey = "0";
            strMLSMTPDate = "";
            strML3 = "";
            strML4 = "";
            strOriginationIP = "";
        }

        /// <summary>
        /// Clear all mail object values
        /// </summary>
        public void ClearVariables()
        {
            // Unlike ClearPOPVariables this also resets From, ReplyTo and Priority.
            // BlacklistedAction and InstallDir survive both clear methods.
            strRecips = "";
            strTO = "";
            strCC = "";
            strBCC = "";
            strFromAddress = "";
            strFromDomain = "";
            strSubject = "";
            strDeliveryType = "";
            intRecipCount = 0;
            intAttachmentCount = 0;
            strSMTPDate = "";
            strMessageID = "";
            strMailFile = "";
            intBodyFormat = 0;
            strBodyText = "";
            strRecipsSorted = "";
            strReplyTo = "";
            strFrom = "";
            strOriginationIP = "";
            strML3 = "";
            strML4 = "";

            // From here on the account settings are cleared, so SetUserVariables must run again,
            // with EmailAddress set, before the object is used to connect.
            strEmailAddress = "";
            strUserName = "";
            strYourName = "";
            strPassword = "";
            strSMTPServer = "";
            iSMTPPort = 0;
            blnSMTPSSL = false;
            strPOP3Server = "";
            iPOP3Port = 0;
            blnPOP3SSL = false;
            strMLKey = "";
            strMLDatabaseKey = "0";
            strMLSMTPDate = "";
            strSpoofAction = "";
            strPriority = "";
        }

        /// <summary>
        /// Filled by SetUserVariables from the registry value "BlacklistAction", which is spelled
        /// differently from this property, and defaults to "Hold".
        /// </summary>
        public string BlacklistedAction
        {

            set
            {
                strBlacklistedAction = value;
            }

            get
            {
                return strBlacklistedAction;
            }
        }

        /// <summary>
        /// Filled by SetUserVariables and defaults to "Hold" when the account has no SpoofAction
        /// value.
        /// </summary>
        public string SpoofAction
        {

            set
            {
                strSpoofAction = value;
            }

            get
            {
                return strSpoofAction;
            }
        }

        public string MLSMTPDate
        {

            set
            {
                strMLSMTPDate = value;
            }

            get
            {
                return strMLSMTPDate;
            }
        }

        public string ML3
        {
            set
            {
                strML3 = value;
            }

            get
            {
                return strML3;
            }
        }

        public string ML4
        {
            set
            {
                strML4 = value;
            }

            get
            {
                return strML4;
            }
        }

        /// <summary>
        /// Holds "0" rather than an empty string after construction or either clear method.
        /// </summary>
        public string MLDatabaseKey
        {

            set
            {
                strMLDatabaseKey = value;
            }

            get
            {
                return strMLDatabaseKey;
            }
        }
        public string MLKey
        {
            set
            {
                strMLKey = value;
            }

            get
            {
                return strMLKey;
            }
        }

        public string FromDomain
        {
            set
            {
                strFromDomain = value;
            }

            get
            {
                return strFromDomain;
            }
        }

        public string POP3Server
        {
            set
            {
                strPOP3Server = value;
            }

            get
            {
                return strPOP3Server;
            }
        }

        public int POP3Port
        {
            set
            {
                iPOP3Port = value;
            }

            get
            {
                return iPOP3Port;
            }
        }
        public bool POP3SSL
        {
            set
            {
                blnPOP3SSL = value;
            }

            get
            {
                return blnPOP3SSL;
            }
        }

        public string YourName
        {
            set
            {
                strYourName = value;
            }

            get
            {
                return strYourName;
            }
        }

        /// <summary>
        /// SetUserVariables uses this value as the name of the account registry key to read.
        /// </summary>
        public string EmailAddress
        {
            set
            {
                strEmailAddress = value;
            }

            get
            {
                return strEmailAddress;
            }
        }  

        public string FromAddress
        {
            set
            {
                strFromAddress = value;
            }

            get
            {
                return strFromAddress;
            }
        }  

        public string From
        {
            set
            {
                strFrom = value;
            }

            get
            {
                return strFrom;
            }
        }

        /// <summary>
        /// After SetUserVariables this holds the result of Globals.DecryptPassword, not the form
        /// stored in the registry.
        /// </summary>
        public string Password
        {
            set
            {
                strPassword = value;
            }

            get
            {
                return strPassword;
            }
        }

        public string UserName
        {
            set
            {
                strUserName = value;
            }

            get
            {
                return strUserName;
            }
        }

        public string SMTPServer
        {
            set
            {
                strSMTPServer = value;
            }

            get
            {
                return strSMTPServer;
            }
        }

        public int SMTPPort
        {
            set
            {
                iSMTPPort = value;
            }

            get
            {
                return iSMTPPort;
            }
        }
        public bool SMTPSSL
        {
            set
            {
                blnSMTPSSL = value;
            }

            get
            {
                return blnSMTPSSL;
            }
        }

        /// <summary>
        /// Set by SetUserVariables from the Global registry key; IsListed reads that key again on
        /// its own and does not use this property.
        /// </summary>
        public string InstallDir
        {
            set
            {
                strInstallDir = value;
            }

            get
            {
                return strInstallDir;
            }
        }   

        public int AttachmentCount
        {
            set
            {
                intAttachmentCount = value;
            }

            get
            {
                return intAttachmentCount;
            }
        }       

        public int BodyFormat
        {
            set
            {
                intBodyFormat = value;
            }

            get
            {
                return intBodyFormat;
            }
        }

        public string BodyText
        {
            set
            {
                strBodyText = value;
            }

            get
            {
                return strBodyText;
            }
        }

        public string MessageID
        {
            set
            {
                strMessageID = value;
            }

            get
            {
                return strMessageID;
            }
        }

        public string Priority
        {
            set
            {
                strPriority = value;
            }

            get
            {
                return strPriority;
            }
        }

        public string DeliveryType
        {
            set
            {
                strDeliveryType = value;
            }

            get
            {
                return strDeliveryType;
            }
        }

        public int RecipCount
        {
            set
            {
                intRecipCount = value;
            }

            get
            {
                return intRecipCount;
            }
        }

        public string SMTPDate
        {
            set
            {
                strSMTPDate = value;
            }

            get
            {
                return strSMTPDate;
            }
        }

        public string MailFile
        {
            set
            {
                strMailFile = value;
            }

            get
            {
                return strMailFile;
            }
        }

        public string Recips
        {
            set
            {
                strRecips = value;
            }

            get
            {
                return strRecips;
            }
        }

        public string RecipsSorted
        {
            set
            {
                strRecipsSorted = value;
            }

            get
            {
                return strRecipsSorted;
            }
        }

        public string TO
        {
            set
            {
                strTO = value;
            }

            get
            {
                return strTO;
            }
        }
       
        public string CC
        {
            set
            {
                strCC = value;
            }

            get
            {
                return strCC;
            }
        }       

        public string BCC
        {
            set
            {
                strBCC = value;
            }

            get
            {
                return strBCC;
            }
        } 

        public string Subject
        {
            set
            {
                strSubject = value;
            }

            get
            {
                return strSubject;
            }
        }

        /// <summary>
        /// IsListed accepts a comma-separated list of addresses here as well as a single one.
        /// </summary>
        public string OriginationIP
        {
            set
            {
                strOriginationIP = value;
            }

            get
            {
                return strOriginationIP;
            }
        }

        public string ReplyTo
        {
            set
            {
                strReplyTo = value;
            }

            get
            {
                return strReplyTo;
            }
        }        

        /// <summary>
        /// Sets all mail object variables from user configuration
        /// </summary>
        /// <param name="mail">Mail object to be updated</param>
        public bool SetUserVariables(MLMail mail)
        { 
            // Writes every value into the mail argument, not into this instance. Returns false
            // when the account key is missing, and in that case only InstallDir has been changed.
            bool blnReturn = false;
            // The keys are opened with OpenSubKey and no write flag, so they are read-only.
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey rkSubkey = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
            // A missing value makes GetValue return null, and ToString then throws; nothing in
            // this method catches it, so the exception reaches the caller.
            mail.InstallDir = rkSubkey.GetValue("InstallDir").ToString();
            rkSubkey.Close();

            // OpenSubKey returns null when no key is named after mail.EmailAddress, which sends
            // control straight to the false return.
            rkSubkey = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Accounts\\"+ mail.EmailAddress);
            if (rkSubkey != null) 
            {
                mail.UserName = rkSubkey.GetValue("UserName").ToString();
                mail.YourName = rkSubkey.GetValue("YourName").ToString();
                // The registry holds the password in a form that Globals.DecryptPassword turns
                // back into the usable value.
                mail.Password = Globals.DecryptPassword(rkSubkey.GetValue("Password").ToString());

                mail.SMTPServer = rkSubkey.GetValue("SMTP").ToString();
                // Convert.ToInt32 of a null object gives 0, and Convert.ToBoolean of null gives
                // false, so missing port or SSL values read as 0 and false instead of throwing.
                mail.SMTPPort = Convert.ToInt32(rkSubkey.GetValue("SMTPPort"));
                mail.SMTPSSL = Convert.ToBoolean(rkSubkey.GetValue("SMTPSSL"));

                mail.POP3Server = rkSubkey.GetValue("POP3").ToString();
                mail.POP3Port = Convert.ToInt32(rkSubkey.GetValue("POP3Port"));
                mail.POP3SSL = Convert.ToBoolean(rkSubkey.GetValue("POP3SSL"));

                mail.MLKey = rkSubkey.GetValue("MLKey").ToString();

                // SpoofAction and BlacklistAction are the only optional values; each one falls
                // back to "Hold".
                if (rkSubkey.GetValue("SpoofAction") != null)
                {
                    mail.SpoofAction = rkSubkey.GetValue("SpoofAction").ToString();
                }
                else
                {
                    mail.SpoofAction = "Hold";
                }

                if (rkSubkey.GetValue("BlacklistAction") != null)
                {
                    mail.BlacklistedAction = rkSubkey.GetValue("BlacklistAction").ToString();
                }
                else
                {
                    mail.BlacklistedAction = "Hold";
                }
                    
                // Reached only after every required value has been read; any earlier throw leaves
                // blnReturn unset and leaves the subkey open.
                blnReturn = true;
                rkSubkey.Close();
            }
            // rkSubkey is closed only on the success path.
            rk.Close(); 

            return blnReturn;

        }

        /// <summary>
        /// Checks the white and black lists
        /// </summary>
        /// <param name="fromaddress">Email address to check</param>
        /// <param name="checklist">Type of list to be checked</param>
        public bool IsListed(String fromaddress, String originationIP, String checklist)
        {
            // Stops at the first line that matches, logs the kind of match through
            // Globals.WriteLog, and returns true. It returns false when mllist.ini is missing or
            // nothing matches.
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey rkSubkey = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
            bool blnReturn = false;
            // The install directory is read here directly rather than taken from the InstallDir
            // property.
            string InstallDir = rkSubkey.GetValue("InstallDir").ToString();
            string strEntry = "";

            string strListName = "";
			string strValue = null;
            string strIP = "";
            string strLocalIP = "";
            string strCheckDomain = "";
            StreamReader sr = null;

            if (fromaddress.IndexOf("@") > 0)
            {
                strCheckDomain = fromaddress.Substring(fromaddress.IndexOf("@") + 1).ToLower().Trim();
            }

            // The addresses are scanned in order. The last local address seen before the first
            // non-local one goes into strLocalIP, and that first non-local one goes into strIP,
            // which ends the scan. For "A, B, C", where only A counts as local, strLocalIP is A,
            // strIP is B, and C is never examined.
            if (originationIP.IndexOf(",") > -1)
            {
                string[] strIPs = originationIP.Split(',');

                foreach (string ip in strIPs)
                {
                    if (Globals.IsLocalIP(ip))
                        {
                            strLocalIP = ip.Trim();
                        }
                        else if (!Globals.IsLocalIP(ip))
                        {
                            strIP = ip.Trim();
                            break;
                        }
                    }

                }
                else
                {
                    // A single address goes into strIP even if it is local, so strLocalIP stays
                    // empty and whitelisted local-IP entries can match only in the comma-list
                    // case.
                    strIP = originationIP.Trim();
                }

            try
            {
                string fullpath = InstallDir + "\\mllist.ini";

                if (File.Exists(fullpath))
                {
                    // FileShare.Read lets other readers open the list file while it is being
                    // scanned.
                    FileStream inFile = new FileStream(fullpath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    sr = new StreamReader(inFile);

                    // The loop condition also checks blnReturn, so reading stops at the first
                    // matching entry.
                    while (((strValue = sr.ReadLine()) != null) && blnReturn == false)
                    {
                        if (strValue != "")
                        {

                            // Lines beginning with '#' are skipped as comments; empty lines were
                            // already skipped above.
                            if (strValue.Substring(0, 1) != "#")
                            {
                                // The line format is "entry<TAB>white|black", or the same with a
                                // space separator when no tab is present. Everything after the
                                // first separator, trimmed and lowercased, is the list name. A line
                                // with neither separator is skipped.
                                if (strValue.IndexOf("\t") > 0)
                                {
                                    strEntry = strValue.Substring(0, strValue.IndexOf("\t")).ToLower().Trim();
                                    strListName = strValue.Substring(strValue.IndexOf("\t") + 1).ToLower().Trim();
                                }
                                else if (strValue.IndexOf(" ") > -1)
                                {
                                    strEntry = strValue.Substring(0, strValue.IndexOf(" ")).ToLower().Trim();
                                    strListName = strValue.Substring(strValue.IndexOf(" ") + 1).ToLower().Trim();
                                }
                                else
                                {
                                    continue;
                                }

                                // Lines whose list name differs from the one requested, or is
                                // neither "white" nor "black", are passed over without effect.
                                if (strListName.ToLower() == "white" && checklist.ToLower() == "white")
                                {
                                    if (strEntry.IndexOf("@") > 0)
                                    {
                                        if (strEntry == fromaddress.ToLower().Trim())
                                        {
                                            blnReturn = true;
                                            Globals.WriteLog("Whitelisted User " + strEntry);
                                        }
                                    }
                                    else if (strCheckDomain != "" && strCheckDomain == strEntry)
                                    {
                                        blnReturn = true;
                                        Globals.WriteLog("Whitelisted Domain " + strCheckDomain);
                                    }
                                    else if (strIP != "" && Globals.IsIpAddress(strEntry) && !Globals.IsLocalIP(strEntry))
                                    {
                                        // Whitelist matching for public addresses compares against
                                        // strIP alone; in the "A, B, C" example only B can match.
                                        if (strEntry == strIP)
                                        {
                                            blnReturn = true;
                                            Globals.WriteLog("Whitelisted IP " + strEntry);
                                        }
                                    }
                                    else if (strLocalIP != "" && Globals.IsIpAddress(strEntry) && Globals.IsLocalIP(strEntry))
                                    {
                                        // Local entries are compared only against strLocalIP, the
                                        // local address chosen during the scan above.
                                        if (strEntry == strLocalIP)
                                        {
                                            blnReturn = true;
                                            Globals.WriteLog("Whitelisted Local IP " + strEntry);
                                        }
                                    }
                                }
                                else if (strListName.ToLower() == "black" && checklist.ToLower() == "black")
                                {
                                    if (strEntry.IndexOf("@") > 0)
                                    {
                                        if (strEntry == fromaddress.ToLower().Trim())
                                        {
                                            blnReturn = true;
                                            Globals.WriteLog("Blacklisted User " + strEntry);
                                        }
                                    }
                                    else if (strCheckDomain != "" && strCheckDomain == strEntry)
                                    {
                                        blnReturn = true;
                                        Globals.WriteLog("Blacklisted Domain " + strCheckDomain);
                                    }
                                    else if (originationIP != "" && Globals.IsIpAddress(strEntry) && Array.Exists(originationIP.Split(','), ip => ip.Trim() == strEntry))
                                    {
                                        // Blacklist matching checks every address in the comma
                                        // list after trimming, not only the chosen one, so in the
                                        // "A, B, C" example an entry equal to C still blacklists.
                                        blnReturn = true;
                                        Globals.WriteLog("Blacklisted IP " + strEntry);
                                    }
                                }
                            }

                            continue;
                        }
                    }
                    sr.Close();
                    inFile.Close();
                }

                // The keys are closed and set to null so that the finally block does not close
                // them a second time.
                rkSubkey.Close();
                rk.Close();
                rkSubkey = null;
                rk = null;
            }
            catch (Exception ex)
            {
                // I/O and parsing errors are logged only when Globals.Logging is on, and the
                // method then returns blnReturn as it stood when the error happened.
                if (Globals.Logging == true)
                {
                    Globals.WriteLog("MLERROR: Checking blacklist/whitelist: " + ex.Message);
                }
            }
            finally
            {
                // Closing the reader closes the file too.
                if (sr != null)
                {
                    sr.Close();
                }
                // On the normal path rkSubkey is already null, so this closes it only after an
                // exception.
                if (rkSubkey != null)
                {
                    rkSubkey.Close();
                }
            }

            return blnReturn;
        }


        /// <summary>
        /// The fields are protected, so subclasses can read and write them directly without the
        /// properties. Their initial values match what ClearVariables sets.
        /// </summary>
        protected string strRecips = "";
        protected string strTO = "";
        protected string strCC = "";
        protected string strBCC = "";
        protected string strFromAddress = "";
        protected string strFromDomain = "";
        protected string strFrom = "";
        protected string strSubject = "";        
        protected string strDeliveryType = "";
        protected int intRecipCount = 0;
        protected int intAttachmentCount = 0;
        protected string strSMTPDate = "";
        protected string strMessageID = "";        
        protected string strMailFile = "";
        protected int intBodyFormat = 0;
        protected string strBodyText = "";
        protected string strRecipsSorted = "";
        protected string strPriority = "";
        protected string strReplyTo = "";
        protected string strOriginationIP = "";
        protected string strEmailAddress = "";
        protected string strUserName = "";
        protected string strYourName = "";
        protected string strPassword = "";
        protected string strSMTPServer = "";
        protected int iSMTPPort = 0;
        protected bool blnSMTPSSL = false;
        protected string strPOP3Server = "";
        protected int iPOP3Port = 0;
        protected bool blnPOP3SSL = false;
        protected string strMLKey = "";
        protected string strMLDatabaseKey = "0";
        protected string strMLSMTPDate = "";
        protected string strML3 = "";
        protected string strML4 = "";
        protected string strSpoofAction = "";
        protected string strBlacklistedAction = "";
        protected string strInstallDir = "";
        protected string strMLSD = "";

    }
}
