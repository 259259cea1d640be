/*
 * Adds a checked state and a radio-check flag to ActionPresentation and carries both through
 * Clone, Equals and GetHashCode.
 */
using JetBrains.Annotations;

namespace JetBrains.ActionManagement
{
  public class CheckedActionPresentation : ActionPresentation
  {
    public CheckedActionPresentation()
    {
    }

    public CheckedActionPresentation(string text) : base(text)
    {
    }

    public bool Checked { get; set; }

    public bool RadioCheck { get; set; }

    public override ActionPresentation Clone()
    {
      // Binds to the CheckedActionPresentation overload of CopyTo, so both flags are copied along
      // with the base fields.
      return CopyTo(new CheckedActionPresentation());
    }

    [NotNull]
    protected CheckedActionPresentation CopyTo([NotNull] CheckedActionPresentation presentation)
    {
      base.CopyTo(presentation);
      presentation.Checked = Checked;
      presentation.RadioCheck = RadioCheck;
      return presentation;
    }

    public override bool Equals(object obj)
    {
      // Equal only to another CheckedActionPresentation whose base fields and both flags match.
      var presentation = obj as CheckedActionPresentation;
      if (presentation == null)
      {
        return false;
      }

      return base.Equals(obj) && Checked == presentation.Checked && RadioCheck == presentation.RadioCheck;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode() + Checked.GetHashCode() * 511 + RadioCheck.GetHashCode() * 841;
    }
  }
}
