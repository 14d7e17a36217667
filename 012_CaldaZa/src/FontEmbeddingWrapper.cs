using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace CaldaZa
{
    /// <summary>Installed fonts by name.</summary>
    public static class FontEmbeddingWrapper
    {
        /// <summary>
        /// The name of the installed font family matching sFamilyName: the exact name first, then
        /// (with bAllowPrefix) a family whose name starts with it. Names are compared ignoring
        /// case with bIgnoreCase. False when no installed family matches.
        /// </summary>
        public static bool TryGetFontExactNameByFamilyName(string sFamilyName, bool bIgnoreCase, bool bAllowPrefix, out string sExactName)
        {
            sExactName = null;
            if (string.IsNullOrWhiteSpace(sFamilyName))
                return false;
            StringComparison cmp = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string sName = sFamilyName.Trim();
            try
            {
                using (var fonts = new InstalledFontCollection())
                {
                    FontFamily[] families = fonts.Families;
                    FontFamily found = families.FirstOrDefault(f => string.Equals(f.Name, sName, cmp));
                    if (found == null && bAllowPrefix)
                        found = families.FirstOrDefault(f => f.Name.StartsWith(sName, cmp));
                    if (found == null)
                        return false;
                    sExactName = found.Name;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
