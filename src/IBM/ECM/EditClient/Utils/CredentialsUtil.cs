/*
 * Loads and stores a desktop's user name and password in the registry under BaseRegistryKey, using
 * a value name derived by hashing the navigator URL, the desktop id and, when present, the user
 * name. GetCredentials tries the SHA-256 value name first. If that leaves no password, it tries
 * the MD5 value name and then re-saves the credentials under the SHA-256 name through
 * SaveCredentials.
 */
using IBM.ECM.EditClient.XML;
using System;
using System.Security.Cryptography;
using System.Text;
using IBM.ECM.NavigatorNet.Util;
using IBM.ECM.EditClient.Utils;
using System.Reflection;
using log4net;


namespace IBM.ECM.EditClient.Utils
{
	public class CredentialsUtil
	{
		public const string BaseRegistryKey = @"Software\IBM\Content Navigator Edit";

		private static readonly ILog sLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Fills desktop.UserName and Password in place; when no stored entry is found, both keep
		/// their current values.
		/// </summary>
		public static void GetCredentials(DesktopINFO desktop)
		{
			string registryValKey;

			Credentials userCred = new Credentials(false);

			if (!string.IsNullOrEmpty(desktop.UserName))
			{
				registryValKey = getRegistryValueKey(desktop, desktop.UserName);
				if (userCred.GetRegistry(BaseRegistryKey, "Data", registryValKey))
				{
					desktop.UserName = userCred.UserName;
					desktop.Password = userCred.Password;
				}
			}
			else
			{
				//This check handle the case that only os credentials is used (no user name).
				registryValKey = getRegistryValueKey(desktop, null);
				if (userCred.GetRegistry(BaseRegistryKey, "Data", registryValKey))
				{
					desktop.UserName = userCred.UserName;
					desktop.Password = userCred.Password;
				}
			}

			//for backward compatibility
			if (string.IsNullOrEmpty(desktop.Password))
			{
				// Failures in this fallback path are swallowed. A TargetInvocationException is
				// only logged, and the desktop is left without a password.
				try
				{
					if (!string.IsNullOrEmpty(desktop.UserName))
					{
						registryValKey = getMD5RegistryValueKey(desktop, desktop.UserName);
						if (userCred.GetRegistry(BaseRegistryKey, "Data", registryValKey))
						{
							desktop.UserName = userCred.UserName;
							desktop.Password = userCred.Password;
						}
					}
					else
					{
						//This check handle the case that only os credentials is used (no user name).
						registryValKey = getMD5RegistryValueKey(desktop, null);
						if (userCred.GetRegistry(BaseRegistryKey, "Data", registryValKey))
						{
							desktop.UserName = userCred.UserName;
							desktop.Password = userCred.Password;
						}
					}

					// Moving the old credential from MD5 key to SHA256 key
					SaveCredentials(desktop);
				}
				catch (Exception e)
				{
					if (e is System.Reflection.TargetInvocationException)
					{
						// Two potential causes for the TargetInvocationException.
						// 1. User started edit client after enabling FIPS. User ran into FIPS credential conversion.  We prompt user to log in. 
						// 2. Registry entry is not valid.
						sLog.Debug("User started edit client after enabling FIPS. User ran into FIPS credential conversion. We prompted user to log in");
					}
				}
			}

		}

		/// <summary>
		/// Always writes under the SHA-256 value name, so the first lookup in GetCredentials finds
		/// the entry.
		/// </summary>
		public static void SaveCredentials(DesktopINFO desktop)
		{
			Credentials creds = new Credentials(false);
			creds.UserName = desktop.UserName;
			creds.Password = desktop.Password;
			string registryValKey = getRegistryValueKey(desktop, creds.UserName);
			creds.SetRegistry(BaseRegistryKey, "Data", registryValKey);
		}

		/// <summary>
		/// Concatenates the URL, desktop id and optional user name, hashes the ASCII bytes with
		/// SHA-256, and turns the 32 hash bytes into a string with the system default encoding.
		/// Non-ASCII characters become '?' before hashing.
		/// </summary>
		private static string getRegistryValueKey(DesktopINFO desktop, string username = null)
		{
			string t_username = username;
			string t_registryValKey;

			if (!string.IsNullOrEmpty(t_username))
				t_registryValKey = desktop.NavigatorURL + desktop.DesktopId + t_username;
			else
				t_registryValKey = desktop.NavigatorURL + desktop.DesktopId;

			byte[] r_asciiBytes = Encoding.ASCII.GetBytes(t_registryValKey);

			byte[] r_hashBytes;
			SHA256CryptoServiceProvider r_shaProvider = new SHA256CryptoServiceProvider();
			r_hashBytes = r_shaProvider.ComputeHash(r_asciiBytes);

			string r_hashString = Encoding.Default.GetString(r_hashBytes);
			return r_hashString;
		}

		/// <summary>
		/// Builds the same text as getRegistryValueKey but hashes it with the library's MD5 helper;
		/// it is used only for the fallback lookup in GetCredentials.
		/// </summary>
		private static string getMD5RegistryValueKey(DesktopINFO desktop, string username = null)
		{
			string t_username = username;
			string t_registryValKey;

			if (!string.IsNullOrEmpty(t_username))
				t_registryValKey = desktop.NavigatorURL + desktop.DesktopId + t_username;
			else
				t_registryValKey = desktop.NavigatorURL + desktop.DesktopId;

			string md5Key = NavigatorNet.Util.Crypt.CalculateMD5Hash(t_registryValKey);
			return md5Key;
		}
	}
}
