/*
 * Reads the Logging flag from the Global registry key and starts the SMTP and POP3 listeners on
 * the loopback address. A listener that fails to start is logged whatever the flag says.
 */
using System;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VELDEMEX
{
	public class Program
	{
		/// <summary>
		/// Starts the SMTP and POP3 listeners and keeps the program up
		/// </summary>
		[STAThread]
		public static void Main()
		{
			RegistryKey rk = Registry.LocalMachine;
			RegistryKey rkSubkey = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
			Globals.Logging = Convert.ToBoolean(rkSubkey.GetValue("Logging"));
			rkSubkey.Close();
			rk.Close();

			SMTPListener smtpListener = new SMTPListener(IPAddress.Parse("127.0.0.1"), 25);
			smtpListener.Start();
			if (!smtpListener.Started)
				Globals.WriteLog("MLERROR: SMTP Listener did not start on 127.0.0.1 port 25");

			POP3Listener pop3Listener = new POP3Listener(IPAddress.Parse("127.0.0.1"), 110);
			pop3Listener.Start();
			if (!pop3Listener.Started)
				Globals.WriteLog("MLERROR: POP3 Listener did not start on 127.0.0.1 port 110");

			// A message loop with no main form keeps Main from returning while the listeners serve
			// connections.
			Application.Run();
		}
	}
}
