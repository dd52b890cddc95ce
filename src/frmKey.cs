/*
 * Builds its message in the Load handler from the Email, Key and From properties, so callers must
 * set these before showing the form. Key 1 gives the expired wording, From 1 adds a line about
 * unauthenticated sent mail, and every message ends with where to get and enter a new key.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VELDEMEX
{
	/// <summary>
	/// Tells the user that an account's QuaveRo key is not valid or has expired
	/// </summary>
	public class frmKey : Form
	{
		private string strEmail = "";
		private int intKey = 0;
		private int intFrom = 0;

		private Label lblMessage = new Label();
		private Button btnOK = new Button();

		public string Email
		{
			get {return strEmail;}
			set {strEmail = value;}
		}
		/// <summary>
		/// 0 key not valid, 1 key expired (as Globals.CheckExpired returns)
		/// </summary>
		public int Key
		{
			get {return intKey;}
			set {intKey = value;}
		}
		/// <summary>
		/// 1 when opened for mail being sent
		/// </summary>
		public int From
		{
			get {return intFrom;}
			set {intFrom = value;}
		}

		public frmKey()
		{
			this.Text = "QuaveRo Key";
			this.ClientSize = new Size(420, 190);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;

			lblMessage.Location = new Point(12, 12);
			lblMessage.Size = new Size(396, 130);

			btnOK.Text = "OK";
			btnOK.Location = new Point(333, 152);
			// When the form is shown with ShowDialog, this closes it with OK; AcceptButton below
			// makes Enter do the same.
			btnOK.DialogResult = DialogResult.OK;

			this.Controls.Add(lblMessage);
			this.Controls.Add(btnOK);
			this.AcceptButton = btnOK;
			this.Load += new EventHandler(frmKey_Load);
		}

		private void frmKey_Load(object sender, EventArgs e)
		{
			string strMessage;
			// Any value other than 1 gets the not-valid wording, including -1, which CheckExpired
			// returns for a valid key.
			if (Key == 1)
				strMessage = "The QuaveRo key for " + Email + " has expired.";
			else
				strMessage = "The QuaveRo key for " + Email + " is not valid.";

			if (From == 1)
				strMessage += "\n\nMail sent from " + Email + " is not being authenticated.";

			lblMessage.Text = strMessage + "\n\n" +
				"Please obtain a new key from the 'Lost QuaveRo Key' Option under the Help tab and update your key under 'Accounts'.";
		}
	}
}
