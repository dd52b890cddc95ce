/*
 * Accepts TCP connections on one address and port and gives each accepted socket its own
 * SMTPProcessor, whose Process method runs on a new thread. Start opens the listener and runs the
 * accept loop on a separate thread, and it sets Started only if both steps succeed. Stop halts the
 * listener, which makes the blocking accept throw a SocketException and ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VELDEMEX
{
	public class SMTPListener
	{
		private readonly int _port;
		private readonly IPAddress _serverAddress;
		private TcpListener _tcpListener;
    private bool blnStarted = false;
    public bool Started
    {
      get { return this.blnStarted; }
      set { this.blnStarted = value; }
    }

    public SMTPListener(IPAddress serverAddress, int port)
    {
      this._port = port;
      this._serverAddress = serverAddress;
    }

    public void Start()
    {
      try
      { 
        this._tcpListener = new TcpListener(this._serverAddress, this._port);
        this._tcpListener.Start();

        // New threads are foreground by default, so this accept loop keeps the process alive until
        // Stop ends it.
        Thread listenThread = new Thread(StartListen);
        listenThread.Start();
        this.Started = true;
      }
      catch (Exception)
      {
        this.Started = false;
      }
		}

		public void Stop()
		{
			this._tcpListener.Stop();
      this.Started = false;
		}

		private void StartListen()
		{
			try 
      {
				while (true)
        {
					Socket socket = _tcpListener.AcceptSocket();
          socket.Blocking = true;
          if  (socket.Connected)
          {
            SMTPProcessor command = new SMTPProcessor(socket);
            // One thread per client lets a slow session not block further accepts.
            Thread commandThread = new Thread(command.Process);
            commandThread.Start();
            
            GC.Collect(0);
            GC.WaitForPendingFinalizers();
          }
        }
      }
      catch (SocketException)
      {
        //this is thrown when server is stoped, ignore it.
      }
		}
	}
}
