/*
 * Checks Sophis connections, QuaveRo.ProcessOutgoingMail and MLMail.IsListed against the shared
 * TestEnv registry and InstallDir. The expected results depend on what the lookup, DNS and QuaveRo
 * servers answer for the example domains used here.
 */
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace VELDEMEX.Tests
{
	[Collection("env")]
	public class QuaveRoTests
	{
		private readonly TestEnv env;

		public QuaveRoTests(TestEnv env)
		{
			this.env = env;
		}

		/// <summary>
		/// Sets Address, and sets Domain to the text after "@", before calling Connect(0). The
		/// client is handed back so that each test can close it.
		/// </summary>
		private static Sophis Connect(string address, out TcpClient client)
		{
			Sophis sophis = new Sophis();
			sophis.Address = address;
			sophis.Domain = address.Substring(address.IndexOf("@") + 1);
			client = sophis.Connect(0);
			return sophis;
		}

		[Fact]
		public void SophisCachesTheServerThatTheLookupGave()
		{
			TcpClient client;
			Sophis sophis = Connect("cache@lookup.example", out client);
			Assert.True(client.Connected && sophis.Connected);
			Assert.Equal("Lookup", sophis.SophisFoundIn);
			Assert.Equal("127.0.0.1", sophis.SophisIP1);
			client.Close();

			// The second connect for the same address relies on the first one having written its
			// server to the mllookup cache in InstallDir.
			sophis = Connect("cache@lookup.example", out client);
			Assert.True(client.Connected);
			Assert.Equal("Cache", sophis.SophisFoundIn);
			client.Close();
		}

		[Fact]
		public void SophisFallsBackToDNSForAnAddressTheLookupDoesNotKnow()
		{
			TcpClient client;
			Sophis sophis = Connect("frank@dns.example", out client);
			Assert.True(client.Connected);
			Assert.Equal("DNS", sophis.SophisFoundIn);
			// After the DNS fallback, Domain holds the looked-up name with "quavero." in front.
			Assert.Equal("quavero.dns.example", sophis.Domain);
			client.Close();
		}

		[Fact]
		public void SophisReachesTheSecondServerWhenTheFirstIsDown()
		{
			TcpClient client;
			Sophis sophis = Connect("two@lookup.example", out client);
			Assert.True(client.Connected);
			Assert.True(sophis.Connected);
			// The connection succeeds, and the second server address is filled in.
			Assert.Equal("127.0.0.1", sophis.SophisIP2);
			client.Close();
		}

		[Fact]
		public void ProcessOutgoingMailReturnsTheServersAnswerOrAnError()
		{
			MLMail mail = new MLMail();
			mail.EmailAddress = TestEnv.Account;
			mail.SetUserVariables(mail);
			mail.FromAddress = TestEnv.Account;
			mail.FromDomain = "account.example";
			mail.Recips = "carol@example.org,";
			// MLDatabaseKey keeps its earlier value, because only an answer starting "+OK "
			// replaces it.
			Assert.StartsWith("-ERR 622", new QuaveRo(mail).ProcessOutgoingMail());
			Assert.Equal("0", mail.MLDatabaseKey);

			mail.FromAddress = "grace@blocked.example";
			mail.FromDomain = "blocked.example";
			string answer = new QuaveRo(mail).ProcessOutgoingMail();
			Assert.StartsWith("-ERR", answer);
			Assert.Contains("360 Blacklisted", answer);

			mail.FromAddress = "heidi@nowhere.invalid";
			mail.FromDomain = "nowhere.invalid";
			Assert.StartsWith("-ERR", new QuaveRo(mail).ProcessOutgoingMail());

			// with no Global key there is no cache to read, and the lookup is asked
			mail.FromAddress = TestEnv.Account;
			mail.FromDomain = "account.example";
			// Every test shares the Global key, so the finally block restores it with AddGlobal
			// whatever the assertion does.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\QuaveRo\Control Center\Global");
			try
			{
				Assert.StartsWith("-ERR 622", new QuaveRo(mail).ProcessOutgoingMail());
			}
			finally
			{
				env.AddGlobal();
			}
		}

		[Fact]
		public void IsListedFindsWhiteAndBlackEntriesByAddressDomainAndIP()
		{
			// The rows mix a comment, a row with no separator, a space-separated row and
			// tab-separated rows, covering addresses, domains and IPs.
			File.WriteAllLines(Path.Combine(env.InstallDir, "mllist.ini"), new string[] {
				"# white and black list",
				"a-line-with-no-separator",
				"ivan@white.example\twhite",
				"white.example white",
				"203.0.113.5\twhite",
				"192.168.1.5\twhite",
				"#judy@black.example\twhite",
				"judy@black.example\tblack",
				"black.example\tblack",
				"198.51.100.7\tblack" });
			MLMail mail = new MLMail();

			Assert.True(mail.IsListed("IVAN@white.example", "", "white"));
			// No row names this address, so it can only be found through the domain row.
			Assert.True(mail.IsListed("kim@white.example", "", "white"));
			Assert.True(mail.IsListed("kim@other.example", "203.0.113.5", "white"));
			// The second argument is a comma-separated list of IPs, and one listed IP is enough.
			Assert.True(mail.IsListed("kim@other.example", "192.168.1.5,198.51.100.9", "white"));
			// The white row for this address starts with "#" and does not count.
			Assert.False(mail.IsListed("judy@black.example", "", "white"));
			Assert.True(mail.IsListed("judy@black.example", "", "black"));
			Assert.True(mail.IsListed("leo@black.example", "", "black"));
			Assert.True(mail.IsListed("kim@other.example", "10.0.0.1,198.51.100.7", "black"));
			// IPs are matched whole: a listed IP does not match a longer one that begins with it.
			Assert.False(mail.IsListed("kim@other.example", "198.51.100.70", "black"));
			Assert.False(mail.IsListed("kim@other.example", "198.51.100.9", "white"));
			Assert.False(mail.IsListed("kim@other.example", "198.51.100.9", "black"));
		}
	}
}
