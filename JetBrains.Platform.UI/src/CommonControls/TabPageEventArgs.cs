/*
 * Event data naming a tab strip page and, optionally, its index; the one-page constructor leaves
 * Index at 0 whether or not the page is first.
 */
namespace JetBrains.CommonControls
  {
  using System;

  public class TabPageEventArgs : EventArgs
    {
    private readonly int myIndex;
    private TabStripPage myPage;

    public TabPageEventArgs(TabStripPage page)
      {
      myPage = page;
      }

    public TabPageEventArgs(int index, TabStripPage page)
      {
      myIndex = index;
      myPage = page;
      }

    public int Index
      {
      get { return myIndex; }
      }

    public TabStripPage Page
      {
      get { return myPage; }
      }
    }
  }
