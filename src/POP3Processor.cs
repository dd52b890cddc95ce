/*
 * Relays one accepted POP3 client connection to the upstream POP3 server of the account named in
 * USER. Process greets the client, then reads one command per line. USER looks up the account, and
 * the first USER that succeeds opens the upstream connection. PASS, QUIT and the other commands
 * are forwarded on that connection, and each upstream reply is written back to the client. Until a
 * USER succeeds, every command except USER and QUIT gets a local -ERR. The loop ends on QUIT or
 * when the client hangs up, and every stream and socket is then closed.
 */
using System;
using System.Net.Sockets;
using System.IO;

namespace VELDEMEX
{
	public class POP3Processor
	{
    #region Variables
    private Socket _socket;
    private bool _quitRequested = false;
    #endregion
    #region constructor and methods
    public POP3Processor(Socket socket)
		{
			_socket = socket;
		}

    public void Process()
    {
      string resp = string.Empty;
      string serverResp = string.Empty;
      string cmd = "";

      POPSocket pSocket = null;

      NetworkStream nwStream = new NetworkStream(this._socket);
      StreamReader reader = new StreamReader(nwStream);
      StreamWriter writer = new StreamWriter(nwStream);

      //Control Center Settings
      MLMail cSettings = new MLMail();
      try
      {
        // Without AutoFlush each reply would stay in the buffer and the client would wait for it
        // forever; CRLF is the POP3 line ending.
        writer.AutoFlush = true;
        writer.NewLine = "\r\n";
        resp = "+OK Welcome to the QuaveRo Authentication POP3 Server";
        writer.WriteLine(resp);

        while (!_quitRequested)
        {
          resp = reader.ReadLine();//get data, normally is a POP3 command
          if (resp == null)
            break;

          cmd = resp.ToLower().Trim();
          // cmd is lowercased and trimmed only for matching, while resp keeps the client's text
          // for forwarding. PASS lines are left out of the log so no password is written to it.
          if (Globals.Logging && !cmd.StartsWith("pass"))
            Globals.WriteLog(resp);

          if (cmd.StartsWith("user"))
          {
            // The text after the four letters of the command is taken as the account's address,
            // e.g. "USER x" gives "x".
            cSettings.EmailAddress = resp.Substring(4).Trim();
            if (cSettings.SetUserVariables(cSettings))
            {
              if (pSocket == null)
              {
                // The upstream connection is opened once, at the first known USER, and reused by
                // later ones. Its greeting is read here so that it is not taken as the reply to
                // USER.
                pSocket = new POPSocket(cSettings.POP3Server, cSettings.POP3Port);
                pSocket.RecvResponse();//server greeting
              }
              // The upstream server gets the account's stored UserName, not the address the client
              // sent.
              pSocket.SendCommand("USER " + cSettings.UserName);
              serverResp = pSocket.RecvResponse();
            }
            else
            {
              serverResp = "-ERR " + cSettings.EmailAddress + " is not setup in the QuaveRo Control Center";
              if (Globals.Logging)
                Globals.WriteLog(serverResp);
            }
          }
          else if (cmd.StartsWith("quit"))
          {
            if (pSocket != null && pSocket.Connected)
            {
              pSocket.SendCommand(resp);
              serverResp = pSocket.RecvResponse();
              pSocket.Connected = false;
              pSocket.Close();
            }
            else
              serverResp = "+OK Closing connection. Good bye!";

            _quitRequested = true;
          }
          else if (pSocket == null)
          {
            serverResp = "-ERR Send USER with your email address first";
          }
          else if (cmd.StartsWith("pass"))
          {
            // A PASS with nothing after it sends the account's stored Password, so the client does
            // not have to supply one.
            if (resp.Substring(4).Trim() != "")
              pSocket.SendCommand("PASS " + resp.Substring(4).Trim());
            else
              pSocket.SendCommand("PASS " + cSettings.Password);
            serverResp = pSocket.RecvResponse();
          }
          else
          {
            pSocket.SendCommand(resp);//send the command to server
            serverResp = pSocket.RecvResponse();

            //multi-line replies are passed on through their closing "." line
            if (serverResp.StartsWith("+OK") && (cmd.StartsWith("retr") || cmd.StartsWith("top") || cmd.StartsWith("capa") || cmd == "list" || cmd == "uidl"))
            {
              // LIST and UIDL reply with several lines only when they have no argument, hence the
              // exact match. Lines are passed on as they arrive, and the closing "." line ends the
              // loop and is written by the reply line below.
              while (serverResp != null && serverResp != ".")
              {
                writer.WriteLine(serverResp);
                serverResp = pSocket.RecvResponse();
              }
            }
          }

          // After QUIT this still sends the reply before the loop test ends the session.
          writer.WriteLine(serverResp);// returns the response to client

          if (Globals.Logging)
            Globals.WriteLog("Server: " + serverResp);
        }
      }
      catch (Exception ex)
      {
        if (Globals.Logging)
          Globals.WriteLog("MLERROR: POP3 Processing Error: " + ex.Message);
      }
      finally
      {
        // Closing everything here makes the client see the connection end, after QUIT or after an
        // error alike.
        if (pSocket != null && pSocket.Connected)
          pSocket.Close();
        writer.Close();
        reader.Close();
        nwStream.Close();
        _socket.Close();
      }

      cSettings.Close();

      GC.Collect(0);
      GC.WaitForPendingFinalizers();
    }
    #endregion
  }
}
