/*
 * Runs one SMTP session with a local client over an accepted socket and relays it through
 * SMTPSocket to the upstream server set in MLMail, reading one line at a time until QUIT or an
 * error. HELO/EHLO, AUTH LOGIN and unknown commands are answered locally; the client's AUTH lines
 * are only stored, then replayed upstream at MAIL FROM, where the sender is checked, the upstream
 * connection is opened and a login is tried. While DATA is relayed, header lines are scanned for
 * Received, To, Cc, Subject and Date values. At the blank line after the headers, X-ML headers are
 * added, and a footer goes in before the final dot. A sender with no account is flagged BadUser:
 * each command gets a local success reply and the message is only logged. After the session the
 * registry sent counter is bumped and dialogs may appear.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VELDEMEX
{
	public class SMTPProcessor
	{
    #region Variables
    private Socket _socket;
    private string sServer;
    private int iPort;
    #endregion
    #region Properties
    public string Server
    {
      get { return this.sServer; }
      set { this.sServer = value; }
    }
    public int Port
    {
      get { return this.iPort; }
      set { this.iPort = value; }
    }
    #endregion
    #region variables
    private bool _quitRequested = false;
    private bool _dataPartStarted = false;
    /// <summary>
    /// Set at MAIL FROM when SetUserVariables fails; after that the first branch of the loop takes
    /// every line and nothing is forwarded.
    /// </summary>
    private bool BadUser = false;
    private string mailFrom = "";
    private Guid _messageID = Guid.NewGuid();
    /// <summary>
    /// Starts true, and the AUTH LOGIN branch sets it true again, so the Username prompt is sent.
    /// </summary>
    private bool bAuth = true;
    
    public bool RequireAuthorization
    {
      get { return this.bAuth; }
      set { this.bAuth = value; }
    }
    #endregion
    #region constructor and methods
    public SMTPProcessor(Socket socket)
		{
			_socket = socket;      
		}

    public void Process()
    {
      string resp = string.Empty;
      string serverResp = string.Empty;
      string resp2 = "";
      string userName = "";
      string passWord = "";
      bool bAuthenticated = false;
      // 0 waits for AUTH LOGIN, 1 means the next line is the username, 2 means it is the password.
      int iAuthAttempt = 0;
      // Index of the upstream login variant tried at MAIL FROM, 0 to 5.
      int iAttempt = 0;
      // Stays -1 unless CheckExpired returns another value; at 0 or above the archive headers and
      // footer are skipped and the key dialog opens after the session.
      int iExpired = -1;
      bool bReceivedParsed = false;
      bool toAdded = false;
      bool ccAdded = false;
      bool bContinued = false;
      bool subAdded = false;
      bool dateAdded = false;
      bool socketCreated = false;
      // Set at the blank line that ends the headers, so body lines skip header parsing and fall to
      // the plain relay branch.
      bool bMore = false;
      bool bReceivedHeader = false;
      string sArchive = "";

      // Null until MAIL FROM from a known sender opens the upstream connection.
      SMTPSocket sSocket = null;

      NetworkStream nwStream = new NetworkStream(this._socket);
      StreamReader reader = new StreamReader(nwStream);
      StreamWriter writer = new StreamWriter(nwStream);

      //Control Center Settings
      MLMail cSettings = new MLMail();
      try
      {

        writer.AutoFlush = true;
        resp = "220 Welcome to the QuaveRo Authentication SMTP Server";
        // SMTP requires the server to greet first, so this goes out before any line is read.
        writer.WriteLine(resp);
        
        while (!_quitRequested)
        {
          if (resp != null)
          {
            resp = reader.ReadLine();//get data, normally is an SMTP command

            // The check on iAuthAttempt keeps the two base64 credential lines of AUTH LOGIN out of
            // the log.
            if (Globals.Logging && !bMore && iAuthAttempt == 0)
              Globals.WriteLog(resp);

            if (this.BadUser)
            {
              Globals.WriteLog(resp);
              // DATA and the final dot get the replies a real server would give, so the client
              // finishes and believes the message was sent.
              if (!_dataPartStarted && resp.ToLower() == "data")
              {
                _dataPartStarted = true;//if DATA command is send switch to receiving data
                serverResp = "354 Start mail input; end with <CRLF>.<CRLF>";
              }
              else if (_dataPartStarted && resp == ".")
              {
                _dataPartStarted = false;
                serverResp = "221 Closing connection. Good bye!";
                
                Globals.WriteLog("[Message END]");
                Globals.WriteLog("##########################################################");       
                _quitRequested = true;
              }
              else if (!_dataPartStarted && !resp.ToLower().StartsWith("quit"))
              {
                serverResp = "250 OK";//reply ok to every command but QUIT
              }
              else if (resp.ToLower().StartsWith("quit"))
              {
                serverResp = "221 Closing connection. Good bye!";

                Globals.WriteLog("[Message END]");
                Globals.WriteLog("##########################################################");
                _quitRequested = true;
              }
              else
                serverResp = "";//message lines get no reply
            }
            else if (resp.ToLower() == "data")
            {
              _dataPartStarted = true;//if DATA command is send switch to receiving data
              sSocket.SendCommand(resp);
              serverResp = sSocket.GetFullResponse();
            }
            else if (resp == "" && bMore == false)
            {
              bMore  = true;
              if (iExpired < 0)
              {
                // The archive step runs once per message and only while the key has not expired;
                // its reply stays in sArchive for the dialogs in finally.
                QuaveRo objMl = new QuaveRo(cSettings);

                sArchive = objMl.ProcessOutgoingMail();

                objMl.Close();

                if (Globals.Logging)
                  Globals.WriteLog("Outgoing Archivus Says: " + sArchive);

                if (!sArchive.StartsWith("-ERR"))
                {
                  // Each value is base64 of its default-encoding bytes, sent as its own header
                  // line.
                  sSocket.SendData("X-ML1: " + Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.MLDatabaseKey)));
                  sSocket.SendData("X-ML2: " + Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.SMTPDate)));
                  string tmpHead = "";
                  // Only the first 10 characters of the recipient list enter the encrypted value,
                  // e.g. a list of 25 characters is cut to its first 10.
                  if (cSettings.Recips.Length > 10)
                    tmpHead = cSettings.FromAddress + "|" + cSettings.SMTPDate + "|" + cSettings.Recips.Substring(0, 10);
                  else
                    tmpHead = cSettings.FromAddress + "|" + cSettings.SMTPDate + "|" + cSettings.Recips;

                  sSocket.SendData("X-ML3: " + EncryptH3(tmpHead));
                }
              }
              // Forwards the blank header separator; data lines get no reply to the client.
              sSocket.SendData("\r\n");
              serverResp = "";
            }
            else if (_dataPartStarted && bMore == false)
            {
              resp2 = resp;
              //check for diff versions of recips and other header fields
              if (resp2.ToLower().IndexOf("received:") == 0 && bReceivedParsed == false && resp2.Length > 9)
              {
                if (resp2.IndexOf("[") > -1 && resp2.IndexOf("]") > -1)
                {
                  resp2 = resp2.Substring(resp2.IndexOf("[") + 1, resp2.IndexOf("]") - resp2.IndexOf("[") - 1).Trim();
                  if (Globals.IsIpAddress(resp2))
                    cSettings.OriginationIP = resp2 + "," + cSettings.OriginationIP;
                }
                else if (resp2.IndexOf("from") > -1)
                {
                  resp2 = resp2.Substring(resp2.IndexOf("from") + 4).Trim();
                  // When the text after 'from' starts with a digit and holds a space, everything
                  // from the first space on is tested instead.
                  if (resp2.IndexOf(" ") > -1 && Globals.IsNumeric(resp2.Substring(0, 1)))
                    resp2 = resp2.Substring(resp2.IndexOf(" ")).Trim();

                  if (Globals.IsIpAddress(resp2))
                    cSettings.OriginationIP = resp2 + "," + cSettings.OriginationIP;
                }

                bReceivedHeader = true;
              }
              else if (bReceivedHeader && resp2.StartsWith("  "))
              {
                if (cSettings.SMTPDate == "" && resp2.IndexOf(";") > -1)
                {
                  cSettings.SMTPDate = resp2.Substring(resp2.IndexOf(";") + 1).Trim();
                }
                bReceivedHeader = false;
              }
              //'To:' header
              else if (toAdded == false && resp2.Length > 3 && (resp2.ToLower().IndexOf("to:") == 0 || bContinued))
              {
                if (resp2.ToLower().IndexOf("to:") == 0)
                  resp2 = resp2.Substring(resp2.ToLower().IndexOf("to:") + 3).Trim();
                
                if (resp2.IndexOf("<") > -1 && resp2.IndexOf("@") > 0)
                  cSettings.Recips = cSettings.Recips + resp2.ToLower().Substring(resp2.IndexOf("<") + 1, resp2.IndexOf(">") - resp2.IndexOf("<") - 1).Trim() + ",";
                else if (resp2.IndexOf("@") > 0)
                  cSettings.Recips = cSettings.Recips + resp2.ToLower().Trim() + ",";
                
                if (resp2 == "" || resp2.Substring(resp2.Length - 1, 1) == ",")
                {
                  bContinued = true;
                }
                else
                {
                  bContinued = false;
                  toAdded = true;
                }
              }
              //'CC:' header
              else if (ccAdded == false && resp2.Length > 3 && (resp2.ToLower().IndexOf("cc:") == 0 || bContinued))
              {
                // Same parsing as To, appending Cc addresses to the same Recips list.
                if (resp2.ToLower().IndexOf("cc:") == 0)
                  resp2 = resp2.Substring(resp2.ToLower().IndexOf("cc:") + 3).Trim();
                if (resp2.IndexOf("<") > -1 && resp2.IndexOf("@") > 0)
                  cSettings.Recips = cSettings.Recips + resp2.ToLower().Substring(resp2.IndexOf("<") + 1, resp2.IndexOf(">") - resp2.IndexOf("<") - 1).Trim() + ",";
                else if (resp2.IndexOf("@") > 0)
                  cSettings.Recips = cSettings.Recips + resp2.ToLower().Trim() + ",";
                
                if (resp2 == "" || resp2.Substring(resp2.Length - 1, 1) == ",")
                {
                  bContinued = true;
                }
                else
                {
                  ccAdded = true;
                }
              }
              //'Subject: ' header
              else if (resp2.ToLower().IndexOf("subject:") == 0 && subAdded == false && resp2.Length > 8)
              {
                // The text after 'Subject:' keeps its leading space; unlike Date it is not
                // trimmed.
                resp2 = resp2.Substring(resp2.ToLower().IndexOf("subject:") + 8);
                cSettings.Subject = resp2;
                subAdded = true;
              }
              //'Date: ' header
              else if (resp2.ToLower().IndexOf("date:") == 0 && dateAdded == false && resp2.Length > 5)
              {
                resp2 = resp2.Substring(resp2.ToLower().IndexOf("date:") + 5);
                cSettings.SMTPDate = resp2.Trim();
                dateAdded = true;
              }

              // Header lines are always forwarded unchanged; parsing reads only copies into
              // MLMail.
              sSocket.SendData(resp);//send the received line to server
              serverResp = "";
            }
            else if (_dataPartStarted && resp == ".")
            {
              // The end-of-data dot resets each per-message flag, so a second message in the same
              // session parses a fresh header block.
              _dataPartStarted = false;
              bMore = false;
              toAdded = false;
              ccAdded = false;
              dateAdded = false;
              subAdded = false;
              bReceivedHeader = false;
              bReceivedParsed = false;
              bContinued  = false;
              sArchive = "";
              
              // The footer lines are part of the body because they are sent before the dot.
              if (iExpired < 0)
              {
                sSocket.SendData("---");
                sSocket.SendData("This message has been verified as authentic by QuaveRo.");
                sSocket.SendData("Verify the authenticity of your email with the QuaveRo plugin.");
                sSocket.SendData("www.QuaveRo.com - Guaranteeing the authenticity of email.");
              }
              sSocket.SendCommand(resp);//send the command to server
              serverResp = sSocket.GetFullResponse();
              if (Globals.Logging)
                Globals.WriteLog("Server: " + serverResp);
            }
            else if (_dataPartStarted)
            {
              sSocket.SendData(resp);//send the received line to server
              serverResp = "";
            }
            else if (resp.ToLower().StartsWith("helo") || resp.ToLower().StartsWith("ehlo"))
            {
              // Answered locally with the machine name and its first resolved address; the
              // upstream HELO is only sent at MAIL FROM.
              serverResp = "250 " + System.Environment.MachineName + " Hello [" + System.Net.Dns.Resolve(Environment.MachineName).AddressList[0].ToString() + "]";
              cSettings.ClearPOPVariables();
             }
            else if (resp.ToLower().StartsWith("rset"))
            {
              // Relayed only when an upstream connection is open, otherwise answered locally.
              if (sSocket != null && sSocket.Connected)
              {
                sSocket.SendCommand(resp);
                serverResp = sSocket.GetFullResponse();
              }
              else
                serverResp = "250 ";
            }
            else if (iAuthAttempt == 0 && resp.ToLower().StartsWith("auth login"))
            {
              if (RequireAuthorization)
              {
                serverResp = "334 " + Convert.ToBase64String(Encoding.Default.GetBytes("Username:"));
              }
              RequireAuthorization = true;
              // Moves to 1, so the next line is taken as the username.
              iAuthAttempt++;
            }
            else if (iAuthAttempt == 1 || iAuthAttempt == 2)
            {
              // The first line after AUTH LOGIN moves iAuthAttempt to 2 and gets the Password
              // prompt; the second resets it to 0 and gets 235 without any check. Both stay
              // base64, ready to send upstream as they are.
              if (userName == "")
              {
                userName = resp;
              }
              else
              {
                passWord = resp;
              }
              serverResp = "334 " + Convert.ToBase64String(Encoding.Default.GetBytes("Password:"));
              if (iAuthAttempt == 1)
                iAuthAttempt++;
              else
              {
                iAuthAttempt = 0;
                serverResp = "235 Authentication successful";//the login is tried upstream at MAIL FROM
              }
            }
            else if (RequireAuthorization && resp == "*")
            {
              // In SMTP AUTH a lone '*' cancels the exchange.
              serverResp = "501 Auth rejected";
            }
            else if (RequireAuthorization && resp == "=")
            {
              serverResp = "535 Auth failure";
            }
            else if (resp.ToLower().StartsWith("noop"))
            {
              if (sSocket != null && sSocket.Connected)
              {
                sSocket.SendCommand(resp);
                serverResp = sSocket.GetFullResponse();
              }
              else
                serverResp = "200 ";
            }
            else if (resp.ToLower().StartsWith("quit"))
            {
              // QUIT is relayed so the upstream session ends properly; marking it disconnected
              // keeps finally from closing it again.
              if (sSocket != null && sSocket.Connected)
              {
                sSocket.SendCommand(resp);
                serverResp = sSocket.GetFullResponse();
                sSocket.Connected = false;
                sSocket.Close();
              }
              else
                serverResp = "221 Closing connection. Good bye!";
              
              _quitRequested = true;              
            }
            else if (resp.ToLower().StartsWith("mail from:"))
            {
              // Takes everything after the first ':' and removes the angle brackets, e.g. 'MAIL
              // FROM:<user@host>' gives 'user@host'.
              this.mailFrom = resp.Substring(resp.IndexOf(":") + 1);
              this.mailFrom = this.mailFrom.Replace("<", "");
              this.mailFrom = this.mailFrom.Replace(">", "");
              this.mailFrom = this.mailFrom.Trim();
              cSettings.EmailAddress = mailFrom;
              // False from SetUserVariables routes the rest of the session to the BadUser branch.
              if (cSettings.SetUserVariables(cSettings))
              {              
                cSettings.FromAddress = this.mailFrom;
                // The domain is the text after '@'; with no '@', IndexOf gives -1 and Substring(0)
                // keeps the whole address.
                cSettings.FromDomain = this.mailFrom.Substring(this.mailFrom.IndexOf("@") + 1);
            
                iExpired = Globals.CheckExpired(cSettings.MLKey, this.mailFrom);

                if (!socketCreated)
                {
                  // Opened once per session; a later MAIL FROM reuses this connection.
                  sSocket = new SMTPSocket(cSettings.SMTPServer, cSettings.SMTPPort);
                  socketCreated = true;
                  resp2 = sSocket.GetFullResponse();
                }
                else
                  resp2 = "220";//the server greeted this connection with the first message

                if (resp2.StartsWith("220"))
                {
                  // HELO names the sender's domain, not this machine.
                  sSocket.SendCommand("HELO " + cSettings.FromDomain);
                  resp2 = sSocket.GetFullResponse();

                  if (resp2.StartsWith("250"))
                  {
                    // Up to six logins, iAttempt 0 to 5: the client's username if it sent one,
                    // else the configured UserName; then FromAddress as is, lowercased,
                    // uppercased, and its part before '@' lowercased and uppercased.
                    while (bAuthenticated == false && iAttempt < 6)
                    {
                      sSocket.SendCommand("AUTH LOGIN");
                      resp2 = sSocket.GetFullResponse();
                      
                      if (resp2.StartsWith("334"))
                      {
                        if (userName != "" && iAttempt == 0) //if Outlook use it's username
                          sSocket.SendCommand(userName);
                        else if (iAttempt == 0)
                          sSocket.SendCommand(Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.UserName)));
                        else if (iAttempt == 1)
                          sSocket.SendCommand(Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.FromAddress)));
                        else if (iAttempt == 2)
                          sSocket.SendCommand(Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.FromAddress.ToLower())));
                        else if (iAttempt == 3)
                          sSocket.SendCommand(Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.FromAddress.ToUpper())));
                        else if (iAttempt == 4)
                          sSocket.SendCommand(Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.FromAddress.Substring(0, cSettings.FromAddress.IndexOf("@")).ToLower())));
                        else if (iAttempt == 5)
                          sSocket.SendCommand(Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.FromAddress.Substring(0, cSettings.FromAddress.IndexOf("@")).ToUpper())));

                        resp2 = sSocket.GetFullResponse();

                        if (resp2.StartsWith("334"))
                        {
                          // Every username variant is paired with the same password, the client's
                          // if it gave one, else the configured one.
                          if (passWord != "") //if Outlook use it's password
                            sSocket.SendCommand(passWord);
                          else
                            sSocket.SendCommand(Convert.ToBase64String(Encoding.Default.GetBytes(cSettings.Password)));

                          resp2 = sSocket.GetFullResponse();
                        }
                      }

                      if (resp2.StartsWith("235"))
                      {
                        bAuthenticated = true;
                      }
                      else
                      {
                        // Stops after the sixth failure instead of letting iAttempt reach 6.
                        if (iAttempt == 5)
                          break;

                        iAttempt++;
                      }
                    }
                  }

                  // The client's MAIL FROM is relayed and its reply returned whatever the login
                  // result was.
                  sSocket.SendCommand(resp);
                  resp2 = sSocket.GetFullResponse();
                  serverResp = resp2;
                }
              }
              else
              {
                this.BadUser = true;
                // The client is told 250 OK so it keeps sending, and the message is only logged.
                serverResp = "250 OK";
                if (Globals.Logging)
                {
                  Globals.WriteLog("550 " + this.mailFrom + " is not setup in the QuaveRo Control Center");
                  Globals.WriteLog("Possible Trojan Attack...Message will not be sent...Logging");
                  Globals.WriteLog("##########################################################");
                  Globals.WriteLog("[Message Begin]");
                }
                    
              }
            }
            else if (resp.ToLower().StartsWith("rcpt to:"))
            {
              sSocket.SendCommand(resp);
              serverResp = sSocket.GetFullResponse();
              // Counts each RCPT TO line, whatever the upstream reply.
              cSettings.RecipCount += 1;
            }
            else
              serverResp = "500 Command not supported";
          }
          else
            serverResp = "250 Why are you passing me a Null?";

          // An empty serverResp means this line needs no reply; CRLFs inside a multi-line upstream
          // reply are removed, so the client gets one line.
          if (serverResp != "")
          {
            serverResp = serverResp.Replace("\r\n", "");
            writer.WriteLine(serverResp);// returns the response to client
            
            if (Globals.Logging)
              Globals.WriteLog("Server: " + serverResp);
          }
        }//while(!_quitRequested)
      }//open
      catch (Exception ex)
      {
        // Any exception ends the session and is only logged when logging is on.
        if (Globals.Logging)
          Globals.WriteLog("MLERROR: SMTP Processing Error: " + ex.Message);

      }
      finally
      {
        // Both connections are closed before any dialog, so a dialog left open by the user does
        // not hold them.
        writer.Close();
        reader.Close();
        nwStream.Close();
        _socket.Close();
        if (sSocket != null && sSocket.Connected)
          sSocket.Close();
        if (this.BadUser)
        {
          // The dialog runs on this session thread; Yes opens a registration page in the default
          // browser with the sender escaped into the query.
          if(MessageBox.Show("Sending and Receiving mail for " + this.mailFrom + " has not been configured yet.\n\n" +
            "This message will not be sent.\n\n" + 
            "Please create an account for "  + this.mailFrom+ " under the 'Accounts' tab in the QuaveRo Control Center.\n\n" +
            "Would you like to register this address with the QuaveRo Network?", "Missing Account/Trojan Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
          {
            System.Diagnostics.Process.Start("http://www.quavero.com/register/ControlCenter2.aspx?e=" + Uri.EscapeDataString(this.mailFrom));
          }
        }
        else if (sArchive.StartsWith("-ERR 622") || sArchive.StartsWith("-ERR 623"))
        {
          MessageBox.Show("QuaveRo could not validate the key for " + mailFrom + ".\n\n" +
            "Please obtain a new key from the 'Lost QuaveRo Key' Option under the Help tab and update your key under 'Accounts'.", "Invalid QuaveRo Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);                
        }
      }

      // Runs after finally for every session, including unknown senders and sessions that ended in
      // an error.
      TrackCount(cSettings.EmailAddress);
       
      cSettings.Close();

      // Any value from CheckExpired other than -1 opens the key dialog modally on this thread.
      if (iExpired > -1)
      {
        frmKey frm = new frmKey();
        frm.Email = this.mailFrom;
        frm.Key = iExpired;
        frm.From = 1;
        frm.ShowDialog();
      }
      
      GC.Collect(0);
      GC.WaitForPendingFinalizers();

    }
    #endregion
    
    /// <summary>
    /// Adds one to the 'Sent' value under the sender's account key in HKLM; if the key is missing
    /// nothing is written, and a missing value starts from 0, so the first send stores 1.
    /// </summary>
    private void TrackCount(string email)
    {
      RegistryKey regLocalMachine = Registry.LocalMachine;
      
      RegistryKey settingKey = regLocalMachine.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + email, true);

      int iSent = 0;

      if (settingKey != null)
      {
        if (settingKey.GetValue("Sent") != null)
          iSent = Convert.ToInt32(settingKey.GetValue("Sent"));
        
        settingKey.SetValue("Sent", iSent + 1);

        settingKey.Close();
      }

      regLocalMachine.Close();
    }
    private string EncryptH3(string strVal)
    {
      string strReturn = "";
      // Empty input returns an empty string without calling Encrypt; other input goes through
      // Globals.Encrypt with fixed parameters.
      if (strVal != "")
        strReturn = VELDEMEX.Globals.Encrypt(strVal, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "MD5", 2, "INIT_VECTOR_0000", 256);

      return strReturn;
    }
  }
}
