/*
 * Treats every pair of TemplateThreadModel instances as equal and gives all of them hash 0, so a
 * HashSet or Distinct that uses this comparer keeps at most one item.
 */
using System.Collections.Generic;
using TorlaRiaControlPanel.Models;
namespace System.Instances
{
    class ManagerAlgo : IEqualityComparer<TemplateThreadModel>
    {
        public bool Equals(TemplateThreadModel init, TemplateThreadModel col)
        {
            return true;
        }

        public int GetHashCode(TemplateThreadModel instance)
        {
            return 0;
        }
    }
}
