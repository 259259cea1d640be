/*
 * A mutable description of how an action is shown: its text, description, icon, visibility and
 * display style. Clone builds a fresh instance and fills it through CopyTo, and subclasses extend
 * both so that a clone keeps its concrete type. Equals and GetHashCode use the same four fields.
 */
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.Util;
using System;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Presentation of the action.
  /// All fields are mutable.
  /// </summary>
  public class ActionPresentation
  {
    [NotNull] public static readonly ActionPresentation Empty = new ActionPresentation();

    public ActionPresentation()
    {
    }

    public ActionPresentation([CanBeNull] string text)
    {
      Text = text;
    }

    [CanBeNull]
    private IconId myImage;
    /// <summary>
    /// Visible starts true, so a new presentation is shown unless it is cleared.
    /// </summary>
    private bool myVisible = true;

    /// <summary>
    /// Flags enum with a single value, so the default of 0 means no style.
    /// </summary>
    [Flags]
    public enum DisplayStyles
    {
      ShowTextAlways= 1
    }

    [NotNull]
    public virtual ActionPresentation Clone()
    {
      return CopyTo(new ActionPresentation());
    }
  
    [CanBeNull]
    public IconId GetImage()
    {
      return myImage;
    }

    /// <summary>
    /// True whenever an icon id has been set through SetImage or CopyTo.
    /// </summary>
    public bool HasLoadedImage()
    {
      return myImage != null;
    }

    public ActionPresentation SetImage([CanBeNull] IconId image)
    {
      myImage = image;
      return this;
    }

    protected static int GetObjectHashCode([CanBeNull] object obj)
    {
      return null == obj ? 0 : obj.GetHashCode();
    }

    //specific copier for Presentation
    [NotNull]
    protected ActionPresentation CopyTo([NotNull] ActionPresentation presentation)
    {
      // Copies every field onto the target and returns it, including DisplayStyle, which Equals
      // and GetHashCode leave out.
      presentation.Text = Text;
      presentation.myImage = myImage;
      presentation.myVisible = myVisible;
      presentation.Description = Description;
      presentation.DisplayStyle = DisplayStyle;
      return presentation;
    }

    [CanBeNull]
    public string Description { get; set; }

    [CanBeNull]
    public string Text { get; set; }

    public bool Visible
    {
      get { return myVisible; }
      set { myVisible = value; }
    }

    public DisplayStyles DisplayStyle { get; set; }

    /// <summary>
    /// Two presentations are equal when Text, Visible, Description and icon all match; icons go
    /// through static object.Equals, so two null icons count as equal.
    /// </summary>
    public override bool Equals(object obj)
    {
      var presentation = obj as ActionPresentation;
      if (presentation == null)
      {
        return false;
      }

      if (Text != presentation.Text || myVisible != presentation.myVisible || Description != presentation.Description)
      {
        return false;
      }

      if (!Equals(myImage, presentation.myImage))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Null fields hash to 0; e.g. with only Text set and Visible true, the result is Text's hash
    /// times 731 plus 357, since true hashes to 1.
    /// </summary>
    public override int GetHashCode()
    {
      return GetObjectHashCode(Text) * 731 + GetObjectHashCode(myImage) * 113 +
             GetObjectHashCode(myVisible) * 357 + GetObjectHashCode(Description) * 431;
    }
  }
}
