/*
 * Resolves the compiled icon identifier attached to a class, either from a loaded runtime Type or
 * from a part catalogue entry that describes a type. The attribute stores a CompiledIconId built
 * from three constructor arguments: pack resource name, index within the pack, and icon name. Both
 * lookup methods throw only when their own arguments are null. Every other failure is passed to
 * the supplied OnError handler, and the method then returns null, so callers must check the
 * result.
 */
using System;
using System.Linq;
using JetBrains.Application.Parts;
using JetBrains.Extension;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.UI.Icons.CompiledIcons
{
  /// <summary>
  /// Marks a class as an identification container for a Themed Icon Typeof used to ease accessing IDs of Themed Icons from resource packages compiled within the current assembly.
  /// </summary>
  /// <remarks>Do not use on Typeofs intended for concurrent part export.</remarks>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
  public class CompiledIconClassAttribute : PartAttribute
  {
    /// <summary>
    /// Built once in the constructor from the three attribute arguments; both lookup paths hand out
    /// or rebuild this identifier.
    /// </summary>
    [NotNull]
    public readonly CompiledIconId IconId;

    public CompiledIconClassAttribute([NotNull] string sIconPackResourceName, int nIconInPack, [NotNull] string sIconName)
    {
      IconId = new CompiledIconId(sIconPackResourceName, nIconInPack, sIconName);
    }

    /// <summary>
    /// Reads the attribute by reflection on a loaded type and returns its prebuilt IconId.
    /// </summary>
    public static CompiledIconId TryGetCompiledIconClassId([NotNull] Type type, [NotNull] OnError onerror)
    {
      if (type == null)
        throw new ArgumentNullException("type");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      // Only the type's own attribute counts, matching Inherited = false on the attribute, so a
      // subclass of a marked class is reported as missing it.
      var attrib = type.TryGetCustomAttributeNoInherit<CompiledIconClassAttribute>();
      if (attrib == null)
      {
        var ex = new InvalidOperationException(string.Format("The type {0} cannot be used as a Themed Icon Typeof Identifier because it is missing the required {1} attribute.", type.Name.QuoteIfNeeded(), typeof(CompiledIconClassAttribute).Name.QuoteIfNeeded()));
        onerror.Handle(ex);
        return null;
      }

      var id = attrib.IconId;
      if (id == null)
      {
        var ex = new InvalidOperationException(string.Format("The type {0} cannot be used as a Themed Icon Typeof Identifier because its {1} attribute failed to yield a non-NULL IconID.", type.Name.QuoteIfNeeded(), typeof(CompiledIconClassAttribute).Name.QuoteIfNeeded()));
        onerror.Handle(ex);
        return null;
      }

      return id;
    }

    /// <summary>
    /// Works on catalogue metadata rather than a live attribute instance, so the identifier is
    /// rebuilt from the recorded constructor arguments.
    /// </summary>
    public static CompiledIconId TryGetCompiledIconClassId([NotNull] PartCatalogueType type, [NotNull] OnError onerror)
    {
      if (type == null)
        throw new ArgumentNullException("type");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      PartCatalogueAttribute typeattrib;
      try
      {
        // Failures here, such as no matching attribute or more than one, come back as exceptions;
        // they are routed to onerror rather than propagated.
        typeattrib = type.GetSingleAttribute(typeof(CompiledIconClassAttribute));
      }
      catch (Exception exception)
      {
        onerror.Handle(exception);
        return null;
      }

      // The properties are read positionally: index 0 is the pack resource name, 1 the icon index
      // and 2 the icon name, matching the constructor's parameter order.
      PartAttributeProperty[] argvals = typeattrib.GetProperties().ToArray();

      if (argvals.Length != 3)
      {
        var ex = new InvalidOperationException("Three constructor paramteres expected on the attribute.");
        onerror.Handle(ex);
        return null;
      }

      var sIconPackResourceName = argvals[0].Value as string;
      // The as int? cast accepts only a boxed int; a value recorded as a boxed long, such as 3L,
      // gives null here and produces the parameter-type error below.
      var nIconInPack = argvals[1].Value as int?;
      var sIconName = argvals[2].Value as string;

      if (sIconPackResourceName == null || nIconInPack == null || sIconName == null)
      {
        var ex = new InvalidOperationException(string.Format("The type {0} cannot be used as a Themed Icon Typeof Identifier because its {1} attribute parameters do not match the expected parameter types.", type.LocalName.QuoteIfNeeded(), typeof(CompiledIconClassAttribute).Name.QuoteIfNeeded()));
        onerror.Handle(ex);
        return null;
      }

      return new CompiledIconId(sIconPackResourceName, nIconInPack.Value, sIconName);
    }
  }
}
