/*
 * Parses page-range text such as "1-", "3-5", "8" or "5-last-2" into first/last pairs and answers
 * whether a page number falls inside any of them. RangesCollection.Add splits the text on commas
 * (semicolons count as commas), turns each token into a Range and appends it to m_RangesList.
 * Membership tests and ToString then walk that list in insertion order. A negative last page marks
 * a position counted back from the final page, which only IntersectionWith resolves against a
 * concrete end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CaldaZa
{
    public class Range
    {
        public const int MAXVALUE = 32767;
        public const int nLAST = -1;

        public const String sLAST = "last";
        public const String sALL = "all";

        public int m_nFirst;
        /// <summary>
        /// A negative value counts back from the final page: -1 (nLAST) is the last page and -1-k
        /// is k pages before it, so "last-2" is stored as -3.
        /// </summary>
        public int m_nLast;

        public Range()
        {
        }

        public Range(int first, int last)
        {
            m_nFirst = first;
            m_nLast = last;
        }

        public Range(Range r)
        {
            m_nFirst = r.m_nFirst;
            m_nLast = r.m_nLast;
        }

        public Boolean IsItemInRange(int nItemNum)
        {
            // Every negative end, including a relative one like -3, is treated as open here, so
            // only the lower bound is checked.
            if (m_nLast < 0)
            {
                return (nItemNum >= m_nFirst);
            }

            return (nItemNum >= m_nFirst) && (nItemNum <= m_nLast);
        }

        public Range IntersectionWith(Range r2)
        {
            Range r = new Range();

            r.m_nFirst = Math.Max(r2.m_nFirst, m_nFirst);

            // A relative end on r2 collapses to -1, while a relative end on this range is resolved
            // against r2's end. Example: this.m_nLast = -3 and r2.m_nLast = 10 gives 10 - 2 = 8;
            // if r2 is open, -1 - 2 keeps -3.
            int n2_last = (r2.m_nLast < 0) ? -1 : r2.m_nLast;
            int n1_last = (m_nLast < 0) ?
                (n2_last - (-1 - m_nLast)) : m_nLast;

            r.m_nLast = (n2_last < 0) ? n1_last : Math.Min(n2_last, n1_last);

            // An empty result is reported as null only when some end is known; when both ends are
            // relative, no emptiness check is done and the range is returned as is.
            if ((n2_last >= 0 || r.m_nLast >= 0) && r.m_nFirst > r.m_nLast)
            {
                return null;
            }
            return r;
        }

        public int Length()
        {
            // Counts pages inclusively, so 3-5 gives 3; a negative end gives no page count.
            return m_nLast - m_nFirst + 1; ;
        }

        public override String ToString()
        {
            if (m_nFirst == m_nLast)
            {
                return (m_nFirst.ToString());
            }
            else
            {
                return (m_nFirst.ToString() + "-" + m_nLast.ToString());
            }
        }
    }

    // "1-","3-5","8"
    public class RangesCollection
    {
        public RangesCollection()
        {
        }

        public int GetItemsQuantity()
        {
            return (m_RangesList.Count);
        }

        /// <summary>
        /// Valid indices run from 0 to GetItemsQuantity()-1, and anything else throws
        /// ApplicationException.
        /// </summary>
        public Range GeItem(int i)
        {
            if ((i < 0) || (i >= GetItemsQuantity()))
            {
                throw new System.ApplicationException();
            }

            return (m_RangesList[i]);
        }

        public void Clear()
        {
            m_RangesList.Clear();
        }

        private void Add(int nFirst, int nLast)
        {
            Range r = new Range(nFirst, nLast);

            m_RangesList.Add(r);
        }

        /// <summary>
        /// Returns 0 when the character is absent; Add reads 0 as "no comma" and takes the rest of
        /// the string as the token.
        /// </summary>
        public int GetSeparatorPosition(ref String s, char ch)
        {
            int pos = s.IndexOf(ch);
            if (pos < 0)
            {
                return (0);
            }

            return pos;
        }

        public int Str2Int(string s)
        {
            char[] chsToRemove = new char[] { '[', ']', '(', ')' };
            s = s.Trim(chsToRemove);

            // A dash means subtraction: the text before the first dash minus the value of the
            // rest. So "last-2" gives -1 - 2 = -3, and "[10-2]" gives 8 after the brackets are
            // trimmed. Text other than "last" that is not a number makes Convert.ToInt32 throw.
            int pos = s.IndexOf("-");
            if (pos < 0)
            {
                if (Range.sLAST == s)
                {
                    return (Range.nLAST);
                }
                return (Convert.ToInt32(s));
            }

            String s1 = s.Substring(0, pos);
            String s2 = s.Substring(pos + 1, s.Length - pos - 1);

            return (Str2Int(s1) - Str2Int(s2));
        }

        public void Add(String sRange)
        {
            String sToken;
            int nCurPos = 0;

            if (String.IsNullOrEmpty(sRange))
            {
                return;
            }

            // Text starting with "s" or "p", in either case, adds no ranges.
            if (sRange.ToLower().StartsWith("s") || sRange.ToLower().StartsWith("p"))
            {
                return;
            }

            sRange = sRange.Replace(";", ",");
            // Leading and trailing commas are stripped so the first and last tokens are not empty.
            sRange = sRange.Trim(new char[] { ',' });

            while (nCurPos < sRange.Length)
            {
                sToken = sRange.Substring(nCurPos, sRange.Length - nCurPos);

                int pos = GetSeparatorPosition(ref sToken, ',');

                if (pos == 0)
                {
                    pos = sToken.Length;
                }

                // Lowercasing lets "LAST" match Range.sLAST, which Str2Int compares exactly.
                sToken = sToken.Substring(0, pos).ToLower();

                // Only the first dash splits the token, and each side is passed to Str2Int
                // separately. An empty side is open: "-5" starts at page 1, "5-" runs to the last page.
                int posDash = sToken.IndexOf("-");
                if (posDash < 0)
                {
                    int num = Str2Int(sToken);

                    Add(num, num);
                }
                else
                {
                    String s1 = sToken.Substring(0, posDash);
                    String s2 = sToken.Substring(posDash + 1, sToken.Length - posDash - 1);
                    int num1 = s1.Length == 0 ? 1 : Str2Int(s1);
                    int num2 = s2.Length == 0 ? Range.nLAST : Str2Int(s2);

                    Add(num1, num2);
                }

                // Moves past the token and its comma; after the final token this passes the end of
                // the string and stops the loop.
                nCurPos += pos + 1;
            }
        }

        public void Add(String sRange, int totalPages)
        {
            string expanded;
            List<int> notres;

            if (Utils.PageRangeWrapper.TryExpandPageRangeMacros(sRange, totalPages, out expanded, out notres, null))
            {
                // we expanded macros, parse as simple range
                this.Add(expanded);
            }
            else
            {
                // old behavior - treat supplied range as simple range
                this.Add(sRange);
            }
        }

        /// <summary>
        /// Returns true as soon as any stored range contains the number, so an empty collection
        /// contains nothing.
        /// </summary>
        public Boolean IsItemInCollection(int nItemNum)
        {
            foreach (Range r in m_RangesList)
            {
                if (r.IsItemInRange(nItemNum))
                {
                    return (true);
                }
            }

            return (false);
        }

        public override String ToString()
        {
            // Rebuilds the comma-separated form, so ranges (1,1) and (3,5) give "1,3-5". An open
            // range prints its negative end, so (5,-1) gives "5--1".
            String res = "";
            int nCount = GetItemsQuantity();

            for (int i = 0; i < nCount; i++)
            {
                if (0 < res.Length)
                {
                    res += ",";
                }

                Range r = GeItem(i);
                if (r.m_nFirst == r.m_nLast)
                {
                    res += r.m_nFirst.ToString();
                }
                else
                {
                    res += r.m_nFirst.ToString();
                    res = res + "-" + r.m_nLast.ToString();
                }
            }

            return (res);
        }

        /// <summary>
        /// Ranges are kept in the order added, and overlapping or duplicate ranges are not merged.
        /// </summary>
        protected List<Range> m_RangesList = new List<Range>();
    }
}
