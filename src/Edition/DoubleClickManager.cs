/*
 * Detects double clicks by remembering the last unmatched mouse-down's point and stopwatch time. A
 * new press counts as a double click only at the exact same point within the system double-click
 * interval. A match clears the memory so a third press starts a new pair, and Reset forgets any
 * pending press.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Utilities;

namespace LambdaGUI.Edition
{
  public class DoubleClickManager
  {

    readonly Stopwatch Stopwatch = new Stopwatch();

    static readonly int DoubleClickTime = SystemInformation.DoubleClickTime;

    IMaybe<MouseDownInfo> LastMouseDown = Maybe.Nothing<MouseDownInfo>();

    public DoubleClickManager()
    {
      Stopwatch.Start();
    }

    public void Reset()
    {
      LastMouseDown = Maybe.Nothing<MouseDownInfo>();
    }

    public bool ReportMouseDown(Point location)
    {
      // With no earlier press, Else yields false. Example with a 500 ms interval: presses at 100
      // ms and 400 ms differ by 300, so they match.
      var isDoubleClick = LastMouseDown.Select(info =>
        location == info.Location && Stopwatch.ElapsedMilliseconds - info.Time <= DoubleClickTime).Else(false);
      if (isDoubleClick)
      {
        // Clearing stops three quick presses from counting as two double clicks.
        LastMouseDown = Maybe.Nothing<MouseDownInfo>();
        return isDoubleClick;
      }
      else
      {
        LastMouseDown = Maybe.Just(new MouseDownInfo(location, Stopwatch.ElapsedMilliseconds));
        return isDoubleClick;
      }
    }

    struct MouseDownInfo
    {
      public readonly Point Location;
      public readonly long Time;

      public MouseDownInfo(Point location, long time)
      {
        Location = location;
        Time = time;
      }
    }

  }

}
