/*
 * Maps highlighter attribute IDs to default attributes, error stripe attributes, gutter mark and
 * layer for the whole shell. Entries come from RegisterHighlighterAttribute declarations in the
 * assemblies of each parts catalogue and are tied to that catalogue's lifetime; RegisterKey adds
 * entries by hand. Highlighters query it by ID when they are built. An unregistered ID is reported
 * through Logger.Fail and answered with a fallback: UNDEFINED attributes, an empty stripe, layer
 * -1 or no gutter mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup.Impl
{
  [ShellComponent]
  public class HighlightingAttributeRegistryImpl : IHighlightingAttributeRegistry
  {
    /// <summary>
    /// Immutable record per ID, built once at registration and only read afterwards.
    /// </summary>
    private class Data
    {
      private readonly HighlighterAttributes myAttributes;
      private readonly ErrorStripeAttributes myErrorStripeAttributes;
      private readonly IGutterMark myGutterMark;
      private readonly int myLayer;

      public Data(HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, IGutterMark gutterMarkFactory, int layer)
      {
        myAttributes = attributes;
        myErrorStripeAttributes = errorStripeAttributes;
        myGutterMark = gutterMarkFactory;
        myLayer = layer;
      }

      public HighlighterAttributes Attributes
      {
        get { return myAttributes; }
      }

      public ErrorStripeAttributes ErrorStripeAttributes
      {
        get { return myErrorStripeAttributes; }
      }


      public IGutterMark GutterMark
      {
        get { return myGutterMark; }
      }

      public int Layer
      {
        get { return myLayer; }
      }
    }
    private readonly IDictionary<string, Data> myAttributeMap = new Dictionary<string, Data>();

    public HighlightingAttributeRegistryImpl([NotNull] Lifetime lifetime, [NotNull] IPartsCatalogueSet catalogueSet, IComponentContainer container)
    {
      // The callback gets each catalogue with a lifetime for it; gutter marks and map entries
      // created inside are bound to that lifetime.
      catalogueSet.Catalogues.View(lifetime, (catalogueLifetime, catalogue) =>
      {
        var attrs = catalogue.GetAssemblies().SelectMany(assembly => assembly.GetAttributes<RegisterHighlighterAttribute>()).ToList();

        foreach (var attr in attrs)
        {
          // Each declaration has its own try block, so a malformed one is logged and skipped
          // without stopping the rest of the catalogue.
          try
          {
            var id = attr.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(@_ => @_.Id, null);

            var gutterMarkType = attr.GetPropertyOrDefault<RegisterHighlighterAttribute, System.Type, PartCatalogueType>(@_ => @_.GutterMarkType, null);
            var gutterMark = gutterMarkType != null
                               ? RegisterHighlighterAttribute.CreateGutterMark(
                                 catalogueLifetime, id, gutterMarkType.Bind(), container)
                               : null;

            // A declaration without Layer yields -1, which HighlighterBase reads as "use the
            // caller's layer".
            var layer = attr.GetPropertyOrDefault<RegisterHighlighterAttribute, int>(@_ => @_.Layer, -1);

            var defaultAttributes = HighlighterAttributes.CreateFromAttribute(attr);

            var errorStripeKind =
              attr.GetPropertyOrDefault<RegisterHighlighterAttribute, ErrorStripeKind>(@_ => @_.ErrorStripeKind, ErrorStripeKind.None);

            var errorStripeColorHighlighterAttributeId =
              attr.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(@_ => @_.ErrorStripeColorHighlighterAttributeId, null);

            // A stripe is kept only when it names a color-source attribute ID. A kind without that
            // ID is logged and dropped below, while an ID with kind None is still stored.
            var errorStripeAttributes = !errorStripeColorHighlighterAttributeId.IsEmpty()
                                          ? new ErrorStripeAttributes(errorStripeKind, errorStripeColorHighlighterAttributeId)
                                          : ErrorStripeAttributes.Empty;

            if (errorStripeKind != ErrorStripeKind.None && errorStripeColorHighlighterAttributeId.IsEmpty())
            {
              Logger.LogException(new InvalidOperationException(
                "The {0} for highlighter ID {1} has an error stripe kind, but does not have a reference to the ErrorStripeColorHighlighterAttributeId to give its color.".Fmt(
                  typeof (RegisterHighlighterAttribute).Name.QuoteIfNeeded(), id.QuoteIfNeeded())));
              errorStripeAttributes = ErrorStripeAttributes.Empty;
            }

            // A color-source reference on an attribute whose own effect is ERROR_STRIPE_MARK is
            // only logged; the entry is still registered with its stripe.
            if (!errorStripeAttributes.ErrorStripeColorHighlighterAttributeId.IsEmpty())
            {
              if (defaultAttributes.Effect.Type == EffectType.ERROR_STRIPE_MARK)
              {
                Logger.LogException(new InvalidOperationException(
                "The {0} for highlighter ID {1} which has a reference to the error stripe color attrbute ID must not itself be of type {2}".Fmt(
                  typeof(RegisterHighlighterAttribute).Name.QuoteIfNeeded(), id.QuoteIfNeeded(), EffectType.ERROR_STRIPE_MARK)));
              }
            }

            myAttributeMap.Add(catalogueLifetime, id, new Data(
                                                    defaultAttributes,
                                                    errorStripeAttributes,
                                                    gutterMark,
                                                    layer));
          }
          catch (Exception e)
          {
            Logger.LogException(e);
          }
        }
      });
    }

    /// <summary>
    /// Only this getter rejects a null ID itself; the others pass it to Dictionary.TryGetValue,
    /// which throws ArgumentNullException for a null key.
    /// </summary>
    public HighlighterAttributes GetAttributes([NotNull] string id)
    {
      if (id == null)
        throw new System.ArgumentNullException("id");

      Data data;
      if (myAttributeMap.TryGetValue(id, out data))
        return data.Attributes;

      // UNDEFINED is the answer if execution continues past the failure report.
      Logger.Fail("Unregistered highlighter attribute id: " + id);

      return HighlighterAttributes.UNDEFINED;
    }

    public ErrorStripeAttributes GetErrorStripeAttributes(string id)
    {
      Data data;
      if (myAttributeMap.TryGetValue(id, out data))
        return data.ErrorStripeAttributes;

      Logger.Fail("Unregistered highlighter attribute id: " + id);

      return ErrorStripeAttributes.Empty;
    }

    public int GetLayer(string id)
    {
      Data data;
      if (myAttributeMap.TryGetValue(id, out data))
        return data.Layer;

      Logger.Fail("Unregistered highlighter attribute id: " + id);
      // -1 equals the default for a declaration without a layer, so callers cannot tell an unknown
      // ID from one registered without a layer.
      return -1;
    }

    public IGutterMark GetGutterMark(string id)
    {
      Data data;
      if (myAttributeMap.TryGetValue(id, out data))
        return data.GutterMark;

      Logger.Fail("Unregistered highlighter attribute id: " + id);
      return null;
    }

    /// <summary>
    /// Manual entry with no error stripe, no gutter mark and layer -1, tied to the given lifetime
    /// rather than to a catalogue.
    /// </summary>
    public void RegisterKey(Lifetime lifetime, string id, HighlighterAttributes defaultAttributes)
    {
      myAttributeMap.Add(lifetime, id, new Data(defaultAttributes, ErrorStripeAttributes.Empty, null, -1));
    }
  }
}
