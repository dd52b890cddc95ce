/*
 * Drives the POP3 listener end to end as a mail client would. The account's upstream POP3 server
 * serves the test Maildir.
 */
using System;
using System.IO;
using Xunit;

namespace VELDEMEX.Tests
{
	[Collection("env")]
	public class POP3RelayTests
	{
		public POP3RelayTests(TestEnv env)
		{
		}

		[Fact]
		public void AccountFetchesAndDeletesMailThroughTheProxy()
		{
			// Both Maildir folders are emptied so that STAT and LIST count exactly the two
			// messages written here.
			foreach (string file in Directory.GetFiles(TestEnv.Maildir + "/new"))
				File.Delete(file);
			foreach (string file in Directory.GetFiles(TestEnv.Maildir + "/cur"))
				File.Delete(file);
			string[] messages = new string[2];
			for (int i = 0; i < 2; i++)
			{
				// A fresh Guid in each Subject makes every text unique, and CRLF line endings let
				// the RETR output be compared exactly.
				messages[i] = "From: <bob@example.org>\r\nSubject: " + Guid.NewGuid() + "\r\n\r\nBody " + i + "\r\n";
				File.WriteAllText(TestEnv.Maildir + "/new/" + i + "." + Guid.NewGuid().ToString("N") + ".test", messages[i]);
			}

			using (Conversation c = new Conversation(TestEnv.POP3Port))
			{
				Assert.Equal("+OK Welcome to the QuaveRo Authentication POP3 Server", c.Read());
				Assert.StartsWith("+OK", c.Send("USER " + TestEnv.Account));
				// no password from the client: the account's stored one is sent
				Assert.StartsWith("+OK", c.Send("PASS"));
				Assert.StartsWith("+OK 2 ", c.Send("STAT"));
				Assert.StartsWith("+OK", c.Send("LIST"));
				Assert.StartsWith("1 ", c.Read());
				Assert.StartsWith("2 ", c.Read());
				Assert.Equal(".", c.Read());

				string[] retrieved = new string[2];
				for (int i = 0; i < 2; i++)
				{
					Assert.StartsWith("+OK", c.Send("RETR " + (i + 1)));
					for (string line = c.Read(); line != "."; line = c.Read())
						retrieved[i] += line + "\r\n";
				}
				// Both sides are sorted because the test does not fix the order in which the
				// upstream server numbers the messages.
				Array.Sort(retrieved);
				Array.Sort(messages);
				Assert.Equal(messages, retrieved);

				// Under POP3 the deletion takes effect at QUIT, which leaves one message in the
				// Maildir.
				Assert.StartsWith("+OK", c.Send("DELE 1"));
				Assert.StartsWith("+OK", c.Send("QUIT"));
				// The processor closes the connection after relaying QUIT, so this read gets end
				// of stream.
				Assert.Null(c.Read());
			}
			Assert.Single(TestEnv.Messages());
		}

		[Fact]
		public void POPSocketReconnectsToTheSameServer()
		{
			POPSocket socket = new POPSocket("127.0.0.1", 1110);
			Assert.StartsWith("+OK", socket.RecvResponse());
			socket.ReConnect();
			Assert.StartsWith("+OK", socket.RecvResponse());
			socket.Close();
		}

		[Fact]
		public void UnknownAddressIsRefusedAndQuitStillWorks()
		{
			using (Conversation c = new Conversation(TestEnv.POP3Port))
			{
				c.Read();
				// A refused USER opens no upstream connection, so STAT gets a local -ERR and QUIT
				// gets the local goodbye.
				Assert.Equal("-ERR mallory@unknown.example is not setup in the QuaveRo Control Center", c.Send("USER mallory@unknown.example"));
				Assert.StartsWith("-ERR", c.Send("STAT"));
				Assert.StartsWith("+OK", c.Send("QUIT"));
			}
		}
	}
}
