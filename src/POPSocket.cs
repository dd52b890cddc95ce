/*
 * Wraps one TCP connection to a line-based text server, port 110 unless another is given, and
 * offers two ways to write and one to read. SendCommand writes through a StreamWriter with CRLF
 * line ends, SendData writes raw bytes in the system default encoding with CRLF appended, and
 * RecvResponse reads one line. The constructor connects at once and stores host and port, so
 * ReConnect can reopen the same endpoint. Connect first closes the current client, stream, reader
 * and writer, so only one connection is held at a time.
 */
#region Imports
using System.Net.Sockets;
using System.Text;
using System.IO;
#endregion
namespace VELDEMEX
{
	public class POPSocket
	{
    #region Variables
    private TcpClient    client = null;
		private NetworkStream  stream = null;
		private StreamReader   reader = null;
    private StreamWriter   writer = null;
    private bool bConnected = false;
    private string resp = "";
    private string srv = "";
    private int pt = 110;
    public bool Connected
    {
      get { return this.bConnected; }
      set { this.bConnected = value; }
    }  
    #endregion
    #region Code Region
    #region constructors
    public POPSocket(string name, int port)
		{
			client = new TcpClient(name, port);
			stream = client.GetStream();
			reader = new StreamReader(stream);
			writer = new StreamWriter(stream);
			// SMTP-style servers expect CRLF, while WriteLine would otherwise use the platform
			// default.
			writer.NewLine = "\r\n";
			
			srv = name;
			pt  = port;
			
			Connected = true;
    }
    #endregion
    #region Connection Code
    public void SendData(string strData)
    {
      byte[] data = Encoding.Default.GetBytes(strData + "\r\n");
      stream.Write(data, 0, data.Length);
      stream.Flush();
    }
    public void SendCommand(string cmd)
		{
			writer.WriteLine(cmd);
			writer.Flush();
    }
    
    public string RecvResponse()
		{
			// ReadLine returns null once the server has closed the stream; the line is also kept
			// in resp.
			resp = reader.ReadLine();

      return resp;
    }
    private bool IsNumber(char c)
    {
      if ((c >= '0') && (c <= '9'))
        return true;
      else
        return false;
    }
    public void Close()
		{
			client.Close();
			stream.Close();
			reader.Close();
			writer.Close();
    }
    
    public void ReConnect()
    {
      this.Connect(this.srv, this.pt);
    }
		public void Connect(string host, int port)
    {
      // Close runs on the objects the constructor always creates, so the old connection is dropped
      // before the new one opens.
      this.Close();
      this.client = new TcpClient();
      this.client.Connect(host, port);
      this.stream = this.client.GetStream();
      this.reader = new StreamReader(stream);
      this.writer = new StreamWriter(stream);
      this.writer.NewLine = "\r\n";
      this.srv = host;
      this.pt = port;
      this.Connected = true;
    }
    #endregion
    #endregion
  }
}
