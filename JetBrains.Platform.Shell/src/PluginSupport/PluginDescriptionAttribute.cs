/*
 * Assembly attribute holding a plugin description; PluginPresentation reads its constructor
 * argument from metadata, not the Text property.
 */
using System;

namespace JetBrains.Application.PluginSupport
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
  public class PluginDescriptionAttribute : Attribute
  {
    private readonly string myText;

    public PluginDescriptionAttribute(string text)
    {
      myText = text;
    }

    public string Text
    {
      get { return myText; }
    }
  }
}
