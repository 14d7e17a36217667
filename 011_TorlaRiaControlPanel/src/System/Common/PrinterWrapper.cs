using System.States;
using Utils;

namespace System.Common
{
  public class PrinterWrapper : Order
  {
    internal ProcessValue m_AnnotationWrapper = new ProcessValue();

    public void Setup(string def)
    {
    }

    protected override void DoLoad(bool islast)
    {
    }

    protected override void DoSave()
    {
    }

    public class ProcessValue
    {
      /// <summary>
      /// Preset offsets use values 0 and up; CustomDate is -1 so it stays apart from them.
      /// </summary>
      public enum From
      {
        TodayFromMidnight = 0,
        OneDayAgo = 1,
        TwoDaysAgo = 2,
        OneWeekAgo = 3,
        CustomDate = -1,
      }
      /// <summary>
      /// Now is 0, the default; CustomDate is -1 as in From.
      /// </summary>
      public enum To
      {
        Now = 0,
        CustomDate = -1,
      }

      public string propertyValue;
      public From m_PrototypeValue = From.TodayFromMidnight;
      public To itemValue = To.Now;
      public bool _PrinterValue = false;
      public bool _AnnotationValue = false;
      /// <summary>
      /// File name the filter state is tied to; readonly, so it is fixed per instance.
      /// </summary>
      readonly string m_MessageValue = "FCStateJobHistoryFilter.xml";

      public void ValidateIdentifier(IniFile info)
      {
      }

      public void MoveIdentifier(IniFile setup)
      {
      }
    }
  }
}
