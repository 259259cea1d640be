using System;
using JetBrains.Annotations;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// Defines the standard generic Icon Access Aspect "Generic" and its standard theme options.
  /// </summary>
  /// <remarks>
  /// Defines the standard generic Icon Theme Aspect "Generic" and its standard theme options. This Icon Theme Aspect can be used
  /// by an application wishing to accomplish Icon Access without employing variations in the Icon Theme Aspect by Product Version.
  /// </remarks>
  public static class GenericIconThemeAspect
  {
    /// <summary>
    /// Shared by all three theme options below, so they differ only by their option name.
    /// </summary>
    public static class Constants
    {
      /// <summary>
      /// Theme options match by this name, so renaming it detaches all three options below.
      /// </summary>
      public static readonly string AspectName = "Generic";

      /// <summary>
      /// Every option of this aspect carries the same priority, so no option ranks above another.
      /// </summary>
      public static readonly double AspectPriority = 1;
    }

    // ReSharper disable InconsistentNaming
    /// <summary>
    /// Identifies the "Color" theme option for the Generic Icon Theme Aspect.
    /// </summary>
    [NotNull]
    public static readonly IconThemeAspect Color = new IconThemeAspect(GenericIconThemeAspect.Constants.AspectName, 
      GenericIconThemeAspect.Constants.AspectPriority, Settings.IconThemeSelection.Color.ToString());

    /// <summary>
    /// Identifies the "Gray" theme option for the Generic Icon Theme Aspect.
    /// </summary>
    [NotNull]
    public static readonly IconThemeAspect Gray = new IconThemeAspect(GenericIconThemeAspect.Constants.AspectName,
      GenericIconThemeAspect.Constants.AspectPriority, Settings.IconThemeSelection.Gray.ToString());

    /// <summary>
    /// Identifies the "GrayDark" theme option for the Generic Icon Theme Aspect.
    /// </summary>
    [NotNull]
    public static readonly IconThemeAspect GrayDark = new IconThemeAspect(GenericIconThemeAspect.Constants.AspectName,
      GenericIconThemeAspect.Constants.AspectPriority, Settings.IconThemeSelection.GrayDark.ToString());

    // ReSharper restore InconsistentNaming
  }
}
