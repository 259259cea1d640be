// ReSharper disable once CheckNamespace

using System;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Install;
using JetBrains.Application.Env;
using JetBrains.Reflection;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Package;

// ReSharper disable once CheckNamespace
namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  /// <summary>
  /// Builds the CodeDOM declaration of the package entry class once, in the constructor, and
  /// returns that same declaration from CommitToSourceFiles. It takes an already constructed
  /// clipart writer, so the resource ids that writer chose decide which property assignments the
  /// emitted constructor contains.
  /// </summary>
  [VsPackageAssemblyEmitterComponent]
  public class VsPackageClassEmitter : IEmitSourceFiles
  {
    /// <summary>
    /// Built once in the constructor. Every CommitToSourceFiles call hands out this same instance.
    /// </summary>
    private readonly CodeTypeDeclaration myPackageClass;

    /// <exception cref="System.InvalidOperationException"/>
    // ReSharper disable once SuggestBaseTypeForParameter
    public VsPackageClassEmitter([NotNull] PackageInfo packageinfo, [NotNull] IApplicationDescriptor product,
      [NotNull] IEnumerable<IEmitPackageServices> emitterssvc, [NotNull] VsPackageClipartWriter clipart)
    {
      Logger.LogMessage("Emitting VS Package entry point class.");
      // The services of all emitters are flattened into one list in emitter order. That order
      // becomes the order of the typeof entries in the emitted base-constructor array.
      myPackageClass = Run(packageinfo, product, emitterssvc
        .SelectMany(emitter => emitter.CommitToPackageServices()).ToList(), clipart.GetClipart());
    }

    /// <exception cref="System.ArgumentNullException"/>
    /// <exception cref="System.InvalidOperationException"/>
    [NotNull]
    public static CodeTypeDeclaration Run([NotNull] PackageInfo packageinfo, [NotNull] IApplicationDescriptor product,
      [NotNull] List<JetTuple<Type, CodeTypeReference>> services, PackageClipartResourceIds properties)
    {
      // The clipart ids come as a struct and cannot be null. A missing id is expressed by a null
      // member inside it.
      if (packageinfo == null) throw new ArgumentNullException("packageinfo");
      if (product == null) throw new ArgumentNullException("product");
      if (services == null) throw new ArgumentNullException("services");

      // The class is public and sealed (Final). With a product name of Foo it is named
      // FooVsPackage.
      var result = new CodeTypeDeclaration { Name = packageinfo.PackageClass_LocalName, Attributes = MemberAttributes.Public | MemberAttributes.Final };
      result.BaseTypes.Add(CodeDomEx.MakeTypeReference<VsPackage>());

      // The "D" format writes 32 hex digits in hyphenated groups with no braces.
      result.CustomAttributes.Add(new CodeAttributeDeclaration
        (CodeDomEx.MakeTypeReference<GuidAttribute>(),
        new CodeAttributeArgument(new CodePrimitiveExpression(packageinfo.PackageGuid.ToString("D")))));
      result.CustomAttributes.Add(new CodeAttributeDeclaration
        (CodeDomEx.MakeTypeReference<ComVisibleAttribute>(),
        new CodeAttributeArgument(new CodePrimitiveExpression(true))));

      var ctor = new CodeConstructor { Attributes = MemberAttributes.Public };
      result.Members.Add(ctor);

      // The base constructor gets two arguments: the assembly-qualified name of the descriptor's
      // runtime type, and an array of typeof expressions. That array is built from each tuple's
      // CodeTypeReference (B); the Type part (A) is not used here.
      ctor.BaseConstructorArgs.Add(new CodePrimitiveExpression(product.GetType().AssemblyQualifiedName));
      ctor.BaseConstructorArgs.Add(new CodeArrayCreateExpression(CodeDomEx.MakeTypeReference<Type>(),
        services.Select(service => (CodeExpression)new CodeTypeOfExpression(service.B)).ToArray()));

      // create properties

      if (properties.IdBmpSplash.HasValue)
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((VsPackage o) => o.IdBmpSplash)),
          new CodePrimitiveExpression(properties.IdBmpSplash.Value)));
      // Only ids that have a value produce an assignment. For Visual Studio 10 and later the
      // clipart writer leaves the splash id null, so only the about-box icon is set. Property
      // names come from lambdas, so renaming those VsPackage members keeps the emitted code in
      // step.
      if (properties.IdIcoLogoForAboutbox.HasValue)
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((VsPackage o) => o.IdIcoLogoForAboutbox)),
          new CodePrimitiveExpression(properties.IdIcoLogoForAboutbox.Value)));

      return result;
    }

    IEnumerable<CodeTypeDeclaration> IEmitSourceFiles.CommitToSourceFiles()
    {
      return new[] { myPackageClass };
    }

    /// <summary>
    /// Derives the package's assembly, namespace and class names from the product name and a
    /// two-part Visual Studio version. It also exposes the package GUID and load key taken from
    /// Defines.
    /// </summary>
    [VsPackageAssemblyEmitterComponent]
    [EnvironmentComponent(Sharing.Product)]
    public class PackageInfo
    {
      private readonly IProductNameAndVersion myProduct;
      private readonly Version myVsVersion2;

      public PackageInfo([NotNull] IProductNameAndVersion product, [NotNull] Version vsVersion2)
      {
        myProduct = product;
        myVsVersion2 = vsVersion2;
      }

      /// <summary>
      /// Both convenience constructors only pick the product and version out of their argument and
      /// chain to the main constructor.
      /// </summary>
      public PackageInfo([NotNull] IProductNameAndVersion product, IVsEnvironmentInformation vsEnvironmentInformation)
        : this(product, vsEnvironmentInformation.VsVersion2)
      { }

      public PackageInfo(Installer installer)
        : this(installer.ApplicationDescriptor, installer.VsVersion)
      { }

      [NotNull]
      public string PackageAssembly_FullName
      {
        get
        {
          var so = Assembly.GetExecutingAssembly().FullName;
          var ic = so.IndexOf(",");
          // A display name with no comma gives just the local name.
          if (ic < 0) return PackageAssembly_LocalName;

          return PackageAssembly_LocalName + so.Substring(ic);
        }
      }

      [NotNull]
      public string PackageAssembly_LocalName
      {
        get
        {
          // ToString(2) keeps only major and minor, so a version of 10.0.30319 yields "v10.0".
          return string.Format("JetBrains.{0}.Product.VisualStudio.v{1}.Package",
            myProduct.ProductName, myVsVersion2.ToString(2));
        }
      }

      [NotNull]
      public string PackageClass_FullName
      {
        get { return PackageClass_Namespace + "." + PackageClass_LocalName; }
      }

      [NotNull]
      public string PackageClass_LocalName
      {
        get { return myProduct.ProductName + "VsPackage"; }
      }

      [NotNull]
      public string PackageClass_Namespace
      {
        get
        {
          return string.Format("JetBrains.{0}.Product.VisualStudio.Customization", myProduct.ProductName);
        }
      }

      public Guid PackageGuid
      {
        get { return Defines.GuidVsPackageCoClass; }
      }

      /// <exception cref="System.InvalidOperationException"/>
      public PackageLoadKeyInfo PackageLoadKey
      {
        get
        {
          var plk = Defines.VsPackageLoadKey;
          // There is no fallback: an empty define throws here, before any parsing.
          if (plk.IsEmpty()) throw new InvalidOperationException("The Package Load Key information must be defined in #defines under the VsPackageLoadKey property to register the product as a Visual Studio package.");
          return PackageLoadKeyInfo.Parse(plk);
        }
      }

      /// <summary>
      /// Holds the five semicolon-separated load-key fields after validation.
      /// </summary>
      public class PackageLoadKeyInfo
      {
        [NotNull]
        public readonly string CompanyName;
        [NotNull]
        public readonly string PLK;
        [NotNull]
        public readonly string ProductName;
        [NotNull]
        public readonly string ProductVersion2;
        [NotNull]
        public readonly string VsMinEdition;

        /// <exception cref="System.ArgumentNullException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public PackageLoadKeyInfo([NotNull] string companyName, [NotNull] string productName,
          [NotNull] string productVersion2, [NotNull] string vsMinEdition, [NotNull] string plk)
        {
          // Empty strings are rejected with ArgumentNullException as well, not only null.
          if (companyName.IsEmpty()) throw new ArgumentNullException("companyName");
          if (productName.IsEmpty()) throw new ArgumentNullException("productName");
          if (productVersion2.IsEmpty()) throw new ArgumentNullException("productVersion2");
          if (vsMinEdition.IsEmpty()) throw new ArgumentNullException("vsMinEdition");
          if (plk.IsEmpty()) throw new ArgumentNullException("plk");

          // "11.0" passes. "11.0.1" is rejected because Build is set. A string Version cannot
          // parse makes the Version constructor throw instead.
          var pv = new Version(productVersion2);
          if (pv.Major == -1 || pv.Minor == -1 || pv.Build != -1 || pv.Revision != -1)
            throw new InvalidOperationException(string.Format("The product version number string {0} must be a two-component version number.", productVersion2));

          // The comparison is exact and case-sensitive, so "Standard" fails.
          if (vsMinEdition != "standard")
            throw new InvalidOperationException("We currently only expect “standard” as the minimum VS edition, pls relax the constraint if you ever need other values.");

          CompanyName = companyName;
          ProductName = productName;
          ProductVersion2 = productVersion2;
          VsMinEdition = vsMinEdition;
          PLK = plk;
        }

        /// <exception cref="System.ArgumentNullException"/>
        /// <exception cref="System.InvalidOperationException"/>
        [NotNull]
        public static PackageLoadKeyInfo Parse([NotNull] string value)
        {
          if (value.IsEmpty()) throw new ArgumentNullException("value");

          // Parts are not trimmed. For example, "Co;Foo;1.0;standard;KEY" gives five parts. A key
          // that itself contains ';' gives more than five parts and is rejected.
          var split = value.Split(new[] { ';' });
          if (split.Length != 5)
            throw new InvalidOperationException("The PLK string must consist of the five parts in format “CompanyName;ProductName;ProductVersion2;VsMinEdition;PLK”.");

          for (var index = 0; index < split.Length; index++)
          {
            var part = split[index];
            // The error message numbers parts from 1, so the first field is reported as #1.
            if (part.IsEmpty()) throw new InvalidOperationException(string.Format("The PLK part #{0:N0} is empty.", index + 1));
          }

          return new PackageLoadKeyInfo(split[0], split[1], split[2], split[3], split[4]);
        }

        public override string ToString()
        {
          // The fields are rejoined in Parse's order with ';', so parsing this string yields equal
          // fields.
          return new[] { CompanyName, ProductName, ProductVersion2, VsMinEdition, PLK }.AggregateString(";");
        }
      }
    }

    /// <summary>
    /// A null member means no such resource. A default instance therefore requests no clipart
    /// assignments.
    /// </summary>
    public struct PackageClipartResourceIds
    {
      public uint? IdBmpSplash;
      public uint? IdIcoLogoForAboutbox;
    }
  }
}
