/*
 * Pairs an error stripe kind with the id of a theme colour attribute, as an immutable value.
 * IsShowing is true when the kind is not None or the id is not empty. Equality, the operators and
 * hashing all compare both members, with the id compared by string value. Empty combines None with
 * an empty id.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup
{
  public struct ErrorStripeAttributes
  {
    public ErrorStripeAttributes(ErrorStripeKind kind, [NotNull] string idErrorStripeColorHighlighterAttribute)
    {
      // Null ids are rejected so that instances built here give equality and hashing a string to
      // work on.
      if (idErrorStripeColorHighlighterAttribute == null)
        throw new ArgumentNullException("idErrorStripeColorHighlighterAttribute");
      myKind = kind;
      myErrorStripeColorHighlighterAttributeId = idErrorStripeColorHighlighterAttribute;
    }


    private readonly ErrorStripeKind myKind;
    private readonly string myErrorStripeColorHighlighterAttributeId;


    public ErrorStripeKind Kind
    {
      get { return myKind; }
    }


    /// <summary>
    /// Id of <see cref="HighlighterColorAttributes"/> contributed into theme this color get from
    /// </summary>
    [NotNull]
    public string ErrorStripeColorHighlighterAttributeId
    {
      get { return myErrorStripeColorHighlighterAttributeId; }
    }

    public bool IsShowing
    {
      get { return myKind != ErrorStripeKind.None || !StringUtil.IsEmpty(myErrorStripeColorHighlighterAttributeId); }
    }


    public override bool Equals(object obj)
    {
      if (!(obj is ErrorStripeAttributes))
        return false;
      ErrorStripeAttributes attrs = (ErrorStripeAttributes) obj;
      return attrs.myKind == myKind && attrs.myErrorStripeColorHighlighterAttributeId == myErrorStripeColorHighlighterAttributeId;
    }

    public override int GetHashCode()
    {
      // Adds the kind's numeric value to the id's hash; equal pairs always hash alike.
      return (int) myKind + myErrorStripeColorHighlighterAttributeId.GetHashCode();
    }

    public static bool operator ==(ErrorStripeAttributes attr1, ErrorStripeAttributes attr2)
    {
      return attr1.myKind == attr2.myKind && attr1.myErrorStripeColorHighlighterAttributeId == attr2.myErrorStripeColorHighlighterAttributeId;
    }

    public static bool operator !=(ErrorStripeAttributes attr1, ErrorStripeAttributes attr2)
    {
      // Spelled out rather than calling ==, but gives exactly its negation.
      return !(attr1.myKind == attr2.myKind && attr1.myErrorStripeColorHighlighterAttributeId == attr2.myErrorStripeColorHighlighterAttributeId);
    }

    public static readonly ErrorStripeAttributes Empty = new ErrorStripeAttributes(ErrorStripeKind.None, "");
  }
}
