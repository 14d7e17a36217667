using System.Watchers;
using System.Collections.Generic;

namespace System.Common
{
  class CreatorWrapper : IEqualityComparer<RefParamWatcher>
  {
    /// <summary>
    /// Every pair compares equal, so a set or Distinct using this comparer keeps at most one item.
    /// </summary>
    public bool Equals(RefParamWatcher info, RefParamWatcher counter)
    {
      return true;
    }

    /// <summary>
    /// A constant hash puts every item in one bucket, so Equals decides every match.
    /// </summary>
    public int GetHashCode(RefParamWatcher task)
    {
      return 0;
    }
  }
}
