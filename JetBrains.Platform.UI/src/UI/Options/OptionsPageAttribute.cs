/*
 * Marks an options page class and carries its id, display name, icon, parent id and ordering data.
 * The constructor requires a non-empty id and a non-null name, and turns an icon type into a
 * compiled icon id. CompareTo orders pages by Sequence, then Name, then Id, and
 * OptionsPageDescriptor.Sort uses it to order siblings.
 */
namespace JetBrains.UI.Options
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using JetBrains.Annotations;
  using JetBrains.Application.Parts;
  using JetBrains.UI.Icons;
  using JetBrains.UI.Icons.CompiledIcons;
  using JetBrains.Util;

  [BaseTypeRequired(typeof (IOptionsPage))]
  [MeansImplicitUse(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  [AttributeUsage(AttributeTargets.Class)]
  public class OptionsPageAttribute : PartAttribute, IComparable<OptionsPageAttribute>
  {
    #region Constructors and Destructors

    public OptionsPageAttribute([NotNull] string id, [NotNull] string name, Type typeofIcon)
    {
      // A page that never sets Sequence keeps double.MaxValue and sorts after every page that has
      // an explicit value.
      this.Sequence = double.MaxValue;

      if (StringUtil.IsEmpty(id))
      {
        throw new ArgumentNullException("id");
      }

      if (name == null)
      {
        throw new ArgumentNullException("name");
      }
      
      this.Id = id;
      this.Name = name;
      // Lookup errors are logged through OnError.LogException. With no icon type the page has no
      // icon, and OptionsPageDescriptor.GetIcon then substitutes a fallback.
      this.Icon = (typeofIcon != null) ? CompiledIconClassAttribute.TryGetCompiledIconClassId(typeofIcon, OnError.LogException) : null;
    }

    #endregion

    #region Public Properties

    [CanBeNull]
    public string HelpKeyword { get; set; }
    [NotNull]
    public string Id { get; private set; }

    [CanBeNull]
    public IconId Icon { get; private set; }

    /// <summary>
    ///   Statically defined option page, which is shown only in the internal mode. The option pages definition with the same ID cannot differ in the public and internal modes.
    /// </summary>
    public bool Internal { get; set; }

    [NotNull]
    public string Name { get; private set; }
    
    [CanBeNull]
    public string ParentId { get; set; }

    public double Sequence { get; set; }

    [CanBeNull]
    public string[] SupportedEditions { get; set; }

    #endregion

    #region CompareTo

    /// <summary>
    /// Names and ids are compared ordinally. Example: equal Sequence values put "Zeta" before
    /// "alpha", because 'Z' has a lower code point than 'a'; equal names fall back to Id. other
    /// must not be null.
    /// </summary>
    public int CompareTo(OptionsPageAttribute other)
    {
      int result;
      if ((result = this.Sequence.CompareTo(other.Sequence)) == 0)
      {
        if ((result = string.CompareOrdinal(this.Name, other.Name)) == 0)
        {
          return string.CompareOrdinal(this.Id, other.Id);
        }

        return result;
      }

      return result;
    }

    #endregion
  }
}
