using System;
using Microsoft.Win32;

namespace Utils
{
	/// <summary>Reply codes of the activation server ("errN").</summary>
	public enum ServerRC
	{
		idErrSerialBlocked = 1,
		idErrPaymentNotReceived = 2,
		idErrActLimitExceeded = 3,
		idErrUnexpInputDataFmt = 4,
		idErrUnknownErr = 5,
		idErrUnexpDBErr = 6,
	}

	/// <summary>
	/// Client side of the product activation: the serial and activation key kept in the registry
	/// (HKLM or HKCU \Software\zenbeZo\&lt;product&gt;), the activation server's URL and the user agent sent to it.
	/// Serials and activation keys are checked by the vendor's algorithm, which is not part of this code base:
	/// here no serial validates and no key checks as valid, so nothing is ever activated without the real server and algorithm.
	/// </summary>
	public class Activation
	{
		protected const string VendorKey = @"Software\zenbeZo";
		const string ServerUrl = "https://activation.product-site.example/activate";

		protected string productName;
		protected readonly int versionMajor;
		protected readonly int versionMinor;
		protected bool forAllUsers;
		protected readonly bool newRegkeyFormat;
		protected XmlLogger log;

		/// <summary>Data decoded from a valid serial.</summary>
		public class UserData
		{
			public uint u32;
			public UserResourceShareMode Activation => (UserResourceShareMode)((u32 >> 12) & 0xF);
			public UserResourceShareMode Settings => (UserResourceShareMode)((u32 >> 8) & 0xF);
			public bool IsValid() => Enum.IsDefined(typeof(UserResourceShareMode), Activation) && Enum.IsDefined(typeof(UserResourceShareMode), Settings);
		}

		protected Activation(string productName, int versionMajor, int versionMinor, bool forAllUsers, bool newRegkeyFormat)
		{
			this.productName = productName;
			this.versionMajor = versionMajor;
			this.versionMinor = versionMinor;
			this.forAllUsers = forAllUsers;
			this.newRegkeyFormat = newRegkeyFormat;
		}

		/// <summary>Registry key of the product: HKLM for all users, else HKCU; with the version in the new format.</summary>
		protected string RegKeyPath => (forAllUsers ? Registry.LocalMachine.Name : Registry.CurrentUser.Name) + "\\" + VendorKey + "\\" + productName
			+ (newRegkeyFormat ? $"\\{versionMajor}.{versionMinor}" : "");

		/// <summary>User agent sent to the product's servers: "Name/1.0.build (edition; flags; serial; locale)".</summary>
		public static string GetUserAgent(string appName, int versionMajor, int versionMinor, string build, string edition = "f", int flags = 0, string serial = null, string locale = null)
			=> $"{appName}/{versionMajor}.{versionMinor}.{build} ({edition}; {flags}; {serial ?? ""}; {locale ?? System.Globalization.CultureInfo.CurrentUICulture.Name})";

		/// <summary>The serial stored by the installer (HKLM ...\&lt;product&gt; Serial); "" if none. maxGroups: the serial's number of dash-separated groups kept.</summary>
		public string GetSerial(int maxGroups)
		{
			string s = null;
			try { s = Registry.GetValue(Registry.LocalMachine.Name + "\\" + VendorKey + "\\" + productName, "Serial", null) as string; }
			catch { }
			if (s.IsNullOrEmpty())
				return "";
			var groups = s.Trim().Split('-');
			return string.Join("-", groups, 0, Math.Min(groups.Length, maxGroups));
		}

		/// <summary>Checks the serial and decodes its data. No serial validates here (the vendor's check is not available).</summary>
		public bool ValidateSerial(string serial, out uint u32)
		{
			u32 = 0;
			log?.Warning("Serial number check is not available in this build");
			return false;
		}

		/// <summary>Checks an activation key from the server against the serial. Never valid here (the vendor's check is not available).</summary>
		public RC Check(string activationKey, int maxGroups)
		{
			return RC.AppActivationFailed;
		}

		/// <summary>URL of the activation request for the stored serial.</summary>
		public string GetUrl() => $"{ServerUrl}?product={Uri.EscapeDataString(productName)}&ver={versionMajor}.{versionMinor}&serial={Uri.EscapeDataString(GetSerial(6))}";

		/// <summary>Stores the activation key under the product key (HKLM or HKCU as forAllUsers says).</summary>
		public bool SaveActivationKeyToRegistry(string key)
		{
			try
			{
				Registry.SetValue(RegKeyPath, "ActivationKey", key);
				return true;
			}
			catch (Exception ex)
			{
				log?.Error("Can't write the activation key: " + ex.Message);
				return false;
			}
		}

		/// <summary>Tells the activation server to release this installation's activation and removes the stored key. reply: the server's answer.</summary>
		public bool TryToRevokeRegistration(string userAgent, out string reply)
		{
			bool ok = new WebClientEx().GetFile(out reply, GetUrl() + "&action=revoke", userAgent) && reply != null && reply.StartsWith("OK");
			if (ok)
			{
				try
				{
					using (var root = RegistryKey.OpenBaseKey(forAllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Default))
					using (var k = root.OpenSubKey(RegKeyPath.Substring(RegKeyPath.IndexOf('\\') + 1), true))
						k?.DeleteValue("ActivationKey", false);
				}
				catch { }
			}
			return ok;
		}
	}
}
