/*
 * Builds CodeDOM class declarations that register highlighter formats with the Visual Studio
 * editor. Run_Highlighter turns one highlighter registration attribute into a public
 * ClassificationFormatDefinition subclass. That class carries MEF export, name, display-name and
 * order attributes, an exported ClassificationTypeDefinition field, and a constructor that assigns
 * font, color and opacity settings read from the attribute. Two helpers supply values for it:
 * Run_Highlighter_Priorities picks the order anchors, and Run_Highlighter_TryParseColor turns
 * color strings into Color.FromArgb calls. The emitter exposes whatever myCodeFiles holds through
 * CommitToSourceFiles.
 */
#region Using Directives

using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Parts;
using JetBrains.Reflection;
using JetBrains.TextControl.Markup;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Install.VsPackageAssembly;
using FontStyle = System.Drawing.FontStyle;

#endregion

namespace JetBrains.VsIntegration.DevTen.Markup.FormatDefinitions.Install
{
  [VsPackageAssemblyEmitterComponent]
  public class VsPackageEmitVsClassificationFormatDefinitions : IEmitSourceFiles
  {
    /// <summary>
    /// Declarations handed out by CommitToSourceFiles.
    /// </summary>
    readonly IList<CodeTypeDeclaration> myCodeFiles = new List<CodeTypeDeclaration>();

    public VsPackageEmitVsClassificationFormatDefinitions(IApplicationDescriptor product, IPartsCatalogue catalog, IVsEnvironmentInformation vsEnvironmentInformation)
    {
      Logger.LogMessage("Emitting classification format definitions for highlighters.");
      // VsVersion2 is cast to Version and compared against 10.0; older hosts only get a log
      // message, and the constructor returns early.
      if ((Version) vsEnvironmentInformation.VsVersion2 < new Version(10,0,0,0))
      {
        Logger.LogMessage("VsPackageEmitVsClassificationFormatDefinitions skipped, not needed in this Visual Studio version.");
        return;
      }
    }

    /// <summary>
    /// Produces one generated class for a highlighter registration; the product supplies the
    /// classification name prefix, and vsVersion selects version-specific workarounds.
    /// </summary>
    static CodeTypeDeclaration Run_Highlighter (PartCatalogueAttribute partattr, IApplicationDescriptor product, Version vsVersion)
    {
      var id = partattr.GetProperty<string>("id");
      // The classification name is the product name, a space and the id; for example, product
      // "Foo" and id "Bar" give "Foo Bar".
      var sClassificationName = VsHighlighterClassificationHelper.HighlighterId_To_ClassificationName(id, product);
      var sPresentableName = partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.PresentableName);
      // A highlighter without a presentable name is shown under its classification name.
      if (sPresentableName.IsEmpty()) sPresentableName = sClassificationName;
      var eClassificationName = new CodePrimitiveExpression(sClassificationName);
      var ePresentableName = new CodePrimitiveExpression(sPresentableName);

      // Log it.
      Logger.LogMessage(string.Format("Classification Format Definition for {0}.", id.QuoteIfNeeded()));

      // Define a classification format definition for each highlighter.
      var fmtdef = new CodeTypeDeclaration
        {
          IsClass = true,
          Attributes = MemberAttributes.Public | MemberAttributes.Final
        };
      // The generated type name depends only on the id, so each highlighter gets its own class.
      fmtdef.Name = "ClassificationDefinition" + StringUtil.MakeUpperCamelCaseName(id);
      fmtdef.BaseTypes.Add(typeof (ClassificationFormatDefinition).MakeTypeReference());

      // Add some annotations.
      fmtdef.CustomAttributes.Add(new CodeAttributeDeclaration(
        typeof (NameAttribute).MakeTypeReference(),
        new CodeAttributeArgument(eClassificationName)
        ));
      // The display name is emitted twice, once with the System.ComponentModel attribute and once
      // with the Visual Studio Utilities attribute, both with the same value.
      fmtdef.CustomAttributes.Add(new CodeAttributeDeclaration(
        typeof (System.ComponentModel.DisplayNameAttribute).MakeTypeReference(),
        new CodeAttributeArgument(ePresentableName)
        ));
      fmtdef.CustomAttributes.Add(new CodeAttributeDeclaration(
        typeof (Microsoft.VisualStudio.Utilities.DisplayNameAttribute).MakeTypeReference(),
        new CodeAttributeArgument(ePresentableName)
        ));
      // The named argument's property name is taken from a lambda, so it follows the real
      // ClassificationTypeNames member.
      fmtdef.CustomAttributes.Add(new CodeAttributeDeclaration(
        typeof (ClassificationTypeAttribute).MakeTypeReference(),
        new CodeAttributeArgument(
          ReflectionExtensions.GetInstanceMemberName((ClassificationTypeAttribute o) => o.ClassificationTypeNames),
          eClassificationName
          )
        ));
      var orderAttribute = new CodeAttributeDeclaration(typeof (OrderAttribute).MakeTypeReference());
      // A and B of the returned pair become the After and Before arguments of the Order attribute,
      // placing this format between two named anchors.
      var jtAfterBefore = Run_Highlighter_Priorities(partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.VSPriority), id);
      orderAttribute.Arguments.Add(new CodeAttributeArgument(ReflectionExtensions.GetInstanceMemberName((OrderAttribute o) => o.After), new CodePrimitiveExpression(jtAfterBefore.A)));
      orderAttribute.Arguments.Add(new CodeAttributeArgument(ReflectionExtensions.GetInstanceMemberName((OrderAttribute o) => o.Before), new CodePrimitiveExpression(jtAfterBefore.B)));
      fmtdef.CustomAttributes.Add(orderAttribute);
      // Exporting as EditorFormatDefinition is what lets the editor's MEF composition find the
      // generated class.
      fmtdef.CustomAttributes.Add(new CodeAttributeDeclaration(
        typeof (ExportAttribute).MakeTypeReference(),
        new CodeAttributeArgument(
          new CodeTypeOfExpression(typeof (EditorFormatDefinition).MakeTypeReference())
          )
        ));
      // UserVisible(true) lets the format appear in the Fonts and Colors options.
      fmtdef.CustomAttributes.Add(new CodeAttributeDeclaration(
        typeof (UserVisibleAttribute).MakeTypeReference(),
        new CodeAttributeArgument(new CodePrimitiveExpression(true))
        ));

      // Define a static ClassificationTypeDefinition field.
      var fieldName = typeof (ClassificationTypeDefinition).Name;
      // The generated classification type uses the editor's "formal language" classification as
      // its base definition.
      var typeName = "formal language";
      // The field is exported with the same Name as the format definition, which pairs the
      // classification type with its format.
      var classificationdef = new CodeMemberField(typeof (ClassificationTypeDefinition).MakeTypeReference(), fieldName)
        {
          Attributes = MemberAttributes.Public
        };
      fmtdef.Members.Add(classificationdef);

      // Add some annotations.
      classificationdef.CustomAttributes.Add(new CodeAttributeDeclaration(typeof (ExportAttribute).MakeTypeReference()));
      classificationdef.CustomAttributes.Add(new CodeAttributeDeclaration(
        typeof (NameAttribute).MakeTypeReference(),
        new CodeAttributeArgument(eClassificationName)
        ));
      classificationdef.CustomAttributes.Add(new CodeAttributeDeclaration(
        typeof (BaseDefinitionAttribute).MakeTypeReference(),
        new CodeAttributeArgument(new CodePrimitiveExpression(typeName))
        ));

      // Define the ctor.
      var ctor = new CodeConstructor { Attributes = MemberAttributes.Public };
      fmtdef.Members.Add(ctor);

      if (vsVersion == new Version(11,0,0,0))
      {
        // This comment is written into the generated constructor, not into this emitter.
        ctor.Statements.Add(new CodeCommentStatement("NOTE: the following line is a workaround for a VS11 Beta bug."));
        ctor.Statements.Add(new CodeAssignStatement(
                              new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.DisplayName)),
                              ePresentableName
                              ));
      }

      // Obtain and process the raw settings.
      var sFontFamily = partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.FontFamily);
      var fontStyle = partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.FontStyle);
      // A font family turns the style bits into a full Typeface; without one, they become IsBold
      // and IsItalic.
      var bFontFamily = !sFontFamily.IsEmpty();
      if (bFontFamily)
      {
        var eTypefam_FontFamily = sFontFamily.IsEmpty()
          ? (CodeExpression) new CodeObjectCreateExpression(typeof (System.Windows.Media.FontFamily).MakeTypeReference())
          : new CodeObjectCreateExpression(typeof (System.Windows.Media.FontFamily).MakeTypeReference(), new CodePrimitiveExpression(sFontFamily));

        // Only the Italic bit of the font style is read here; the other bits do not affect the
        // style.
        var eTypefam_FontStyle = new CodePropertyReferenceExpression(
          new CodeTypeReferenceExpression(typeof (System.Windows.FontStyles).MakeTypeReference()),
          (fontStyle & FontStyle.Italic) != 0 ? ReflectionExtensions.GetStaticMemberName(() => FontStyles.Italic) : ReflectionExtensions.GetStaticMemberName(() => FontStyles.Normal)
          );

        // Only the Bold bit decides the weight; for example, Bold|Italic gives Italic style and
        // Bold weight.
        var eTypefam_FontWeight = new CodePropertyReferenceExpression(
          new CodeTypeReferenceExpression(typeof(FontWeights).MakeTypeReference()),
          (fontStyle & FontStyle.Bold) != 0 ? ReflectionExtensions.GetStaticMemberName(() => FontWeights.Bold) : ReflectionExtensions.GetStaticMemberName(() => FontWeights.Normal)
          );

        // Stretch is always Normal, because the attribute has no setting for it.
        var eTypefam_FontStretches = new CodePropertyReferenceExpression(
          new CodeTypeReferenceExpression(typeof (System.Windows.FontStretches).MakeTypeReference()),
          ReflectionExtensions.GetStaticMemberName(() => FontStretches.Normal)
          );

        // The arguments follow the Typeface constructor order: family, style, weight, stretch.
        var eTypeface = new CodeObjectCreateExpression(
          typeof (Typeface).MakeTypeReference(),
          eTypefam_FontFamily,
          eTypefam_FontStyle,
          eTypefam_FontWeight,
          eTypefam_FontStretches
          );  

        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.FontTypeface)),
          eTypeface
          ));
      }
      // When a typeface was emitted, bold is already in its weight, so IsBold is only set when no
      // font family was given.
      if (!bFontFamily && (fontStyle & FontStyle.Bold) != 0)
      {
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.IsBold)),
          new CodePrimitiveExpression(true)
          ));
      }
      // Italic is handled the same way as bold: set only when no typeface carries it.
      if (!bFontFamily && (fontStyle & FontStyle.Italic) != 0)
      {
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.IsItalic)),
          new CodePrimitiveExpression(true)
          ));
      }
      var fontSize = partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.FontSize);
      // A size of 0 means no size is set, and no assignment is emitted; any other value is widened
      // to double for FontRenderingSize.
      if (fontSize != 0)
      {
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.FontRenderingSize)),
          new CodePrimitiveExpression((double) fontSize)
          ));
      }
      var sForeground = partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.ForegroundColor);
      var sBackground = partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.BackgroundColor);
      // Opacities are nullable, so null, rather than zero, marks them as absent.
      var nForegroundOpacity = partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.ForegroundOpacity);
      var nBackgroundOpacity = partattr.TryGetProperty((RegisterHighlighterAttribute o) => o.BackgroundOpacity);

      // This applies to every 10.x version; colors are kept and only the opacities are dropped.
      if (vsVersion.Major == 10)
      {
        // Workaround a bug in the VS10 env.
        // The format definitions become empty
        // if the Foreground color and background color are sepcified,
        // together with the foreground and background opacities.
        if (!sForeground.IsEmpty() || !sBackground.IsEmpty())
          if (nForegroundOpacity != null || nBackgroundOpacity != null)
          {
            // An error is logged, but the generated class is still produced, just without
            // opacities.
            Logger.LogError(string.Format("RegisterHighlighterAttribute with ID {0} specified colors and opacities at the same time. Due to a bug in VS10 causing Fonts'n'Colors to get empty, this combination is not allowed. Opacity will be ignored.", id.QuoteIfNeeded()));
            nBackgroundOpacity = null;
            nForegroundOpacity = null;
            nBackgroundOpacity = null;
          }
      }

      // Take care of colors and opacity values.
      var foreground = Run_Highlighter_TryParseColor(sForeground, id);
      // A null expression means the color was absent or unparsable, so no assignment is emitted
      // and the editor default applies.
      if (foreground != null)
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.ForegroundColor)),
          foreground
          ));
      var background = Run_Highlighter_TryParseColor(sBackground, id);
      if (background != null)
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.BackgroundColor)),
          background
          ));

      // Opacity values are written as literals taken from the nullable's value.
      if (nForegroundOpacity != null)
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.ForegroundOpacity)),
          new CodePrimitiveExpression(nForegroundOpacity.Value)
          ));
      if (nBackgroundOpacity != null)
        ctor.Statements.Add(new CodeAssignStatement(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), ReflectionExtensions.GetInstanceMemberName((ClassificationFormatDefinition o) => o.BackgroundOpacity)),
          new CodePrimitiveExpression(nBackgroundOpacity.Value)
          ));

      return fmtdef;
    }

    /// <summary>
    /// Maps the attribute's VSPriority to a pair of order anchor names; A is the After anchor and B
    /// is the Before anchor.
    /// </summary>
    [NotNull]
    static JetTuple<string, string> Run_Highlighter_Priorities (int vspriority, string sRawId)
    {
      switch (vspriority)
      {
        // Priority 40 sits between the syntax and analysis anchors, the same as the default.
        case 40:
          return JetTuple.Of("SyneLio Addin Syntax Priority", "SyneLio Addin Analysis Priority");
        // Priorities 60 and 850 share the slot between the analysis and highlight anchors.
        case 60:
        case 850:
          return JetTuple.Of("SyneLio Addin Analysis Priority", "SyneLio Addin Highlight Priority");
        // Only exactly 10001 gets the top slot; any other unlisted value falls to the default.
        case 10001:
          return JetTuple.Of("SyneLio Addin Highlight Priority", "SyneLio Addin Top Priority");
        default:
          // Default to Syntax, Analysis.
          return JetTuple.Of("SyneLio Addin Syntax Priority", "SyneLio Addin Analysis Priority");
      }
    }

    /// <summary>
    /// Returns a CodeDOM call that rebuilds the color from its channels, or null (after logging an
    /// error) when the string is empty or cannot be parsed.
    /// </summary>
    static CodeExpression Run_Highlighter_TryParseColor (string sColor, string sRawId)
    {
      if (sColor.IsEmpty()) return null;
      // Everything up to and including the first colon is dropped; for example, "Palette:Red"
      // becomes "Red", while "Red" stays unchanged.
      if (sColor.Contains(":"))
        sColor = sColor.Substring(sColor.IndexOf(":", StringComparison.Ordinal) + 1);

      // Must contain name after colon.
      if (sColor.IsEmpty())
      {
        // This is reached for input that ends in a colon, such as "Palette:", which leaves nothing
        // to parse.
        Logger.LogError(string.Format("RegisterHighlighterAttribute with ID {0} sets an invalid color value {1} because it has no color name after the colon separator.", sRawId.QuoteIfNeeded(), sColor.QuoteIfNeeded()));
        return null;
      }

      Color color;
      try
      {
        // ColorConverter accepts named colors and hex forms; for example, "#FF0000" parses to
        // A=255, R=255, G=0, B=0, and bad input throws.
        color = (Color)(ColorConverter.ConvertFromString(sColor));
      }
      catch (Exception ex)
      {
        Logger.LogError(string.Format("RegisterHighlighterAttribute with ID {0} sets an unexpected color value {1} which cannot be parsed as a color. {2}", sRawId.QuoteIfNeeded(), sColor.QuoteIfNeeded(), ex.RenderException().Message));
        return null;
      }

      var ePropref_Color = new CodeTypeReferenceExpression(typeof (Color).MakeTypeReference());
      // The lambda only yields the method name "FromArgb"; its dummy arguments are never used.
      var sColor_Color_ctor = ReflectionExtensions.GetStaticMemberName(() => Color.FromArgb(1, 1, 1, 1));
      // The parsed channels are emitted as byte literals, so the generated code builds the color
      // directly and does not parse the string again.
      var eMethodInvoke_ColorCreate = new CodeMethodInvokeExpression(
        ePropref_Color,
        sColor_Color_ctor,
        new CodePrimitiveExpression(color.A),
        new CodePrimitiveExpression(color.R),
        new CodePrimitiveExpression(color.G),
        new CodePrimitiveExpression(color.B)
        );
      return eMethodInvoke_ColorCreate;
    }

    IEnumerable<CodeTypeDeclaration> IEmitSourceFiles.CommitToSourceFiles()
    {
      // Returns the field's list itself, so callers see the same instance.
      return myCodeFiles;
    }
  }
}
