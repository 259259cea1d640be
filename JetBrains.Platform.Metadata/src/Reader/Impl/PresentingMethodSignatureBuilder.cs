/*
 * Renders a decoded method signature as readable text for display. String serves as both the type
 * and the signature form. Types are formatted by a PresentingTypeBuilder that shares this
 * builder's token presenter.
 */
using System;
using System.Text;
using JetBrains.Metadata.Access;

namespace JetBrains.Metadata.Reader.Impl
{
  public class PresentingMethodSignatureBuilder : IMethodSignatureBuilder<string, string>
  {
    private readonly Func<MetadataToken, string> myTypeTokenPresenter;

    public PresentingMethodSignatureBuilder(Func<MetadataToken, string> typeTokenPresenter)
    {
      myTypeTokenPresenter = typeTokenPresenter;
    }

    /// <summary>
    /// The same kind of builder, with the same token presenter, is returned whatever the generic
    /// count.
    /// </summary>
    public ITypeBuilder<string, string> GetTypeBuilder(uint methodGenericArgumentsCount)
    {
      return new PresentingTypeBuilder(myTypeTokenPresenter);
    }

    public string BuildMethodSignature(bool isVararg, bool hasThis, uint genericArgumentsCount, string returnType,
                                       string[] parameterTypes, string[] varargParameterTypes)
    {
      StringBuilder sb = new StringBuilder();
      if (isVararg)
        sb.Append("VARARG ");
      if (hasThis)
        sb.Append("HASTHIS ");
      // paramCount counts only the fixed parameters, not the vararg ones.
      sb.AppendFormat("paramCount={0} ", parameterTypes.Length);
      if (genericArgumentsCount > 0)
        sb.AppendFormat("genericArgs={0} ", genericArgumentsCount);
      sb.Append(returnType).Append("(");
      // Fixed and vararg types are joined into one list, with no mark where the sentinel was.
      // Example: return R, fixed [A], vararg [B], with isVararg set, gives "VARARG paramCount=1
      // R(A, B)".
      if (varargParameterTypes.Length == 0)
      {
        sb.Append(String.Join(", ", parameterTypes));
      }
      else
        if (parameterTypes.Length == 0)
        {
          sb.Append(String.Join(", ", varargParameterTypes));
        }
        else
        {
          sb.Append(string.Join(", ", parameterTypes));
          sb.Append(", ");
          sb.Append(string.Join(", ", varargParameterTypes));
        }

      sb.Append(")");
      return sb.ToString();
    }
  }
}
