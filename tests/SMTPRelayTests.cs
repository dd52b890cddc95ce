/*
 * Drives the SMTP listener as a mail client would and checks where the results land: messages in
 * the Maildir, the account's Sent counter, the listener's log, and the dialogs it opens on its
 * connection threads. SendMail runs one whole transaction up to the reply to ".", so each test
 * adds only what differs. Each message gets a Guid subject so that it can be found among messages
 * left by other tests.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VELDEMEX.Tests
{
	[Collection("env")]
	public class SMTPRelayTests
	{
		private readonly TestEnv env;

		public SMTPRelayTests(TestEnv env)
		{
			this.env = env;
		}

		/// <summary>
		/// Sends one message from the account through SMTPListener and returns the reply to "."
		/// </summary>
		private static string SendMail(Conversation c, string from, string subject)
		{
			Assert.StartsWith("220 ", c.Read());
			Assert.StartsWith("250 ", c.Send("EHLO client"));
			// the stand-in refuses MAIL until the relay has logged in with the stored user and password
			Assert.Equal("250 OK", c.Send("MAIL FROM:<" + from + ">"));
			Assert.StartsWith("250", c.Send("RCPT TO:<carol@example.org>"));
			Assert.StartsWith("354", c.Send("DATA"));
			c.Write("From: <" + from + ">", "To: <carol@example.org>", "Subject: " + subject, "", "Body of " + subject);
			// The "." line ends DATA, and its reply tells whether the message was taken.
			return c.Send(".");
		}

		[Fact]
		public void AccountSendsTwoMessagesThroughTheUpstream()
		{
			// Sent is read first because the registry is shared and earlier tests may already have
			// raised it.
			int sent = TestEnv.Sent(TestEnv.Account);
			string subject = Guid.NewGuid().ToString();

			for (int i = 0; i < 2; i++)
			{
				using (Conversation c = new Conversation(TestEnv.SMTPPort))
				{
					Assert.Equal("250 OK", SendMail(c, TestEnv.Account, subject + i));
					Assert.Equal("221 Bye", c.Send("QUIT"));
				}
				// A "QuaveRo Key" dialog opens after each message from this account, whose stored
				// key is unreadable. The dialog is closed before the next round.
				TestEnv.CloseForm("QuaveRo Key");
			}

			for (int i = 0; i < 2; i++)
			{
				string message = TestEnv.Messages().Single(m => m.Contains("Subject: " + subject + i));
				Assert.Contains("To: <carol@example.org>", message);
				Assert.Contains("Body of " + subject + i, message);
			}
			// Each relayed message adds one to the account's Sent value.
			Assert.Equal(sent + 2, TestEnv.Sent(TestEnv.Account));
		}

		[Fact]
		public void AccountSendsASecondMessageOnTheSameConnection()
		{
			string subject = Guid.NewGuid().ToString();

			using (Conversation c = new Conversation(TestEnv.SMTPPort))
			{
				Assert.Equal("250 OK", SendMail(c, TestEnv.Account, subject));
				// A second transaction follows on the same connection without reconnecting.
				Assert.Equal("250 OK", c.Send("MAIL FROM:<" + TestEnv.Account + ">"));
				Assert.StartsWith("250", c.Send("RCPT TO:<carol@example.org>"));
				Assert.StartsWith("354", c.Send("DATA"));
				c.Write("Subject: " + subject + " again", "", "Body");
				Assert.Equal("250 OK", c.Send("."));
				Assert.Equal("221 Bye", c.Send("QUIT"));
			}
			TestEnv.CloseForm("QuaveRo Key");
			Assert.Single(TestEnv.Messages(), m => m.Contains("Subject: " + subject + " again"));
		}

		[Fact]
		public void ClientLogsInWithAuthLogin()
		{
			using (Conversation c = new Conversation(TestEnv.SMTPPort))
			{
				c.Read();
				c.Send("EHLO client");
				// AUTH LOGIN gets two 334 prompts, and the Base64 user name and password are then
				// accepted with 235.
				Assert.Equal("334 VXNlcm5hbWU6", c.Send("AUTH LOGIN"));
				Assert.Equal("334 UGFzc3dvcmQ6", c.Send(Convert.ToBase64String(Encoding.ASCII.GetBytes("alice"))));
				Assert.StartsWith("235 ", c.Send(Convert.ToBase64String(Encoding.ASCII.GetBytes("secret"))));
				Assert.StartsWith("221 ", c.Send("QUIT"));
			}
		}

		[Fact]
		public void UnknownSenderIsAnsweredButNotSent()
		{
			string subject = Guid.NewGuid().ToString();

			using (Conversation c = new Conversation(TestEnv.SMTPPort))
			{
				Assert.StartsWith("220 ", c.Read());
				Assert.StartsWith("250 ", c.Send("EHLO client"));
				// Every command is still answered with 250 and DATA with 354, so the client sees
				// no refusal until the 221 that follows ".".
				Assert.Equal("250 OK", c.Send("MAIL FROM:<mallory@unknown.example>"));
				Assert.Equal("250 OK", c.Send("RCPT TO:<carol@example.org>"));
				Assert.StartsWith("354", c.Send("DATA"));
				c.Write("Subject: " + subject, "", "line one");
				Assert.StartsWith("221", c.Send("."));
			}
			TestEnv.CloseForm("Missing Account/Trojan Warning");

			// The message never reaches the Maildir, but Logging is on, so its header and body
			// lines can be found in mllog.txt.
			Assert.DoesNotContain(TestEnv.Messages(), m => m.Contains(subject));
			Assert.Contains("Subject: " + subject, env.Log());
			Assert.Contains("line one", env.Log());
		}

		[Fact]
		public void ExpiredKeyOpensKeyFormAfterTheMailWentOut()
		{
			string subject = Guid.NewGuid().ToString();

			using (Conversation c = new Conversation(TestEnv.SMTPPort))
			{
				Assert.Equal("250 OK", SendMail(c, TestEnv.ExpiredAccount, subject));
				// The dialog is not open yet while the connection is still up; it appears only
				// after QUIT.
				Assert.Null(TestEnv.OpenForm("QuaveRo Key"));
				Assert.Equal("221 Bye", c.Send("QUIT"));
				Assert.Null(c.Read());
			}
			frmKey form = (frmKey)TestEnv.CloseForm("QuaveRo Key");
			Assert.Equal(TestEnv.ExpiredAccount, form.Email);
			// Key holds the CheckExpired result, where 1 means expired.
			Assert.Equal(1, form.Key);
			Assert.Contains(form.Controls.Cast<Control>(), l => l.Text.Contains("has expired") && l.Text.Contains("is not being authenticated"));

			string message = TestEnv.Messages().Single(m => m.Contains(subject));
			// An expired key leaves the message without the X-ML1 header and without the
			// authenticity text.
			Assert.DoesNotContain("X-ML1", message);
			Assert.DoesNotContain("verified as authentic", message);
		}

		[Fact]
		public void CheckExpiredRefusesEmptyUnreadableForeignAndExpiredKeys()
		{
			string email = "dave@account.example";

			Assert.Equal(0, Globals.CheckExpired("", email));
			Assert.Equal(0, Globals.CheckExpired("not a key", email));
			// The right address with a date that cannot be parsed is refused in the same way as a
			// key for another address.
			Assert.Equal(0, Globals.CheckExpired(TestEnv.Key(email + "|not a date"), email));
			Assert.Equal(0, Globals.CheckExpired(TestEnv.Key("erin@account.example|2020-01-01"), email));
			// The address part is compared without regard to case, and a past date gives 1.
			Assert.Equal(1, Globals.CheckExpired(TestEnv.Key(email.ToUpper() + "|2020-01-01"), email));
		}
	}
}
