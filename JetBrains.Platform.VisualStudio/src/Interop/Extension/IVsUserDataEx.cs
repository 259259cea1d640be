using System;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.Interop.Extension
{
  /// <summary>
  /// Typed wrappers over the host's GUID-keyed user data bag.
  /// </summary>
  public static class IVsUserDataEx
  {
    /// <summary>
    /// Retrieves the data associated with the user-key pair. 
    /// </summary>
    /// <param name="key">A GUID that identifies the item to be retrieved. </param>
    public static TValue GetData<TValue>([NotNull] this IVsUserData userdata, Guid key)
    {
      if (userdata == null) throw new ArgumentNullException("userdata");

      // Throws if the host call fails, and the cast throws if the stored value is not a TValue.
      object value; userdata.GetData(ref key, out value).AssertSucceeded();
      return (TValue) value;
    }

    /// <summary>
    /// Retrieves the data associated with the user-key pair, if any. Otherwise, if there is no value, then a value is lazily created and stored
    /// </summary>
    /// <param name="key">A GUID that identifies the item to be retrieved.</param>
    /// <param name="FCreateIfMissing">A function that creates the default value if it's not present. This function will be called at most once.</param>
    /// <returns>
    /// The value for the key.
    /// Throws if the key already exists in the bag with an incompatible type.
    /// </returns>
    public static TValue GetData<TValue>([NotNull] this IVsUserData userdata, Guid key, [NotNull] Func<TValue> FCreateIfMissing)
    {
      if (userdata == null) throw new ArgumentNullException("userdata");
      if (FCreateIfMissing == null) throw new ArgumentNullException("FCreateIfMissing");

      object value;
      // A failed read and a null value are both treated as missing, so a stored null is replaced
      // by a new value.
      if (userdata.GetData(ref key, out value).SUCCEEDED() && value != null)
      {
        if (value is TValue)
          return (TValue) value;
        else
        {
          var vsex = new System.InvalidOperationException("Cannot get the user data because there is already an item in the bag that has a conflicting type.");
          throw vsex;
        }
      }
      else
        userdata.SetData(ref key, value = FCreateIfMissing());

      return (TValue) value;
    }

    /// <summary>
    /// Sets user data to the property bag.
    /// Invoking this method with a key already defined, overwrites its associated value.
    /// </summary>
    /// <param name="key">GUID of user data to retrieve. </param>
    /// <param name="value">Value to store.</param>
    public static void SetData<TValue>([NotNull] this IVsUserData userdata, Guid key, TValue value)
    {
      if (userdata == null) throw new ArgumentNullException("userdata");
      
      // Throws if the host rejects the write.
      userdata.SetData(ref key, value).AssertSucceeded();
    }

    /// <summary>
    /// Retrieves the data associated with the user-key pair, and performs an action if the data is present and of a compatible type
    /// </summary>
    /// <param name="key">userdata key GUID</param>
    /// <param name="FWithData">Executed if data is present</param>
    public static bool TryGetData<TValue>([NotNull] this IVsUserData userdata, Guid key, [NotNull] Action<TValue> FWithData)
    {
      if (userdata == null) throw new ArgumentNullException("userdata");
      if (FWithData == null) throw new ArgumentNullException("FWithData");

      object value;
      // Both a failed read and a wrong type give false, and FWithData is then not called.
      if (!userdata.GetData(ref key, out value).SUCCEEDED()) return false;
      if (!(value is TValue)) return false;

      FWithData((TValue) value); return true;
    }

    /// <summary>
    /// Tries to retrieve the data associated with the user-key pair, without throwing
    /// </summary>
    /// <param name="key">userdata key</param>
    public static TValue TryGetData<TValue>([NotNull] this IVsUserData userdata, Guid key)
    {
      if (userdata == null) throw new ArgumentNullException("userdata");

      object value;
      // A missing key and a wrong type both give default(TValue), so they cannot be told apart
      // from a stored default.
      if (!userdata.GetData(ref key, out value).SUCCEEDED()) return default(TValue);
      if (!(value is TValue)) return default(TValue);

      return (TValue) value;
    }
  }
}
