using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VELDEMEX
{
	/// <summary>
	/// Shared settings and helpers of the listeners, processors and lookups.
	/// </summary>
	public static class Globals
	{
		public static bool Logging = false;

		private static readonly object fileLock = new object();

		/// <summary>
		/// Appends one time-stamped line to mllog.txt in InstallDir. Connection threads write at
		/// once, so the file is written under a lock; a failure to write is swallowed.
		/// </summary>
		public static void WriteLog(string strText)
		{
			try
			{
				lock (fileLock)
				{
					File.AppendAllText(GetInstallDir() + "\\mllog.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strText + "\r\n");
				}
			}
			catch
			{
			}
		}

		private static string GetInstallDir()
		{
			RegistryKey rk = Registry.LocalMachine;
			RegistryKey rkSubkey = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
			string strInstallDir = rkSubkey.GetValue("InstallDir").ToString();
			rkSubkey.Close();
			rk.Close();
			return strInstallDir;
		}

		private static ICryptoTransform GetTransform(bool blnEncrypt, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
		{
			PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(saltValue), hashAlgorithm, passwordIterations);
			RijndaelManaged symmetricKey = new RijndaelManaged();
			symmetricKey.Mode = CipherMode.CBC;
			byte[] keyBytes = password.GetBytes(keySize / 8);
			byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);

			if (blnEncrypt)
				return symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
			return symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
		}

		/// <summary>
		/// Rijndael (CBC) encryption of UTF-8 text, returned as Base64
		/// </summary>
		public static string Encrypt(string plainText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
		{
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
			ICryptoTransform encryptor = GetTransform(true, passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize);
			return Convert.ToBase64String(encryptor.TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length));
		}

		/// <summary>
		/// Reverses Encrypt. Text that is not such cipher text throws; the callers catch.
		/// </summary>
		public static string Decrypt(string cipherText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
		{
			byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
			ICryptoTransform decryptor = GetTransform(false, passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize);
			return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherTextBytes, 0, cipherTextBytes.Length));
		}

		/// <summary>
		/// Decrypts an account's stored Password
		/// </summary>
		public static string DecryptPassword(string strPassword)
		{
			return Decrypt(strPassword, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "MD5", 2, "INIT_VECTOR_0000", 256);
		}

		/// <summary>
		/// Checks an account's QuaveRo key: -1 valid, 0 empty, unreadable or for another address,
		/// 1 expired
		/// </summary>
		public static int CheckExpired(string strKey, string strEmail)
		{
			string strValue = "";
			try
			{
				strValue = Decrypt(strKey, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "MD5", 2, "INIT_VECTOR_0000", 256);
			}
			catch (Exception)
			{
				return 0;
			}

			if (strValue.IndexOf("|") < 0 || strValue.Substring(0, strValue.IndexOf("|")).ToLower() != strEmail.ToLower())
				return 0;

			DateTime dtExpires;
			if (!DateTime.TryParseExact(strValue.Substring(strValue.IndexOf("|") + 1), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out dtExpires))
				return 0;

			if (dtExpires < DateTime.Today)
				return 1;

			return -1;
		}

		public static bool IsIpAddress(string strValue)
		{
			string[] strParts = strValue.Split('.');
			if (strParts.Length != 4)
				return false;

			foreach (string strPart in strParts)
			{
				if (strPart == "" || strPart.Length > 3 || !IsNumeric(strPart) || Convert.ToInt32(strPart) > 255)
					return false;
			}
			return true;
		}

		public static bool IsLocalIP(string strIP)
		{
			string[] strParts = strIP.Trim().Split('.');
			if (strParts[0] == "127" || strParts[0] == "10")
				return true;
			if (strParts.Length > 1 && strParts[0] == "192" && strParts[1] == "168")
				return true;
			if (strParts.Length > 1 && strParts[0] == "172" && IsNumeric(strParts[1]) && strParts[1].Length < 4)
				return Convert.ToInt32(strParts[1]) >= 16 && Convert.ToInt32(strParts[1]) <= 31;
			return false;
		}

		public static bool IsNumeric(string strValue)
		{
			if (strValue == "")
				return false;

			foreach (char c in strValue)
			{
				if (c < '0' || c > '9')
					return false;
			}
			return true;
		}

		/// <summary>
		/// The first IPv4 address of a host name, or "" when it does not resolve
		/// </summary>
		public static string GetIPAddress(string strHost)
		{
			try
			{
				foreach (IPAddress ipAddr in Dns.GetHostAddresses(strHost))
				{
					if (ipAddr.AddressFamily == AddressFamily.InterNetwork)
						return ipAddr.ToString();
				}
			}
			catch (Exception)
			{
			}
			return "";
		}

		/// <summary>
		/// Adds an "address|name" entry to the Sophis cache (mllookup) as a tab line
		/// </summary>
		public static void AddToCache(string strEntry)
		{
			string strIP = strEntry.Substring(0, strEntry.IndexOf("|"));
			string strName = strEntry.Substring(strEntry.IndexOf("|") + 1).ToLower();

			lock (fileLock)
			{
				File.AppendAllText(GetInstallDir() + "\\mllookup",
					Encrypt(strIP, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER_TAB", "MD5", 2, "IV_PLACEHOLDER16", 256) + "\t" +
					Encrypt(strName, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER_TAB", "MD5", 2, "IV_PLACEHOLDER16", 256) + "\r\n");
			}
		}
	}
}
