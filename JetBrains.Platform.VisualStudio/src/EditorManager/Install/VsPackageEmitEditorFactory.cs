/*
 * Builds CodeDOM source for a sealed, product-specific subclass of each abstract editor factory
 * type named by an InstallVsEditorFactoryAttribute on the catalogue's assemblies. The constructor
 * does all the work up front: for each attribute it resolves the factory type, validates it, emits
 * a class declaration and stores it in myClasses. A failure on one attribute is logged and the
 * loop moves on. Both commit methods later hand out that same list, once as source declarations
 * and once as package service entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.CodeDom;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.Parts;
using JetBrains.Util;
using JetBrains.Annotations;
using JetBrains.Reflection;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.VsIntegration.Install.VsPackageAssembly;
using JetBrains.DataFlow;

namespace JetBrains.VsIntegration.EditorManager.Install
{
  [VsPackageAssemblyEmitterComponent]
  public class VsPackageEmitEditorFactory :
    IEmitSourceFiles,
    IEmitPackageServices
  {
    public VsPackageEmitEditorFactory(IPartsCatalogue catalog, IProductNameAndVersion product)
    {

      Logger.LogMessage("Emitting editor factory product-specific implementation classes.");

      foreach (var assyPart in (from assy in catalog.GetAssemblies() from attribute in assy.GetAttributes<InstallVsEditorFactoryAttribute>() select attribute))
      {
        try
        {
          // Single throws if the attribute carries no PartCatalogueType property value or more
          // than one, and Bind turns the catalogue type into the runtime Type used below.
          var typeFactory = assyPart.GetProperties().SelectNotNull(prop => prop.Value as PartCatalogueType).Single("Can't find the Type parameter on the InstallVsEditorFactoryAttribute attribute.",
                                                                                                                    "Ambiguous Type parameter on the InstallVsEditorFactoryAttribute attribute.").Bind();

          AssertValidFactoryType(typeFactory);

          myClasses.Add(EmitFactoryClass(typeFactory, product));
        }
        catch (Exception e)
        {
          // Swallowing here means a faulty attribute just yields no emitted class, while the other
          // attributes are still processed.
          Logger.LogException(e);
        }
      }
    }

    #region Implementation details

    /// <summary>
    /// Checks three rules in order, failing on the first broken one: the type is abstract, has no
    /// GuidAttribute of its own or inherited, and implements IVsEditorFactory.
    /// </summary>
    static void AssertValidFactoryType([NotNull] Type typeFactory)
    {
      if (typeFactory == null) throw new ArgumentNullException("typeFactory");

      if (!typeFactory.IsAbstract)
        throw new InvalidOperationException(string.Format("The factory base class {0} is not valid because it is not an abstract class. The abstarct modifier is enforced to emphasize that a derived class is emitted.", typeFactory.FullName.QuoteIfNeeded()));

      // The GUID is emitted on the derived class instead, computed from both the factory type and
      // the product.
      if (typeFactory.GetCustomAttributes(typeof(GuidAttribute), true).Any())
        throw new InvalidOperationException(string.Format("The factory base class {0} is not valid because it has a GUID defined manually. Hard-coded GUIDs are not allowed because they must be different per-product.", typeFactory.FullName.QuoteIfNeeded()));

      if (!typeof(IVsEditorFactory).IsAssignableFrom(typeFactory))
        throw new InvalidOperationException(string.Format("The factory base class {0} is not valid because it does not implement the {1} interface.", typeFactory.FullName.QuoteIfNeeded(), typeof(IVsEditorFactory).Name.QuoteIfNeeded()));
    }

    static CodeTypeDeclaration EmitFactoryClass([NotNull] Type typeFactory, IProductNameAndVersion product)
    {
      if (typeFactory == null) throw new ArgumentNullException("typeFactory");

      var emitted = new CodeTypeDeclaration(VsEditorFactoryHelpers.GetEmittedFactoryClassLocalName(typeFactory)) { TypeAttributes = TypeAttributes.Sealed | TypeAttributes.Public, IsClass = true };
      emitted.BaseTypes.Add(typeFactory.MakeTypeReference());

      // Emits [EnvironmentComponent(Sharing.Product)]. The member name is read through an
      // expression, so renaming Sharing.Product keeps the generated text in step.
      emitted.CustomAttributes.Add(new CodeAttributeDeclaration(
                                     typeof(EnvironmentComponentAttribute).MakeTypeReference(),
                                     new CodeAttributeArgument(new CodeFieldReferenceExpression(
                                                                 new CodeTypeReferenceExpression(typeof(Sharing).MakeTypeReference()),
                                                                 ReflectionExtensions.GetStaticMemberName((() => Sharing.Product))))));
      emitted.CustomAttributes.Add(new CodeAttributeDeclaration(
                                     typeof(GuidAttribute).MakeTypeReference(),
                                     new CodeAttributeArgument(new CodePrimitiveExpression(VsEditorFactoryHelpers.GetFactoryGuid(typeFactory, product).ToString("D").ToUpperInvariant()))));

      var ctor = new CodeConstructor { Attributes = MemberAttributes.Public };
      emitted.Members.Add(ctor);
      // Lifetime and IVsRegisterEditors are always constructor parameters, even when the base
      // constructor doesn't take them, because the registration call emitted below needs both.
      var parameters = new List<Type> {typeof (Lifetime), typeof (IVsRegisterEditors)};

      // Exactly one public, protected or protected internal instance constructor must exist;
      // private and internal-only ones are ignored.
      var ctorBase = typeFactory.GetConstructors(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Where(constructor => constructor.IsPublic || constructor.IsFamily || constructor.IsFamilyOrAssembly)
        .Single(string.Format("There're no public or family constructors on the {0} editor factory type.", typeFactory.FullName.QuoteIfNeeded()),
                string.Format("There're ambiguous public constructors on the {0} editor factory type.", typeFactory.FullName.QuoteIfNeeded()));
      // Except is a set operation, so types already listed are dropped, and a type the base
      // constructor takes twice becomes a single emitted parameter passed to both slots.
      parameters.AddRange(ctorBase.GetParameters().Select(param => param.ParameterType).Except(parameters));
      // Sorting by simple type name gives a fixed order. For a base constructor taking ISolution,
      // the list sorts to ISolution, IVsRegisterEditors, Lifetime, named Param00, Param01,
      // Param02.
      parameters.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.Ordinal));

      Func<int, string> FNameParam = i => string.Format("Param{0:00}", i);
      // Maps a type back to its generated parameter name, and throws if the type was never added
      // to the parameter list.
      Func<Type, string> FFindParam = type =>
      {
        var index = parameters.IndexOf(type);
        if (index < 0)
          throw new InvalidOperationException(string.Format("Unexpected parameter reference of type {0}.", type.FullName.QuoteIfNeeded()));

        return FNameParam(index);
      };

      ctor.Parameters.AddRange(parameters.Select((typeParam, index) => new CodeParameterDeclarationExpression(typeParam.MakeTypeReference(), FNameParam(index))).ToArray());
      // Base arguments follow the base constructor's own order, each found by type rather than by
      // position.
      ctor.BaseConstructorArgs.AddRange((from param in ctorBase.GetParameters() select (CodeExpression)new CodeVariableReferenceExpression(FFindParam(param.ParameterType))).ToArray());

      // The cast to the Action type picks the RegisterVsEditorFactory overload whose name is
      // taken.
      string methodName = ReflectionExtensions.GetStaticMemberName((() => (Action<Lifetime, IVsEditorFactory, IVsRegisterEditors>)VsEditorFactoryHelpers.RegisterVsEditorFactory));
      var invocation = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof (VsEditorFactoryHelpers).MakeTypeReference()), methodName);
      // The invocation is added before its arguments are filled in; this works because the
      // statement holds the same object that is changed below.
      ctor.Statements.Add(invocation);
      invocation.Parameters.Add(new CodeVariableReferenceExpression(FFindParam(typeof(Lifetime))));
      invocation.Parameters.Add(new CodeThisReferenceExpression());
      invocation.Parameters.Add(new CodeVariableReferenceExpression(FFindParam(typeof(IVsRegisterEditors))));

      return emitted;
    }

    #endregion

    #region Impl of IEmitSourceFiles

    IEnumerable<JetTuple<Type, CodeTypeReference>> IEmitPackageServices.CommitToPackageServices()
    {
      // Each emitted class is exposed as an object-typed service, referenced only by its simple
      // name.
      return from type in myClasses select JetTuple.Of(typeof (object), new CodeTypeReference(type.Name));
    }

    IEnumerable<CodeTypeDeclaration> IEmitSourceFiles.CommitToSourceFiles()
    {
      return myClasses;
    }

    /// <summary>
    /// Filled only by the constructor and then read by both commit methods.
    /// </summary>
    private readonly IList<CodeTypeDeclaration> myClasses = new List<CodeTypeDeclaration>();
    #endregion
  }
}
