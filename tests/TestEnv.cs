/*
 * Builds the one environment that the test classes share through the "env" collection. It holds a
 * temporary root with the registry and InstallDir, the Global key, and two accounts whose mail
 * servers are on the local machine at ports 2525 and 1110. It also runs SMTP and POP3 listeners on
 * ports 10025 and 10110. The helpers read what the code under test leaves behind: the Sent
 * counter, mllog.txt, the Maildir messages and open dialogs. Conversation is the client side used
 * against the listeners, and Dispose stops the listeners and removes the root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace VELDEMEX.Tests
{
	/// <summary>
	/// One registry (a temporary MONO_REGISTRY_PATH), InstallDir and pair of listeners for all
	/// tests, which run one at a time. The stand-ins of stubs/start.sh serve the accounts.
	/// </summary>
	public class TestEnv : IDisposable
	{
		public const int SMTPPort = 10025;
		public const int POP3Port = 10110;
		public const string Maildir = "/tmp/quavero-stubs/mail";
		public const string Account = "alice@account.example";
		public const string ExpiredAccount = "bob@account.example";

		/// <summary>
		/// A Guid in the name keeps each fixture's files apart from those of earlier runs.
		/// </summary>
		private readonly string Root = Path.Combine(Path.GetTempPath(), "quavero-tests-" + Guid.NewGuid().ToString("N"));
		public readonly string InstallDir;
		private readonly SMTPListener smtpListener = new SMTPListener(IPAddress.Loopback, SMTPPort);
		private readonly POP3Listener pop3Listener = new POP3Listener(IPAddress.Loopback, POP3Port);

		public TestEnv()
		{
			// Mono keeps its registry under MONO_REGISTRY_PATH, so the variable is set before the
			// keys below are written.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
			InstallDir = Path.Combine(Root, "install");
			Directory.CreateDirectory(InstallDir);

			AddGlobal();
			AddAccount(Account, "not a key");
			// The first account's key is unreadable, so CheckExpired gives 0. The second account's
			// key encrypts its own address with a past date, so CheckExpired gives 1.
			AddAccount(ExpiredAccount, Key(ExpiredAccount + "|2020-01-01"));

			// Logging is switched on so that tests can read mllog.txt.
			Globals.Logging = true;
			smtpListener.Start();
			pop3Listener.Start();
			Assert.True(smtpListener.Started && pop3Listener.Started);
		}

		/// <summary>
		/// This is public so that a test which deletes the Global key can restore it.
		/// </summary>
		public void AddGlobal()
		{
			RegistryKey global = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
			global.SetValue("InstallDir", InstallDir);
			global.SetValue("Logging", "True");
			global.Close();
		}

		private static void AddAccount(string email, string key)
		{
			RegistryKey account = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + email);
			// Both accounts log in upstream with the same user name and password; only the address
			// and the key differ.
			account.SetValue("UserName", "alice");
			account.SetValue("YourName", "Alice");
			// The password is stored encrypted with Key, and DecryptPassword reverses it.
			account.SetValue("Password", Key("secret"));
			account.SetValue("SMTP", "127.0.0.1");
			account.SetValue("SMTPPort", 2525);
			account.SetValue("POP3", "127.0.0.1");
			account.SetValue("POP3Port", 1110);
			account.SetValue("MLKey", key);
			account.Close();
		}

		/// <summary>
		/// Encrypts as an account's Password and key are stored
		/// </summary>
		public static string Key(string text)
		{
			return Globals.Encrypt(text, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "MD5", 2, "INIT_VECTOR_0000", 256);
		}

		public static int Sent(string email)
		{
			RegistryKey account = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + email);
			// A missing Sent value is null, which Convert.ToInt32 turns into 0.
			return Convert.ToInt32(account.GetValue("Sent"));
		}

		public string Log()
		{
			return File.ReadAllText(Path.Combine(InstallDir, "mllog.txt"));
		}

		/// <summary>
		/// The texts of the messages in the stand-ins' Maildir
		/// </summary>
		public static string[] Messages()
		{
			// Maildir keeps delivered mail in new and mail a POP3 server has already seen in cur,
			// so both folders are read.
			return Directory.GetFiles(Maildir + "/new").Concat(Directory.GetFiles(Maildir + "/cur")).Select(File.ReadAllText).ToArray();
		}

		public static Form OpenForm(string text)
		{
			try
			{
				// Enumerating OpenForms throws InvalidOperationException when another thread opens
				// or closes a form at the same time. Null then just means the caller should try
				// again.
				return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == text && f.Visible);
			}
			catch (InvalidOperationException)
			{
				return null;
			}
		}

		/// <summary>
		/// Waits for a dialog that a connection thread opens, then closes it on that thread
		/// </summary>
		public static Form CloseForm(string text)
		{
			// 300 tries 100 ms apart give a dialog up to 30 seconds to appear.
			for (int i = 0; i < 300; i++)
			{
				Form form = OpenForm(text);
				if (form != null)
				{
					// Invoke runs Close on the thread that created the form, as Windows Forms
					// requires.
					form.Invoke((MethodInvoker)form.Close);
					return form;
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException(text + " did not open");
		}

		public void Dispose()
		{
			smtpListener.Stop();
			pop3Listener.Stop();
			Directory.Delete(Root, true);
		}
	}

	/// <summary>
	/// xUnit builds one TestEnv for all classes in this collection and runs their tests one at a
	/// time.
	/// </summary>
	[CollectionDefinition("env")]
	public class EnvCollection : ICollectionFixture<TestEnv>
	{
	}

	/// <summary>
	/// A client's side of an SMTP or POP3 conversation
	/// </summary>
	public class Conversation : IDisposable
	{
		private readonly TcpClient client;
		private readonly StreamReader reader;
		private readonly StreamWriter writer;

		public Conversation(int port)
		{
			client = new TcpClient("127.0.0.1", port);
			// A 30-second receive timeout makes a missing reply fail the read instead of hanging
			// the test.
			client.ReceiveTimeout = 30000;
			reader = new StreamReader(client.GetStream());
			writer = new StreamWriter(client.GetStream());
			writer.NewLine = "\r\n";
			writer.AutoFlush = true;
		}

		public string Read()
		{
			return reader.ReadLine();
		}

		public void Write(params string[] lines)
		{
			foreach (string line in lines)
				writer.WriteLine(line);
		}

		/// <summary>
		/// Only the first line of the reply is read, so multi-line replies need further Read calls.
		/// </summary>
		public string Send(string line)
		{
			Write(line);
			return Read();
		}

		public void Dispose()
		{
			client.Close();
		}
	}
}
