using System;
using System.IO;
using System.Net.Sockets;

namespace VELDEMEX
{
	/// <summary>
	/// Registers messages with the sender's QuaveRo server
	/// </summary>
	public class QuaveRo : IDisposable
	{
		protected MLMail objMail = null;

		public virtual void Close()
		{
			GC.SuppressFinalize(this); 
		}
		void IDisposable.Dispose()
		{
			this.Close();
		}

		public QuaveRo(MLMail mail)
		{
			objMail = mail;
		}

		/// <summary>
		/// Registers the outgoing message with the sender's QuaveRo server and returns its answer.
		/// On "+OK key" the key is stored in MLDatabaseKey. Failures give a line starting "-ERR".
		/// </summary>
		public string ProcessOutgoingMail()
		{
			string strReturn = "";
			Sophis objSophis = new Sophis();
			TcpClient tcpClient = null;

			try
			{
				objSophis.Address = objMail.FromAddress;
				objSophis.Domain = objMail.FromDomain;
				tcpClient = objSophis.Connect(0);

				if (objSophis.BlackListed != "")
				{
					strReturn = "-ERR " + objMail.FromAddress + " is blacklisted: " + objSophis.BlackListed;
				}
				else if (!tcpClient.Connected)
				{
					strReturn = "-ERR No QuaveRo server could be reached for " + objMail.FromAddress;
				}
				else
				{
					NetworkStream ns = tcpClient.GetStream();
					StreamReader reader = new StreamReader(ns);
					StreamWriter sw = new StreamWriter(ns);
					sw.NewLine = "\r\n";
					sw.AutoFlush = true;
					sw.WriteLine("O" + objMail.MLKey + "|" + objMail.FromAddress + "|" + objMail.SMTPDate + "|" + objMail.Recips);

					strReturn = reader.ReadLine();
					if (strReturn == null)
					{
						strReturn = "-ERR The QuaveRo server closed the connection";
					}
					else if (strReturn.StartsWith("+OK "))
					{
						objMail.MLDatabaseKey = strReturn.Substring(4).Trim();
					}
				}
			}
			catch (Exception ex)
			{
				strReturn = "-ERR QuaveRo Processing Error: " + ex.Message;
				if (Globals.Logging)
					Globals.WriteLog("MLERROR: QuaveRo Processing Error: " + ex.Message);
			}
			finally
			{
				if (tcpClient != null)
					tcpClient.Close();
				objSophis.Close();
			}
			return strReturn;
		}
	}
}
