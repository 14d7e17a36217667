using System;
using System.Collections.Generic;
using ABCpdf;
using Utils;
using ITaskProc;
using FCUtils;

namespace CaldaZa
{
    partial class WordHelper : CPrintingBase
	{
        #region delegates

        /// <summary>
        /// Callback that opens a document, trying each password in the set; the opened document
        /// comes back through wordDoc.
        /// </summary>
        public delegate RC OpenFileFunc(String sFile, HashSet<string> saPassword, ref object wordDoc, int nEncoding, bool bReadOnly);

        #endregion
	}
}
