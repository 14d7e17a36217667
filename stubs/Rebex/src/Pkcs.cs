// Replaces Rebex.Security.Cryptography.Pkcs.SignedData (written from the engine's callers, not from the
// maker's code). Hands on to the framework's SignedCms (System.Security.dll): a .p7m file, DER or
// base64, is decoded and its signed content handed back. The signature is not checked here (the caller
// does not ask for it).
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;

namespace Rebex.Security.Cryptography.Pkcs
{
    public class ContentInfo
    {
        readonly byte[] _content;

        internal ContentInfo(byte[] content) { _content = content; }

        public byte[] ToArray() => (byte[])_content.Clone();
    }

    public class SignedData
    {
        public ContentInfo ContentInfo { get; private set; }

        public void Load(Stream input)
        {
            var ms = new MemoryStream();
            input.CopyTo(ms);
            byte[] data = ms.ToArray();
            var cms = new SignedCms();
            try
            {
                cms.Decode(data);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Base64 form, with or without PEM armour lines.
                string text = Regex.Replace(Encoding.ASCII.GetString(data), "-----[^-]*-----|\\s", "");
                cms.Decode(Convert.FromBase64String(text));
            }
            ContentInfo = new ContentInfo(cms.ContentInfo.Content);
        }
    }
}
