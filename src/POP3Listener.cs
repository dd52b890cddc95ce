/*
 * Accepts TCP connections on one address and port and gives each accepted socket to a
 * POP3Processor running on its own thread. Start binds the listener and launches the accept loop
 * on a separate thread, and Started reports whether binding worked. Stop stops the listener, which
 * makes the blocked accept throw a SocketException and ends the loop. Start must run before Stop.
 */
using System;
using System.Net;
using System.Threading;

namespace VELDEMEX
{
    public class POP3Listener
    {
        private readonly int _port;
        private readonly IPAddress _serverAddress;
        private System.Net.Sockets.TcpListener _tcpListener;

        private bool blnStarted = false;

        public bool Started
        {
            set
            {
                blnStarted = value;
            }

            get
            {
                return blnStarted;
            }
        }

        public POP3Listener(IPAddress serverAddress, int port)
        {
            _port = port;
            _serverAddress = serverAddress;
        }

        public void Start()
        {
            try
            {
                // A bind failure, for example when the port is already taken, is caught and shows
                // up only as Started being false.
                _tcpListener = new System.Net.Sockets.TcpListener(_serverAddress, _port);
                _tcpListener.Start();

            	// A new Thread is a foreground thread by default, so the accept loop keeps the
            	// process alive until Stop ends it.
            	Thread listen = new Thread(StartListen);
				listen.Start();

                Started = true;
            }
            catch (Exception)
            {
                Started = false;
            }
        }

        public void Stop()
        {
            // _tcpListener is assigned only in Start, so calling Stop before Start throws a
            // NullReferenceException.
            _tcpListener.Stop();
            Started = false;
        }

        private void StartListen()
        {
            try
            {
                // The only way out of this loop is a SocketException, which is raised when Stop
                // shuts the listener; other exception types are not caught here.
                while (true)
                {

                    // Blocks until a client connects or the listener is stopped.
                    System.Net.Sockets.Socket socket = _tcpListener.AcceptSocket();
                    socket.Blocking = true;
                    if (socket.Connected)
                    {

                        // Each connection gets its own thread, and the number of threads running
                        // at once is not limited.
                        POP3Processor connection = new POP3Processor(socket);
                        Thread t = new Thread(connection.Process);
                        t.Start();

						// Runs a generation-0 collection and waits for finalizers on the accept
						// thread after every connection, before the next AcceptSocket call.
						GC.Collect(0);
						GC.WaitForPendingFinalizers();
                        
                    }
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
                
            }
        }
    }
}
