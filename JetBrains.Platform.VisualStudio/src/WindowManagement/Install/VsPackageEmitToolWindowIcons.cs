/*
 * Gathers the icons of all tool window descriptors in the parts catalogue and allocates a
 * window-frame bitmap resource for each one. It then uses CodeDOM to build a class that maps each
 * ProductNeutralId to its resource ID. The constructor does all of this work. The three Commit
 * methods hand back the results to the package assembly emitter: the bitmaps, the package service
 * registration and the generated type.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.Parts;
using JetBrains.Reflection;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.Install.VsPackageAssembly;

namespace JetBrains.VsIntegration.WindowManagement.Install
{
  [VsPackageAssemblyEmitterComponent]
  public class VsPackageEmitToolWindowIcons : IEmitBitmapResources, IEmitSourceFiles, IEmitPackageServices
  {
    private readonly CodeTypeDeclaration myCodeResourceMapping;

    /// <summary>
    /// Pairs of ProductNeutralId and allocated bitmap, ordered by id.
    /// </summary>
    private readonly List<JetTuple<string, BitmapResource>> myIcons;

    /// <summary>
    /// Registers the generated class as the implementation of IVsToolWindowIconResourceIds among
    /// the package services.
    /// </summary>
    private readonly JetTuple<Type, CodeTypeReference> myPackageService;

    public VsPackageEmitToolWindowIcons(IPartsCatalogue catalog, ProductIconClassesIndex iconindex, BitmapResourceAllocator bitmaps)
    {
      Logger.LogMessage("Collecting tool window icons.");
      myIcons = new List<JetTuple<string, BitmapResource>>();
      // Must run before EmitResourceMapping, which reads the filled list.
      CollectIcons(iconindex, bitmaps, catalog, myIcons);
      myCodeResourceMapping = EmitResourceMapping(myIcons);
      // The reference is by name only, so it resolves to the generated class in the emitted
      // package.
      myPackageService = JetTuple.Of<Type, CodeTypeReference>(typeof(IVsToolWindowIconResourceIds), new CodeTypeReference(myCodeResourceMapping.Name));
    }

    private static void CollectIcons(ProductIconClassesIndex iconindex, BitmapResourceAllocator bitmaps, IPartsCatalogue catalog, List<JetTuple<string, BitmapResource>> iconids)
    {
      IEnumerable<PartCatalogueType> parts = CatalogueAttributePartsEx.GetPartsWithAttribute<ToolWindowDescriptorAttribute>(catalog);

      var icons = parts.Select(parttype =>
      {
        PartCatalogueAttribute attribute = CatalogueAttributePartsEx.GetSingleAttribute(parttype, typeof(ToolWindowDescriptorAttribute));
        string productNeutralId = attribute.TryGetProperty<ToolWindowDescriptorAttribute, string>(o => o.ProductNeutralId);
        // One descriptor without an id fails the whole emit.
        if(StringUtil.IsEmpty(productNeutralId))
          throw new InvalidOperationException("There is a tool window descriptor attribute without a ProductNeutralId assigned.");
        // Icon is read as a catalogue type, so the icon class never has to be loaded.
        var iconType = (PartCatalogueType)attribute.TryGetProperty<ToolWindowDescriptorAttribute, object>(o => (object)o.Icon);
        if(iconType == null)
          throw new InvalidOperationException(string.Format("The {0} tool window descriptor attribute does not specify the icon.", StringUtil.QuoteIfNeeded(productNeutralId)));
        CompiledIconId iconId = iconindex.GetIconId(iconType.FullName, parttype.Assembly.AssemblyName, string.Format("Tool Window {0}", StringUtil.QuoteIfNeeded(productNeutralId)));
        return new {ProductNeutralId = productNeutralId, IconId = iconId};
      });
      // Orders by id, not by catalogue order.
      icons = icons.OrderBy(tuple => tuple.ProductNeutralId);

      // The query is lazy, so the lambda above runs here, in sorted order; its exceptions surface
      // at this line, and bitmaps are allocated in id order.
      iconids.AddRange(icons.Select(tuple => JetTuple.Of<string, BitmapResource>(tuple.ProductNeutralId, bitmaps.Allocate(tuple.IconId, VsBitmapResourceKind.WindowFrameBitmap))));
      iconids.ForEach(tuple => Logger.LogMessage("Tool window {0} collected icon {1}.", StringUtil.QuoteIfNeeded(tuple.A), StringUtil.QuoteIfNeeded(tuple.B.Bitmap.ToString())));
    }

    private static CodeTypeDeclaration EmitResourceMapping(List<JetTuple<string, BitmapResource>> iconids)
    {
      // Trimming the leading 'I' names the generated class VsToolWindowIconResourceIds. It is
      // public and sealed.
      var type = new CodeTypeDeclaration(typeof(IVsToolWindowIconResourceIds).Name.TrimStart('I')) {IsClass = true, Attributes = MemberAttributes.Public | MemberAttributes.Final};
      type.BaseTypes.Add(CodeDomEx.MakeTypeReference(typeof(IVsToolWindowIconResourceIds)));
      // Marks the class [EnvironmentComponent(Sharing.Product)] so it is created as a component.
      type.CustomAttributes.Add(new CodeAttributeDeclaration(CodeDomEx.MakeTypeReference<EnvironmentComponentAttribute>(), new CodeAttributeArgument(new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(CodeDomEx.MakeTypeReference<Sharing>()), ReflectionExtensions.GetStaticMemberName(() => Sharing.Product)))));

      // The map field
      CodeTypeReference typeMap = CodeDomEx.MakeTypeReference(typeof(IDictionary<string, int>));
      var fieldMap = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "MapProductNeutralIdToResourceIdField");
      type.Members.Add(new CodeMemberField(typeMap, "MapProductNeutralIdToResourceIdField"));

      // The lookup method
      var method = new CodeMemberMethod
      {
        Name = ReflectionExtensions.GetInstanceMemberName<IVsToolWindowIconResourceIds, Func<string, int?>>(o => o.TryGetIconResourceId),
        Attributes = MemberAttributes.Public,
        PrivateImplementationType = CodeDomEx.MakeTypeReference(typeof(IVsToolWindowIconResourceIds))
      };
      // PrivateImplementationType makes this an explicit implementation of the interface method.
      type.Members.Add(method);
      method.Parameters.Add(new CodeParameterDeclarationExpression(CodeDomEx.MakeTypeReference<string>(), "ProductNeutralId"));
      method.ReturnType = CodeDomEx.MakeTypeReference<int?>();
      // The generated method throws ArgumentNullException for a null id.
      method.Statements.Add(CodeDomEx.ArgumentNullException("ProductNeutralId"));
      method.Statements.Add(new CodeVariableDeclarationStatement(CodeDomEx.MakeTypeReference<int>(), "Value"));
      var invokeTryGetValue = new CodeMethodInvokeExpression(fieldMap, "TryGetValue", new CodeArgumentReferenceExpression("ProductNeutralId"), new CodeDirectionExpression(FieldDirection.Out, new CodeVariableReferenceExpression("Value")));
      CodeStatement returnValue = new CodeMethodReturnStatement(new CodeVariableReferenceExpression("Value"));
      CodeStatement returnDefault = new CodeMethodReturnStatement(new CodeDefaultValueExpression(CodeDomEx.MakeTypeReference<int?>()));
      // The generated body returns Value when the map holds the id, and otherwise returns
      // default(int?), which is null for unknown ids.
      method.Statements.Add(new CodeConditionStatement(invokeTryGetValue, new[] {returnValue}, new[] {returnDefault}));

      // The constructor which fills the map
      var ctor = new CodeConstructor {Attributes = MemberAttributes.Public};
      type.Members.Add(ctor);
      // Each icon becomes one Add call in the generated constructor, for example Add("<id>",
      // <ResourceID>). Because Dictionary.Add rejects repeated keys, two descriptors with the same
      // ProductNeutralId would make the generated constructor throw at run time.
      ctor.Statements.Add(new CodeAssignStatement(fieldMap, new CodeObjectCreateExpression(CodeDomEx.MakeTypeReference(typeof(Dictionary<string, int>)))));
      foreach(JetTuple<string, BitmapResource> tuple in iconids)
      {
        string sAdd = ReflectionExtensions.GetInstanceMemberName<IDictionary<string, int>, Action<string, int>>(o => o.Add);
        ctor.Statements.Add(new CodeMethodInvokeExpression(fieldMap, sAdd, new CodePrimitiveExpression(tuple.A), new CodePrimitiveExpression(tuple.B.ResourceID)));
      }

      return type;
    }

    IEnumerable<BitmapResource> IEmitBitmapResources.CommitToResources()
    {
      // Returns the allocated bitmaps in the same id order.
      return myIcons.Select(tuple => tuple.B);
    }

    IEnumerable<JetTuple<Type, CodeTypeReference>> IEmitPackageServices.CommitToPackageServices()
    {
      return new[] {myPackageService};
    }

    public IEnumerable<CodeTypeDeclaration> CommitToSourceFiles()
    {
      return new[] {myCodeResourceMapping};
    }
  }
}
