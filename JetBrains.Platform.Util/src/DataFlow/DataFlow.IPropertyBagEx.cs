/*
 * Logs changes to a property bag by logging its property collection and then each property in it.
 */
using System;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  public static class IPropertyBagEx
  {
    public static void LogChanges([NotNull] this IPropertyBag thіs,
      [NotNull] Lifetime lifetime, [NotNull] string prefix)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (prefix == null) throw new ArgumentNullException("prefix");

      // The method is looked up by reflection: a public static IPropertyEx.LogChanges with three
      // parameters whose third is string. Single throws one message if none match and another if
      // several do. The lookup runs on each call, before any subscription.
      var mtLogChanges = typeof (IPropertyEx).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(
        mt => mt.Name == "LogChanges").Where(
          mt => mt.GetParameters().CountIs(3)).Where(
            mt => mt.GetParameters()[2].ParameterType == TypeOf.String).Single(
              "Cannot find the property LogChanges method.", "Ambiguous property LogChanges method.");

      // For example, prefix "Editor" becomes "Editor.Bag" for both the collection and every
      // property.
      var newprefix = prefix + ".Bag";

      thіs.Properties.LogChanges(lifetime, newprefix);
      thіs.Properties.ForEachItem(lifetime, (lifeItem, pair) =>
      {
        // The generic method is closed over each property's runtime type. It is invoked with the
        // typed property, the item's own lifetime and the shared prefix.
        var mt = mtLogChanges.MakeGenericMethod(pair.Value.PropertyType);
        mt.Invoke(null, new object[] {pair.Value.AsTyped, lifeItem, newprefix});
      });
    }
  }
}
