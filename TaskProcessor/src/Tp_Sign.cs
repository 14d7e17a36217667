using System;
using System.Security.Cryptography.X509Certificates;
using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary> A signer of a PDF (section SigningFileData_*): certificate, pages and signature texts. </summary>
	public class Tp_SignerData : Tp_Base
	{
		public enum Tp_CertSourceType
		{
			/// <summary> A certificate of a Windows store, by thumbprint. </summary>
			CertStore = 0,
			/// <summary> A .pfx/.p12 file with its password. </summary>
			PersonalCertFile = 1,
		}

		public Tp_CertSourceType certSource = Tp_CertSourceType.PersonalCertFile;
		public string certFilepath = "";
		public string password = "";
		public string certThumbprint = "";
		public StoreLocation? storeLocation = StoreLocation.CurrentUser;
		public StoreName storeName = StoreName.My;
		public string pageRange = "1";
		public string reason = "";
		public string location = "";
		public string contactInfo = "";

		/// <summary> The signer of the section; null when it names no certificate. </summary>
		public static Tp_SignerData FromIni(IniFile ini, string section)
		{
			var sd = FromIni<Tp_SignerData>(ini, section);
			bool ok = sd.certSource == Tp_CertSourceType.PersonalCertFile ? !sd.certFilepath.IsNullOrEmpty() : !sd.certThumbprint.IsNullOrEmpty();
			return ok ? sd : null;
		}

		public void Assign(Tp_SignerData rhs) => AssignFields(rhs, typeof(Tp_SignerData));

		protected override void Read(Io io)
		{
			this.certSource = io.En("CertSource", this.certSource);
			this.certFilepath = io.Str("CertFilepath", this.certFilepath);
			this.password = io.Secret("Password", this.password);
			this.certThumbprint = io.Str("CertThumbprint", this.certThumbprint);
			if (io.Has("StoreLocation"))
				this.storeLocation = io.Int("StoreLocation", 0) == 0 ? (StoreLocation?)null : (StoreLocation)io.Int("StoreLocation", 0);
			this.storeName = io.En("StoreName", this.storeName);
			this.pageRange = io.Str("PageRange", this.pageRange);
			this.reason = io.Str("Reason", this.reason);
			this.location = io.Str("Location", this.location);
			this.contactInfo = io.Str("ContactInfo", this.contactInfo);
		}

		protected override void Write(Io io)
		{
			io.SetEn("CertSource", this.certSource);
			if (this.certSource == Tp_CertSourceType.PersonalCertFile)
			{
				io.Set("CertFilepath", this.certFilepath);
				io.SetSecret("Password", this.password);
			}
			else
			{
				io.Set("CertThumbprint", this.certThumbprint);
				io.Set("StoreLocation", this.storeLocation.HasValue ? (int)this.storeLocation.Value : 0);
				io.SetEn("StoreName", this.storeName);
			}
			io.Set("PageRange", this.pageRange);
			io.Set("Reason", this.reason);
			io.Set("Location", this.location);
			io.Set("ContactInfo", this.contactInfo);
		}
	}

	/// <summary> How a signature looks: image, font and the labels of its texts. </summary>
	public class Tp_SignerCustomAppearance : Tp_Base
	{
		public string signatureImage = "";
		public Tp_Font font = new Tp_Font { family = "Arial", size = 10 };
		public string digitalSignedLabel = "Digitally signed by";
		public string reasonLabel = "Reason:";
		public string locationLabel = "Location:";
		public string contactInfoLabel = "Contact:";
		/// <summary> The signature shows its properties (signer, date, reason …). </summary>
		public bool showProperties = true;

		public static Tp_SignerCustomAppearance FromIni(IniFile ini, string section) => FromIni<Tp_SignerCustomAppearance>(ini, section, "Appearance");

		public void Assign(Tp_SignerCustomAppearance rhs)
		{
			AssignFields(rhs, typeof(Tp_SignerCustomAppearance));
			this.font = rhs.font.Clone();
		}

		protected override void Read(Io io)
		{
			this.signatureImage = io.Str("SignatureImage", this.signatureImage);
			this.font.Read(io.ini, io.section, io.K("Font."));
			this.digitalSignedLabel = io.Str("DigitalSignedLabel", this.digitalSignedLabel);
			this.reasonLabel = io.Str("ReasonLabel", this.reasonLabel);
			this.locationLabel = io.Str("LocationLabel", this.locationLabel);
			this.contactInfoLabel = io.Str("ContactInfoLabel", this.contactInfoLabel);
			this.showProperties = io.Bool("ShowProperties", this.showProperties);
		}

		protected override void Write(Io io)
		{
			io.Set("SignatureImage", this.signatureImage);
			this.font.Write(io.ini, io.section, io.K("Font."));
			io.Set("DigitalSignedLabel", this.digitalSignedLabel);
			io.Set("ReasonLabel", this.reasonLabel);
			io.Set("LocationLabel", this.locationLabel);
			io.Set("ContactInfoLabel", this.contactInfoLabel);
			io.Set("ShowProperties", this.showProperties);
		}
	}
}
