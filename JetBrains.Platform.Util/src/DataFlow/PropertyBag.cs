/*
 * A bag of Property instances, keyed by PropertyId, that share one lifetime and logger and are
 * kept in an observable dictionary exposed as Properties. The typed members route through the
 * untyped interface implementations, or they cast a stored property's AsTyped back to
 * IProperty<T>. When an id is missing, the get-or-create paths build a property in a factory
 * callback, while Get and GetProperty throw ArgumentException.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  [DebuggerStepThrough]
  public class PropertyBag : IPropertyBag
  {
    /// <summary>
    /// Each property the bag creates receives this lifetime and logger, which falls back to
    /// Logger.Interface.
    /// </summary>
    public PropertyBag([NotNull] Lifetime lifetime, ILogger logger = null)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      myLifetime = lifetime;
      logger = logger ?? Logger.Interface;
      myLogger = logger;
    }

    public bool Contains<T>(PropertyId<T> id)
    {
      return ((IUntypedPropertyBag) this).Contains(id);
    }

    public T Get<T>(PropertyId<T> id)
    {
      return (T) ((IUntypedPropertyBag) this).Get(id);
    }

    /// <summary>
    /// The factory is passed only to build a missing property, and isNullValueAllowed applies just
    /// to that new property.
    /// </summary>
    public IProperty<T> GetOrCreateProperty<T>(PropertyId<T> id, T defaultvalue, bool? isNullValueAllowed)
    {
      return
        (IProperty<T>)
          myProperties.TryGetValue(
            id,
            () => new Property<T>(myLifetime, id, defaultvalue, isNullValueAllowed, myLogger)).AsTyped;
    }

    public IProperty<T> GetProperty<T>(PropertyId<T> id)
    {
      return
        (IProperty<T>)
          myProperties.TryGetValue(
            id, () => { throw new ArgumentException(string.Format("There is no property “{0}” in the bag.", id), "id"); }).
            AsTyped;
    }

    public bool Remove<T>(PropertyId<T> id)
    {
      return myProperties.Remove(id);
    }

    bool IUntypedPropertyBag.Remove(PropertyId id)
    {
      return myProperties.Remove(id);
    }

    /// <summary>
    /// A new property's nullability comes from the first value: Set(id, "x") creates a string
    /// property that later rejects null. Because the property starts at that value, the following
    /// assignment changes nothing, while an existing property keeps its own rule.
    /// </summary>
    public void Set<T>(PropertyId<T> id, T value)
    {
      GetOrCreateProperty(id, value, typeof (T).IsValueType || Equals(value, default (T))).Value = value;
    }

    public bool TryGet<T>(PropertyId<T> id, out T value)
    {
      object obj;
      var found = ((IUntypedPropertyBag) this).TryGet(id, out obj);
      value = found ? (T) obj : default (T);
      return found;
    }

    /// <summary>
    /// A missing id and a stored default both return default(T).
    /// </summary>
    public T TryGet<T>(PropertyId<T> id)
    {
      T value;
      if (TryGet(id, out value)) return value;
      return default (T);
    }

    bool IUntypedPropertyBag.Contains(PropertyId id)
    {
      return myProperties.ContainsKey(id);
    }

    /// <summary>
    /// An unknown id throws ArgumentException rather than returning null.
    /// </summary>
    object IUntypedPropertyBag.Get(PropertyId id)
    {
      return
        myProperties.
          TryGetValue(
            id,
            () =>
            {
              throw new ArgumentException(
                string.Format("There is no property “{0}” in the bag.", id), "id");
            }).
          GetValue(null);
    }

    IUntypedProperty IUntypedPropertyBag.GetOrCreateProperty(PropertyId id, object defaultvalue, bool? isNullValueAllowed)
    {
      return
        myProperties.TryGetValue(
          id,
          () =>
          IPropertyEx.CreateUntypedProperty(
            myLifetime,
            id,
            defaultvalue,
            isNullValueAllowed,
            myLogger));
    }

    /// <summary>
    /// The nullability is passed as null, which leaves the decision to
    /// IPropertyEx.CreateUntypedProperty.
    /// </summary>
    void IUntypedPropertyBag.Set(PropertyId id, object value)
    {
      ((IUntypedPropertyBag) this).GetOrCreateProperty(id, value, null).SetValue(value, null);
    }

    object IUntypedPropertyBag.TryGet(PropertyId id)
    {
      object value;
      if (((IUntypedPropertyBag) this).TryGet(id, out value)) return value;
      return null;
    }

    /// <summary>
    /// The value is read with GetValue(null), and a missing id gives null.
    /// </summary>
    bool IUntypedPropertyBag.TryGet(PropertyId id, out object value)
    {
      IUntypedProperty property;
      var found = myProperties.TryGetValue(id, out property);
      value = found ? property.GetValue(null) : null;
      return found;
    }


    public IDictionaryEvents<PropertyId, IUntypedProperty> Properties
    {
      get { return myProperties; }
    }

    IUntypedPropertyBag IPropertyBag.AsUntyped
    {
      get { return this; }
    }


    private readonly Lifetime myLifetime;
    private ILogger myLogger;
    private readonly DictionaryEvents<PropertyId, IUntypedProperty> myProperties =
      new DictionaryEvents<PropertyId, IUntypedProperty>("Properties", false, false);
  }
}
