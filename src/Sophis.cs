/*
 * Finds the IP of a server for one address and connects to it over TCP port 6573. The IP comes
 * from a local encrypted cache file, from a central lookup service on port 6574, or from DNS names
 * built from Domain. Callers set Address and Domain first. Connect(0) with SophisFoundIn empty
 * starts the search: the cache falls back to the lookup, and the lookup may fall back to DNS. Each
 * source fills SophisIP1, SophisIP2 and SophisFoundIn, and sometimes WriteToCache. A failed
 * connect clears the IP that failed, then tries the second IP or, after a cache hit, asks the
 * lookup again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Microsoft.Win32;


namespace VELDEMEX
{
	public class Sophis : IDisposable
	{
		protected string strSophisIP1 = "";
		protected string strSophisIP2 = "";
		
		protected string strAddress = "";
		protected string strDomain = "";
		
		/// <summary>
		/// Holds "Cache", "Lookup", "DNS" or empty. Empty makes Connect(0) start with the cache,
		/// and the lookup and DNS steps read it so they do not call each other in a loop.
		/// </summary>
		protected string strSophisFoundIn = "";

		protected bool blnConnected = false;
		protected string strBlackListed = "";
		/// <summary>
		/// Holds an "ip|domain" entry found by the lookup or DNS, which is handed to
		/// Globals.AddToCache after a successful connect.
		/// </summary>
		protected string strWriteToCache = "";

		/// <summary>
		/// One client per instance; Connect returns it whether or not the connect worked, so
		/// callers must check Connected.
		/// </summary>
		private TcpClient MLSophis = new TcpClient();

		/// <summary>
		/// Only suppresses finalization; IDisposable.Dispose forwards here.
		/// </summary>
		public virtual void Close()
		{
			GC.SuppressFinalize(this); 
		}
		void IDisposable.Dispose()
		{
			this.Close();
		}

		public bool Connected
		{
			get {return blnConnected;}
			set {blnConnected = value;}
		}
		public string BlackListed
		{
			get {return strBlackListed;}
			set {strBlackListed = value;}
		}
		public string WriteToCache
		{
			get {return strWriteToCache;}
			set {strWriteToCache = value;}
		}
		public string Address
		{
			get {return strAddress;}
			set {strAddress = value;}
		}
		public string Domain
		{
			get {return strDomain;}
			set {strDomain = value;}
		}
		public string SophisIP1
		{
			get {return strSophisIP1;}
			set {strSophisIP1 = value;}
		}
		public string SophisIP2
		{
			get {return strSophisIP2;}
			set {strSophisIP2 = value;}
		}
		public string SophisFoundIn
		{
			get {return strSophisFoundIn;}
			set {strSophisFoundIn = value;}
		}
		
		public bool IsAlpha(string strToCheck) 
		{         
			System.Text.RegularExpressions.Regex objAlphaPattern = new System.Text.RegularExpressions.Regex("[^a-zA-Z]");
			return !objAlphaPattern.IsMatch(strToCheck);
		}
		public TcpClient Connect(int i)  //i = 0 check SophisIP1 or i = 1 use SophisIP2
		{
			int intPort = 6573; //Hard Coded Port for now
			if (i == 0 && SophisFoundIn == "") 
			{
				GetSophisIPFromCache();
			}
			// If neither IP is known after the cache and its fallbacks, no connect is tried and
			// Connected keeps its earlier value.
			if (SophisIP1 != "" || SophisIP2 != "") 
			{
				if (i == 0 && IsAlpha(SophisIP1)) 
				{
					SophisIP1 = Globals.GetIPAddress(SophisIP1);
				}
				// SophisIP1 is parsed only for the first attempt; the retry with i = 1 uses SophisIP2.
				IPAddress ipAddr = (i == 0) ? IPAddress.Parse(SophisIP1) : null;
				if (i == 1 && SophisIP2 != "") 
				{
					if (IsAlpha(SophisIP2)) 
					{
						SophisIP2 = Globals.GetIPAddress(SophisIP2);
					}
					ipAddr = IPAddress.Parse(SophisIP2);

				}

				try 
				{
					IPEndPoint ipEnd = new IPEndPoint(ipAddr, intPort);

					MLSophis.Connect(ipEnd);
					Connected = true;
					if (Globals.Logging) 
					{
						Globals.WriteLog("Sophis Connected to " + ipAddr.ToString());
					}
					// A cache hit does not set WriteToCache, so only lookup or DNS findings reach
					// the cache.
					if (WriteToCache != "") 
					{
						Globals.AddToCache(WriteToCache);
					}
				}
				catch (Exception)
				{
					// Set before any retry, so a retry that connects leaves Connected true.
					Connected = false;
					if (i == 0) 
					{
						SophisIP1 = "";
					} 
					else if (i == 1)
					{
						SophisIP2 = "";
					}
					// Example: IP1 fails and IP2 is set, so Connect(1) runs. If no second IP is
					// left and the IPs came from the cache, the lookup is asked instead. A lookup
					// that finds an IP sets SophisFoundIn to "Lookup", so the following Connect(0)
					// does not reread the cache.
					if (i == 0 && SophisIP2 != "") 
					{
						Connect(i + 1);
					} 
					else if (SophisFoundIn == "Cache") 
					{
						//Try Checking Lookups
						GetSophisIPFromLookup();
						// A blacklist reply from the lookup stops the retry.
						if (strBlackListed == "") 
						{
							Connect(0);
						}
					}
				}
			}
			return MLSophis;
		}
		public void GetSophisIPFromLookup() 
		{
			if (Globals.Logging) 
			{
				Globals.WriteLog("Checking Central Lookup");
			}			
			string ipAddress = Globals.GetIPAddress("central.quavero.example");
			string strReceive = "";
			bool blnBreak = false;
			int intPort = 6574;
			int intIsDomain = 0;
			try 
			{
				IPAddress ipAddr = IPAddress.Parse(ipAddress);
				IPEndPoint ipEnd = new IPEndPoint(ipAddr, intPort);
				TcpClient tcpClient = new TcpClient();
				tcpClient.Connect(ipEnd);

				NetworkStream ns = tcpClient.GetStream();
				StreamReader reader = new StreamReader(ns);
				StreamWriter sw = new StreamWriter(ns);
				sw.AutoFlush = true;  
				// The request is "A" plus the address. Replies are "+OK key:value" lines, read
				// until "-ERR" or "+ETX", and either of those is answered with QUIT.
				sw.WriteLine("A" + Address);

				try 
				{
					while (!blnBreak) 
					{				
						strReceive = reader.ReadLine();
						if (strReceive.StartsWith("+OK MLVSIP1:")) 
						{
							SophisIP1 = strReceive.Substring(strReceive.IndexOf(":") + 1);
						} 
						else if (strReceive.StartsWith("+OK MLVSIP2:")) 
						{
							SophisIP2 = strReceive.Substring(strReceive.IndexOf(":") + 1);
						} 
						else if (strReceive.StartsWith("+OK IsDomain:")) 
						{
							intIsDomain = Convert.ToInt32(strReceive.Substring(strReceive.IndexOf(":") + 1));
						} 
						else if (strReceive.StartsWith("+OK 360") || strReceive.StartsWith("+OK 365")) 
						{
							// The whole reply line is kept, and Connect only retries while
							// BlackListed is empty.
							BlackListed = strReceive;
						} 
						else if (strReceive.StartsWith("-ERR")) 
						{
							sw.WriteLine("QUIT");
							blnBreak = true;
						}
						else if(strReceive.StartsWith("+ETX")) {
							sw.WriteLine("QUIT");
							blnBreak = true;
						}
					}
				} 
				finally 
				{
					sw.Close();
					reader.Close();
					ns.Close();
				}
			} 
			catch 
			{
			}
			// Any failure in the exchange, the connect included, is dropped and keeps the fields
			// set so far. The IP fields are not cleared before the exchange, so values present
			// before the call also pass this test.
			if (SophisIP1 != "" || SophisIP2 != "") 
			{
				SophisFoundIn = "Lookup";
				if (intIsDomain == 1) 
				{
					WriteToCache = SophisIP1 + "|" + Address.Substring(Address.IndexOf("@") + 1);
				} 
				else 
				{
					WriteToCache = SophisIP1 + "|" + Address;
				}
				if (Globals.Logging) 
				{
					Globals.WriteLog("Sophis Found " + SophisIP1 + " in Lookup");
				}
				if (SophisIP1 != SophisIP2 && SophisIP2 != "") 
				{
					if (Globals.Logging) 
					{
						Globals.WriteLog("Sophis Found " + SophisIP2 + " in Lookup");
					}
				}
				// "DNS" here is a marker, not an address. SophisFoundIn is already "Lookup", so
				// the DNS step will not call back into the lookup if it finds nothing.
				if (SophisIP1 == "DNS") 
				{
					//No Server Found - Do DNS Check
					GetSophisIPFromDNS();
				}
			}
		}
		
		private void GetSophisIPFromCache() 
		{
			if (Globals.Logging) 
			{
				Globals.WriteLog("Sophis Checking Cache");
			}
			RegistryKey rkLocalMachine = Registry.LocalMachine;
			RegistryKey rkEmailMgrGlobal = rkLocalMachine.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
			// 1 means SophisIP1 is still open; after the first match it is 2, and every later
			// match overwrites SophisIP2.
			int intSophisFound = 1;
			StreamReader srCache = null;

			try 
			{
				// If InstallDir cannot be read, the exception is logged by the catch. A missing
				// file leaves both IPs empty, which leads to the lookup.
				string strPath = rkEmailMgrGlobal.GetValue("InstallDir").ToString() + "\\mllookup";
				string strReadLine = null;
				string strStoredIP = "";
				string strStoredDomain = "";

				if (File.Exists(strPath))
				{		
					FileStream fsRead = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.Read);

					srCache = new StreamReader(fsRead);
							
					while ((strReadLine = srCache.ReadLine()) != null)
					{		
						// Blank lines and lines starting with "#" are skipped.
						if (strReadLine != "" && strReadLine.Substring(0, 1) != "#") 
						{
							// A tab after the first character selects the tab layout with its own
							// salt; otherwise the line splits at the first space. A line with
							// neither separator throws in Substring, and the catch logs it and
							// ends the scan.
							if (strReadLine.IndexOf("\t") > 0) 
							{
								//Buggy .5 did not include space
								strStoredIP = strReadLine.Substring(0, strReadLine.IndexOf("\t")).Trim();
								strStoredDomain = strReadLine.Substring(strReadLine.IndexOf("\t")).Trim();
								strStoredIP = Globals.Decrypt(strStoredIP, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER_TAB", "MD5", 2, "IV_PLACEHOLDER16", 256);
								strStoredDomain = Globals.Decrypt(strStoredDomain, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER_TAB", "MD5", 2, "IV_PLACEHOLDER16", 256);
								
							}
							else 
							{
								//Catch < .5
								strStoredIP = strReadLine.Substring(0, strReadLine.IndexOf(" ")).Trim();
								strStoredDomain = strReadLine.Substring(strReadLine.IndexOf(" ")).Trim();
								strStoredIP = Globals.Decrypt(strStoredIP, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER_SPACE", "MD5", 2, "IV_PLACEHOLDER16", 256);
								strStoredDomain = Globals.Decrypt(strStoredDomain, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER_SPACE", "MD5", 2, "IV_PLACEHOLDER16", 256);

							}
							// An entry with "@" matches one recipient exactly, while one without
							// it matches the domain or a quavero, quavero1 to quavero3 host
							// under it.
							if (strStoredDomain.IndexOf("@") > 0) 
							{
								// Stored entries are compared as stored, while Address and Domain
								// are lowered, so only lowercase entries can match.
								if (strStoredDomain == Address.ToLower())
								{
									if (intSophisFound == 1) 
									{
										SophisIP1 = strStoredIP;
										intSophisFound += 1;
									} 
									else 
									{
										SophisIP2 = strStoredIP;
									}
								}
							} 
							else 
							{
								if (strStoredDomain == Domain.ToLower()) 
								{
									if (intSophisFound == 1) 
									{
										SophisIP1 = strStoredIP;
										intSophisFound += 1;
									} 
									else 
									{
										SophisIP2 = strStoredIP;
									}
								}
								else if (strStoredDomain == "quavero." + Domain.ToLower())
								{
									if (intSophisFound == 1) 
									{
										SophisIP1 = strStoredIP;
										intSophisFound += 1;
									} 
									else 
									{
										SophisIP2 = strStoredIP;
									}
								}
								else 
								{
									for (int i = 1; i < 4; i++) 
									{
										if (strStoredDomain == "quavero" + i.ToString() + "." + Domain.ToLower()) 
										{
											if (intSophisFound == 1) 
											{
												SophisIP1 = strStoredIP;
												intSophisFound += 1;
											} 
											else 
											{
												SophisIP2 = strStoredIP;
											}
										}
									}
								}
							}
						}
						// The scan stops once a second match has filled SophisIP2.
						if (SophisIP1 != "" && SophisIP2 != "") 
						{
							break;
						}
					}
					fsRead.Close();
					srCache.Close();
				}
			} 
			catch (Exception ex) 
			{
				if (Globals.Logging) 
				{	
					Globals.WriteLog("MLERROR: Checking Cashe: " + ex.Message);
				}
			}	
			finally 
			{
				// Closing the reader closes the file too.
				if (srCache != null) 
				{
					srCache.Close();
				}
				if (rkEmailMgrGlobal != null) 
				{
					rkEmailMgrGlobal.Close();
				}
				rkLocalMachine.Close();
			}

			// With no match, the lookup service is asked next.
			if (SophisIP1 == "" && SophisIP2 == "") 
			{
				GetSophisIPFromLookup();
			} 
			else 
			{
				SophisFoundIn = "Cache";
				if (Globals.Logging) 
				{
					Globals.WriteLog("Sophis Found " + SophisIP1 + " in Cache");
				}
				if (SophisIP1 != SophisIP2 && SophisIP2 != "") 
				{
					if (Globals.Logging) 
					{
						Globals.WriteLog("Sophis Found " + SophisIP2 + " in Cache");
					}
				}
			}
		}
		public void GetSophisIPFromDNS() 
		{
			if (Globals.Logging) 
			{
				Globals.WriteLog("Sophis Checking DNS");
			}
			string strSophisIP = "";
			string strDomainFound = "";

			try 
			{				
				// Tries the prefixed host first, then the numbered hosts 1 to 3, and stops at the
				// first that resolves; an empty result counts as not resolved.
				strSophisIP = Globals.GetIPAddress("quavero." + Domain);
				if (strSophisIP != "") 
				{
					strDomainFound = "quavero." + Domain;
				} 
				else 
				{
					for (int i = 1; i < 4; i++) 
					{
						strSophisIP = Globals.GetIPAddress("quavero" + i.ToString() + "." + Domain);
						if (strSophisIP != "") 
						{
							strDomainFound = "quavero" + i.ToString() + "." + Domain;
							break;
						}
					}
				}
				if (strSophisIP == "") 
				{
					// This host name marks "not found" below and is also used when resolution
					// throws.
					strSophisIP = "central.quavero.example";
				}
			} 
			catch 
			{
				strSophisIP = "central.quavero.example";
			}
			if (strSophisIP != "central.quavero.example") 
			{
				// Domain becomes the host that resolved, and that host is the name paired with the
				// IP in WriteToCache.
				Domain = strDomainFound;
				SophisIP1 = strSophisIP;
				WriteToCache = strSophisIP + "|" + strDomainFound;
				SophisFoundIn = "DNS";
				if (Globals.Logging) 
				{
					Globals.WriteLog("Sophis Found " + strSophisIP  + " in DNS");
				}
			} 
			else 
			{
				// Skipped when the IPs came from the lookup, which reached here through its "DNS"
				// marker and would otherwise be asked again.
				if (SophisFoundIn != "Lookup") 
				{
					GetSophisIPFromLookup();
				}
			}
		}
	}
}
