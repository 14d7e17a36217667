/*
 * Declares a callback shape for opening a file with a set of candidate passwords, returning the
 * document by reference along with an RC code.
 */
using System;
using System.Collections.Generic;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    partial class WordHelper : CPrintingBase
	{
        #region delegates

        public delegate RC OpenFileFunc(String sFile, HashSet<string> saPassword, ref object wordDoc, int nEncoding, bool bReadOnly);

        #endregion
	}
}
