// Stand-in for DevExpress LookAndFeel (the product is not to be had here): the paint style controls follow - the
// process-wide default, or a control's own settings until it takes the default.
namespace DevExpress.LookAndFeel
{
  public enum LookAndFeelStyle
  {
    Flat,
    UltraFlat,
    Style3D,
    Office2003,
    WindowsXP
  }

  public class UserLookAndFeel
  {
    private static readonly UserLookAndFeel ourDefault = new UserLookAndFeel(null);
    private readonly UserLookAndFeel myParent;
    private LookAndFeelStyle myStyle = LookAndFeelStyle.Flat;
    private bool myUseWindowsXPTheme;

    public UserLookAndFeel(UserLookAndFeel parent)
    {
      myParent = parent;
      UseDefaultLookAndFeel = parent != null;
    }

    public static UserLookAndFeel Default
    {
      get { return ourDefault; }
    }

    /// <summary>When set (as it is for a control's own settings at first), the parent's style is used.</summary>
    public bool UseDefaultLookAndFeel { get; set; }

    public LookAndFeelStyle Style
    {
      get { return myStyle; }
      set
      {
        myStyle = value;
        UseDefaultLookAndFeel = false;
      }
    }

    public bool UseWindowsXPTheme
    {
      get { return myUseWindowsXPTheme; }
      set
      {
        myUseWindowsXPTheme = value;
        UseDefaultLookAndFeel = false;
      }
    }

    /// <summary>The style in force: XP when the theme is asked for, else this or the parent's style.</summary>
    public LookAndFeelStyle ActiveStyle
    {
      get
      {
        if (UseDefaultLookAndFeel && myParent != null)
          return myParent.ActiveStyle;
        return myUseWindowsXPTheme ? LookAndFeelStyle.WindowsXP : myStyle;
      }
    }

    public void SetWindowsXPStyle()
    {
      myStyle = LookAndFeelStyle.WindowsXP;
      myUseWindowsXPTheme = true;
      UseDefaultLookAndFeel = false;
    }

    public void SetStyle3D()
    {
      myStyle = LookAndFeelStyle.Style3D;
      myUseWindowsXPTheme = false;
      UseDefaultLookAndFeel = false;
    }
  }
}
