/*
 * Stores legacy settings as named properties of three types (bool, int, string) and fills them
 * from a settings XML element through IXmlReadable.ReadFromXml. That element has a child section
 * per type. Each section holds setting elements with a name attribute and an optional encrypted
 * attribute. Values are decrypted and parsed with the invariant culture, then assigned through the
 * per-type indexers. The getters and setters use the same indexers, which create a property on
 * first lookup. The set of encrypted names is shared between reading and WriteHashtable, so a
 * value read encrypted is encrypted again when written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.Configuration
{
  /// <summary>
  /// The three property collections are separate dictionaries, so one name can exist as a bool, an
  /// int and a string at the same time without conflict.
  /// </summary>
  public abstract class SettingsTableBase : ISettingsTable, IXmlReadable
  {
    /// <summary>
    /// Used only to choose whether read errors are logged visibly or silently.
    /// </summary>
    private readonly ProductConfigurations myProductConfigurations;

    /// <summary>
    /// Properties are created on first lookup by name; the ICollection members that add, remove or
    /// search throw NotSupportedException.
    /// </summary>
    public class PropertiesCollection<TValue> : ICollection<IProperty<TValue>>, IEnumerable<KeyValuePair<string, IProperty<TValue>>>
    {
      readonly Dictionary<string, IProperty<TValue>> myProperties = new Dictionary<string, IProperty<TValue>>();

      /// <summary>
      /// Lookup uses the default string comparer, so names are case-sensitive: "Foo" and "foo"
      /// become two properties. A null or empty name throws ArgumentNullException.
      /// </summary>
      public IProperty<TValue> this[[NotNull][Localizable(false)]string name]
      {
        get
        {
          if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException("name");

          IProperty<TValue> p;
          if (!myProperties.TryGetValue(name, out p))
            myProperties[name] = p = new Property<TValue>(name);

          return p;
        }
      }

      /// <summary>
      /// The default applies only when this call creates the property. If GetBoolean("x") ran
      /// first, a later GetBoolean("x", true) returns the existing property and ignores the true.
      /// </summary>
      public IProperty<TValue> this[[NotNull][Localizable(false)]string name, TValue defaultvalue]
      {
        get
        {
          if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException("name");

          IProperty<TValue> p;
          if (!myProperties.TryGetValue(name, out p))
            myProperties[name] = p = new Property<TValue>(name, defaultvalue);

          return p;
        }
      }

      public void  Add(IProperty<TValue> item)
      {
	      throw new NotSupportedException();
      }

      public void  Clear()
      {
	      throw new NotSupportedException();
      }

      public bool  Contains(IProperty<TValue> item)
      {
	      throw new NotSupportedException();
      }

      /// <summary>
      /// CopyTo copies the property values in dictionary order, even though Contains and the other
      /// search members throw.
      /// </summary>
      public void  CopyTo(IProperty<TValue>[] array, int arrayIndex)
      {
        myProperties.Values.CopyTo(array, arrayIndex);
      }

      /// <summary>
      /// This non-generic enumerator yields the properties. The explicit KeyValuePair enumerator
      /// below yields name and property pairs instead.
      /// </summary>
      public IEnumerator GetEnumerator()
      {
	      return myProperties.Values.GetEnumerator();
      }

      public int  Count
      {
 	      get { return myProperties.Count; }
      }

      /// <summary>
      /// Reports read-only because Add and Remove throw, yet the indexers still add entries when a
      /// new name is looked up.
      /// </summary>
      public bool  IsReadOnly
      {
 	      get { return true; }
      }

      public bool  Remove(IProperty<TValue> item)
      {
	      throw new NotSupportedException();
      }


      #region IEnumerable<IProperty<TValue>> Members

      IEnumerator<IProperty<TValue>> IEnumerable<IProperty<TValue>>.GetEnumerator()
      {
        return myProperties.Values.GetEnumerator();
      }

      #endregion

      #region IEnumerable<KeyValuePair<string,IProperty<TValue>>> Members

      IEnumerator<KeyValuePair<string, IProperty<TValue>>> IEnumerable<KeyValuePair<string, IProperty<TValue>>>.GetEnumerator()
      {
        return myProperties.GetEnumerator();
      }

      #endregion
    }

    public PropertiesCollection<bool> BoolProperties
    {
      [NotNull] get { return myBooleanPropertiesCollection; }
    }

    public PropertiesCollection<int> IntProperties
    {
      [NotNull] get { return myIntegerPropertiesCollection; }
    }

    public PropertiesCollection<string> StringProperties
    {
      [NotNull] get { return myStringPropertiesCollection; }
    }

    /// <summary>
    /// Because lookup creates missing properties, even a read adds the name to BoolProperties.
    /// </summary>
    public bool GetBoolean(string settingName)
    {
      return BoolProperties[settingName].Value;
    }

    public bool GetBoolean(string settingName, bool defaultVal)
    {
      return BoolProperties[settingName, defaultVal].Value;
    }

    public int GetInteger(string settingName)
    {
      return IntProperties[settingName].Value;
    }

    public int GetInteger(string settingName, int defaultVal)
    {
      return IntProperties[settingName, defaultVal].Value;
    }

    public string GetString(string settingName)
    {
      return StringProperties[settingName].Value;
    }

    public string GetString(string settingName, string defaultVal)
    {
      return StringProperties[settingName, defaultVal].Value;
    }

    /// <summary>
    /// Setting an unknown name creates it first through the indexer without a default, then sets
    /// the value.
    /// </summary>
    public void SetBoolean(string settingName, bool val)
    {
      BoolProperties[settingName].SetValue(val);
    }

    public void SetInteger(string settingName, int val)
    {
      IntProperties[settingName].SetValue(val);
    }

    public void SetString(string settingName, string val)
    {
      StringProperties[settingName].SetValue(val);
    }

    /// <summary>
    /// True only for names that were read with the encrypted attribute.
    /// </summary>
    public bool IsEncrypted(string settingName)
    {
      return myEncryptedSettings.Contains(settingName);
    }


    [NotNull] readonly PropertiesCollection<bool> myBooleanPropertiesCollection = new PropertiesCollection<bool>();

    [NotNull] readonly PropertiesCollection<int> myIntegerPropertiesCollection = new PropertiesCollection<int>();

    [NotNull] readonly PropertiesCollection<string> myStringPropertiesCollection = new PropertiesCollection<string>();

    [NotNull] readonly JetHashSet<string> myEncryptedSettings = new JetHashSet<string>();


    #region implementation of key/value stuff

    /// <summary>
    /// Fills the table from the child element named tagName. If that child is missing, the table is
    /// left unchanged and nothing is marked encrypted.
    /// </summary>
    void ReadHashtable(
      XmlElement element, string tagName, IDictionary<string, string> table)
    {
      XmlElement tagElement = XmlUtil.SelectElement(element, tagName);
      if (tagElement == null)
        return;

      foreach (XmlNode n in tagElement.ChildNodes)
      {
        XmlElement e = n as XmlElement;
        if (e != null)
        {
          // A missing encrypted attribute counts as false, so the plain inner text is used.
          bool encrypted = XmlUtil.GetAttribute(e, SETTING_ENCRYPTED_ATTRIBUTE, false);
          String key = e.GetAttribute(SETTING_NAME_ATTRIBUTE);
          // A later element with the same name overwrites the earlier one; a missing name
          // attribute gives an empty key.
          table[key] = encrypted ? EncryptionUtil.Decrypt(e.InnerText) : e.InnerText;

          // Encrypted names are remembered so that writing encrypts them again.
          if (encrypted)
            this.myEncryptedSettings.Add(key);
        }
      }
    }

    /// <summary>
    /// Creates a tagName child under element and adds one setting element per entry. The
    /// SortedDictionary makes the output follow key order, so "a" is written before "b".
    /// </summary>
    void WriteHashtable(
      XmlElement element, string tagName, SortedDictionary<string, string> table)
    {
      XmlElement tagElement = XmlUtil.CreateElement(element, tagName);
      foreach (KeyValuePair<string, string> entry in table)
      {
        // Null values are skipped, so they are not written at all.
        if (entry.Value != null)
        {
          string encodedName = entry.Key;
          bool encrypted = this.myEncryptedSettings.Contains(encodedName);
          string value = entry.Value;

          // Names in the encrypted set get an encrypted inner text, and the attribute is written
          // as "True".
          XmlElement e = XmlUtil.CreateLeafElementWithValue(tagElement, SETTING_TAG, encrypted ? EncryptionUtil.Encrypt(value) : value);
          e.SetAttribute(SETTING_NAME_ATTRIBUTE, encodedName);
          if (encrypted)
            e.SetAttribute(SETTING_ENCRYPTED_ATTRIBUTE, true.ToString(CultureInfo.InvariantCulture));
        }
      }
    }

    #endregion

    /// <summary>
    /// Strings are read first, then integers, then booleans. Each section is independent, so a
    /// missing section only skips that type.
    /// </summary>
    void IXmlReadable.ReadFromXml(XmlElement element)
    {
      // A null element means no stored settings; current values are kept.
      if (element == null)
        return;

      // One table is reused for each type, so it is cleared before each read.
      Dictionary<string, string> table = new Dictionary<string, string>();

      // string properties:  read from the associated xml-config element
      table.Clear();
      ReadHashtable(element, STRING_SETTINGS_TAG, table);
      foreach (KeyValuePair<string, string> entry in table)
        try
        {
          // Assigning through the indexer creates the property when the name has not been seen
          // yet.
          StringProperties[entry.Key].Value = entry.Value;
        }
        catch (Exception ex)
        {
          // A bad entry is only logged, visibly in internal mode and silently otherwise, and the
          // loop goes on with the next entry. Example: an integer setting with the text "abc"
          // fails to convert and is logged, while "12" in the next entry is still applied.
          if (ProductConfigurationsEx.IsInternalMode(myProductConfigurations))
            Logger.LogException(ex);
          else
            Logger.LogExceptionSilently(ex);
        }

      // integer properties
      table.Clear();
      ReadHashtable(element, INTEGER_SETTINGS_TAG, table);
      foreach (KeyValuePair<string, string> entry in table)
        try
        {
          // Parsed with the invariant culture, so "12" becomes 12 regardless of the user's locale.
          int val = (int) TypeDescriptor.GetConverter(TypeOf.Int32).ConvertFromInvariantString(entry.Value);
          IntProperties[entry.Key].Value = val;
        }
        catch (Exception ex)
        {
          if (ProductConfigurationsEx.IsInternalMode(myProductConfigurations))
            Logger.LogException(ex);
          else
            Logger.LogExceptionSilently(ex);
        }

      // boolean properties
      table.Clear();
      ReadHashtable(element, BOOLEAN_SETTINGS_TAG, table);
      foreach (KeyValuePair<string, string> entry in table)
        try
        {
          // Conversion goes through the Boolean type converter, so "true" and "False" parse but
          // "yes" throws and is logged by the handler below.
          bool val = (bool) TypeDescriptor.GetConverter(TypeOf.Boolean).ConvertFromInvariantString(entry.Value);
          BoolProperties[entry.Key].Value = val;
        }
        catch (Exception ex)
        {
          if (ProductConfigurationsEx.IsInternalMode(myProductConfigurations))
            Logger.LogException(ex);
          else
            Logger.LogExceptionSilently(ex);
        }
    }


    /// <summary>
    /// These names give the layout ReadHashtable expects, for example a section element named
    /// string holding setting elements, each with a name attribute and the value as its text.
    /// </summary>
    const string BOOLEAN_SETTINGS_TAG = "boolean";
    const string INTEGER_SETTINGS_TAG = "integer";
    const string SETTING_ENCRYPTED_ATTRIBUTE = "encrypted";
    const string SETTING_NAME_ATTRIBUTE = "name";
    const string SETTING_TAG = "setting";
    const string STRING_SETTINGS_TAG = "string";

    /// <summary>
    /// Section name under which settings tables are stored.
    /// </summary>
    protected const string ConfigName = "SettingsComponent";

    /// <summary>
    /// The product configurations are stored only for the logging choice made in ReadFromXml. The
    /// property collections start empty.
    /// </summary>
    protected SettingsTableBase(ProductConfigurations productConfigurations)
    {
      myProductConfigurations = productConfigurations;
    }
  }
}
