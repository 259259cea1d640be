/*
 * Event data naming a property about to change; the name is stored as given, null included.
 */
namespace System.ComponentModel
{
  public class PropertyChangingEventArgs : EventArgs
  {
    private readonly string myPropertyName;

    public PropertyChangingEventArgs(string propertyName)
    {
      this.myPropertyName = propertyName;
    }

    public string PropertyName
    {
      get { return this.myPropertyName; }
    }
  }
}
