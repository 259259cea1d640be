/*
 * Represents a reference to a class or value type, optionally closed over generic arguments, as
 * one node in a tree of metadata types. It pairs the referenced type info with its argument types,
 * and each query recurses through that tree. Resolution requires the base checks, every argument
 * and the type itself to be resolved, and the full name embeds each argument's name. The visitor
 * and transformer entry points dispatch to their class-type handlers.
 */
#pragma warning disable 1591

namespace JetBrains.Metadata.Reader.Impl
{
  using System;
  using System.Text;

  using JetBrains.Annotations;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Utils;

  internal class MetadataClassType : MetadataTypeBase, JetBrains.Metadata.Reader.API.IMetadataClassType
  {
    [NotNull] private readonly JetBrains.Metadata.Reader.API.IMetadataTypeInfo myType;

    [NotNull] private readonly IMetadataType[] myArguments;

    /// <summary>
    /// Cached full name, filled only on the first FullName request for a type that has generic
    /// arguments.
    /// </summary>
    private String myFullName;

    public MetadataClassType([NotNull] JetBrains.Metadata.Reader.API.IMetadataTypeInfo type, [NotNull] IMetadataType[] genericArguments, IMetadataTypeModifier[] typeModifiers, bool pinned)
      : base(typeModifiers, pinned)
    {
      myType = type;
      myArguments = genericArguments;
    }

    #region IMetadataClassType Members

    public JetBrains.Metadata.Reader.API.IMetadataTypeInfo Type
    {
      get
      {
        return myType; 
      }
    }

    [NotNull]
    public IMetadataType[] Arguments
    {
      get
      {
        return myArguments;
      }
    }

    public override bool IsResolved
    {
      get
      {
        if (!base.IsResolved)
          return false;
        // Stops at the first unresolved argument; the type info itself is checked last.
        foreach (IMetadataType type in Arguments)
        {
          if (!type.IsResolved)
            return false;
        }

        return Type.IsResolved;
      }
    }

    public override void Accept(IMetadataTypeVisitor visitor)
    {
      visitor.VisitClassType(this);
    }

    public override IMetadataType Transform(IMetadataTypeTransformer transformer)
    {
      return transformer.TransformClassType(this);
    }

    public override string FullName
    {
      get
      {
        // Non-generic types skip the builder and the cache entirely.
        if (myArguments.Length == 0)
          return myType.FullyQualifiedName;

        if (myFullName != null)
          return myFullName;

        StringBuilder builder = new StringBuilder(myType.FullyQualifiedName);
        if (myArguments.Length > 0)
        {
          builder.Append('[');
          for (int i = 0; i < myArguments.Length; i++)
          {
            if (i > 0)
              builder.Append(", ");
            // Arguments whose assembly-qualified name equals their full name, such as generic
            // parameter references, are written bare; all others are bracketed with their
            // qualification. For example, a type named List`1 with one argument referring to
            // parameter T yields List`1[T].
            IMetadataType argument = myArguments[i];
            // typeof(int).FullName == "System.Int32" and typeof(int).AssemblyQualifiedName = "System.Int32"
            if (Equals(argument.AssemblyQualifiedName, argument.FullName))
              builder.Append(argument.FullName);
            else
              builder.AppendFormat("[{0}]", argument.AssemblyQualifiedName);
          }

          builder.Append(']');
        }
        myFullName = builder.ToString();

        return myFullName;
      }
    }

    public override string AssemblyQualification
    {
      get
      {
        // Returns the assembly name prefixed with a comma and space, or an empty string when the
        // declaring assembly is unknown.
        if (myType.DeclaringAssemblyName != null)
          return string.Format(", {0}", myType.DeclaringAssemblyName.FullName);
        return string.Empty;
      }
    }

    #endregion
  }
}

#pragma warning restore 1591
