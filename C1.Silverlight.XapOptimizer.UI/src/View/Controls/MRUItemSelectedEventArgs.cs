/*
 * Carries the recent-project item a user picked, so Start's MRUItemSelected event can hand it to
 * listeners.
 */
using System;
using C1.Silverlight.XapOptimizer.UI.ViewModel;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
  public class MRUItemSelectedEventArgs : EventArgs
  {
    public MRUItemViewModel MRUItem { get; private set; }

    public MRUItemSelectedEventArgs(MRUItemViewModel item)
    {
      MRUItem = item;
    }
  }
}
