/*
 * Holds one method signature (calling flags, generic arity, return type, and the fixed and vararg
 * parameter types) and gives it value equality through MetadataTypeComparer. Equals and
 * CanBeCalledBy both go through the private Compare, which can include or skip the vararg
 * parameter list. TransformTypes builds a new signature and leaves this one as it is.
 */
using System;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.API {
  public class MethodSignature : IEquatable<MethodSignature> {
    private readonly bool myHasThis;
    private readonly uint myMethodGenericArgumentsCount;
    private readonly bool myIsVararg;
    private readonly IMetadataType[] myParameterTypes;
    private readonly IMetadataType[] myVarargParameterTypes;
    private readonly IMetadataType myReturnType;

    /// <summary>
    /// The three type arguments must be non-null. The flags and generic count are stored as given
    /// and are not checked against the arrays, so a non-vararg signature may still carry vararg
    /// types.
    /// </summary>
    public MethodSignature(bool isVararg, bool hasThis, uint methodGenericArgumentsCount,
        [NotNull] IMetadataType returnType, [NotNull] IMetadataType[] parameterTypes,
        [NotNull] IMetadataType[] varargParameterTypes) {
      if (returnType == null)
        throw new ArgumentNullException("returnType");
      if (parameterTypes == null)
        throw new ArgumentNullException("parameterTypes");
      if (varargParameterTypes == null)
        throw new ArgumentNullException("varargParameterTypes");
      myIsVararg = isVararg;
      myVarargParameterTypes = varargParameterTypes;
      myHasThis = hasThis;
      myMethodGenericArgumentsCount = methodGenericArgumentsCount;
      myReturnType = returnType;
      myParameterTypes = parameterTypes;
    }

    public bool IsVararg {
      get { return myIsVararg; }
    }
    public bool HasThis {
      get { return myHasThis; }
    }
    public uint MethodGenericArgumentsCount {
      get { return myMethodGenericArgumentsCount; }
    }
    public IMetadataType ReturnType {
      get { return myReturnType; }
    }
    public IMetadataType[] ParameterTypes {
      get { return myParameterTypes; }
    }
    public IMetadataType[] VarargParameterTypes {
      get { return myVarargParameterTypes; }
    }
    public int ParamCount {
      get { return myParameterTypes.Length; }
    }

    public bool Equals(MethodSignature other) {
      return Compare(this, other, true);
    }

    /// <summary>
    /// Verifies that two signatures are equivalent.
    /// </summary>
    private static bool Compare(MethodSignature a, MethodSignature b, bool compareVararg) {
      // Two nulls count as equal and a single null as unequal, so Equals(null) on an instance
      // returns false. Checks go from cheap flags to element-wise type comparison and stop at the
      // first mismatch.
      if (a == null && b == null) return true;
      if (a == null || b == null) return false;
      if (a.IsVararg != b.IsVararg) return false;
      if (a.HasThis != b.HasThis) return false;
      if (a.MethodGenericArgumentsCount != b.MethodGenericArgumentsCount) return false;
      if (!ArrayUtil.Equals(a.ParameterTypes, b.ParameterTypes, MetadataTypeComparer.Instance)) return false;
      // When compareVararg is false the vararg lists are ignored, but the IsVararg flags checked
      // above must still agree.
      if (compareVararg && !ArrayUtil.Equals(a.VarargParameterTypes, b.VarargParameterTypes, MetadataTypeComparer.Instance))
        return false;
      if (!MetadataTypeComparer.Instance.Equals(a.ReturnType, b.ReturnType)) return false;
      return true;
    }

    public override bool Equals(object obj) {
      return Equals(obj as MethodSignature);
    }

    public override int GetHashCode() {
      // Uses only values that Compare also checks, so equal signatures hash alike. Example:
      // hasthis, not vararg, 1 generic argument and 3 parameters gives 1 + 0 + 1*3 + 3 = 7.
      return HasThis.GetHashCode() + IsVararg.GetHashCode() * 2 + MethodGenericArgumentsCount.GetHashCode() * 3 +
             ParameterTypes.Length.GetHashCode();
    }

    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      sb.Append("MethodSignature(");
      if (HasThis)
        sb.Append("hasthis ");
      if (IsVararg)
        sb.Append("vararg ");
      if (MethodGenericArgumentsCount > 0)
        sb.AppendFormat("generic({0}) ", MethodGenericArgumentsCount);
      // Example: hasthis, generic count 2, return R, parameters P1 and P2, and vararg V1 give
      // "MethodSignature(hasthis generic(2) R (P1, P2; V1))".
      sb.Append(ReturnType.ToString()).Append(" (").Append(ParameterTypes.AggregateString(", "));
      if (VarargParameterTypes.Length > 0)
        sb.Append("; ").Append(VarargParameterTypes.AggregateString(", "));
      sb.Append("))");
      return sb.ToString();
    }

    /// <summary>
    /// The transformer runs on the return type, then on each parameter, then on each vararg type.
    /// The flags carry over unchanged.
    /// </summary>
    public MethodSignature TransformTypes(Func<IMetadataType, IMetadataType> transformer) {
      IMetadataType returnType = transformer(myReturnType);
      IMetadataType[] paramTypes = myParameterTypes.Select(transformer).ToArray();
      IMetadataType[] varargTypes = myVarargParameterTypes.Select(transformer).ToArray();
      return new MethodSignature(myIsVararg, myHasThis, myMethodGenericArgumentsCount, returnType, paramTypes, varargTypes);
    }

    public bool CanBeCalledBy(MethodSignature by) {
      // If exactly one side is vararg, control falls through and Compare rejects the IsVararg
      // mismatch. If both are vararg, this signature must have no vararg types of its own, and the
      // caller's vararg types are ignored.
      if (!myIsVararg && !by.myIsVararg)
        return Equals(by);
      // in general, vararg sig can be called with any arguments, but as we need to obtain the full
      // signature at one point, will impose an additional constraint for now
      if (myVarargParameterTypes.Length > 0) return false;
      return Compare(this, by, false);
    }
  }
}
