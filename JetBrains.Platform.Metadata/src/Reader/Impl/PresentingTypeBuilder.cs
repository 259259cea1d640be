/*
 * Turns decoded type signatures into IL-style text: primitives take the full name of their mapped
 * runtime type, class tokens are rendered by the supplied presenter, and composite forms append
 * suffixes to their parts, so a generic instance of "List" over type parameter 0 becomes
 * "List<!0>".
 */
using System;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  public class PresentingTypeBuilder : ITypeBuilder<string, string>
  {
    private readonly Func<MetadataToken, string> myTypeTokenPresenter;

    public PresentingTypeBuilder(Func<MetadataToken, string> typeTokenPresenter)
    {
      myTypeTokenPresenter = typeTokenPresenter;
    }

    public IMethodSignatureBuilder<string, string> MethodSignatureBuilder
    {
      // Each access returns a new builder sharing the same token presenter.
      get { return new PresentingMethodSignatureBuilder(myTypeTokenPresenter); }
    }

    public string BuildWellKnownType(ElementType type)
    {
      return (MetadataLoader.GetElementTypeMapping(type)).FullName;
    }

    public string BuildPointerType(string type)
    {
      return type + '*';
    }

    public string BuildReferenceType(string type)
    {
      return type + '&';
    }

    public string BuildClassType(MetadataToken typeDefOrRefOrSpecToken)
    {
      return myTypeTokenPresenter(typeDefOrRefOrSpecToken);
    }

    public string BuildGenericInst(string type, string[] args)
    {
      return type + '<' + String.Join(", ", args) + '>';
    }

    public string BuildTypeGenericArgument(uint index)
    {
      // A single "!" marks a type-level generic parameter, "!!" a method-level one, as in IL.
      return "!" + index;
    }

    public string BuildMethodGenericArgument(uint index)
    {
      return "!!" + index;
    }

    public string BuildFunctionPointer(string fnsig)
    {
      return "*(" + fnsig + ")";
    }

    public string BuildArrayType(string elementType, uint rank, uint[] sizes, int[] lBounds)
    {
      // The rank text, including any sizes and lower bounds, is produced by
      // MetadataArrayType.GetRankText.
      return elementType + MetadataArrayType.GetRankText(rank, sizes, lBounds);
    }

    public string BuildArrayType(string elementType)
    {
      return elementType + "[]";
    }

    public string AddRequiredModifier(string type, string modifier)
    {
      return type + " modreq (" + modifier + ')';
    }

    public string AddOptionalModifier(string type, string modifier)
    {
      return type + " modopt (" + modifier + ')';
    }

    public string AddPinnedConstraint(string type)
    {
      return type + " pinned";
    }

    public string BuildUndecodedType()
    {
      // Signatures the decoder could not read appear as this marker text.
      return "%UNDECODED%";
    }
  }
}
