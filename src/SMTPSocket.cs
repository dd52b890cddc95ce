namespace VELDEMEX
{
	/// <summary>
	/// Client of an account's SMTP server
	/// </summary>
	public class SMTPSocket : POPSocket
	{
		public SMTPSocket(string name, int port) : base(name, port)
		{
		}

		/// <summary>
		/// Reads a whole reply: its lines up to one whose fourth character is not '-'
		/// </summary>
		public string GetFullResponse()
		{
			string strLine = RecvResponse();
			string strResponse = strLine;

			while (strLine != null && strLine.Length > 3 && strLine[3] == '-')
			{
				strLine = RecvResponse();
				strResponse = strResponse + "\r\n" + strLine;
			}
			return strResponse;
		}
	}
}
