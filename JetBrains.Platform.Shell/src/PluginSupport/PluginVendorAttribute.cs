/*
 * Assembly attribute holding a plugin vendor name; PluginPresentation reads its constructor
 * argument and falls back to Anonymous when it is absent.
 */
using System;

namespace JetBrains.Application.PluginSupport
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
  public class PluginVendorAttribute : Attribute
  {
    private readonly string myText;

    public PluginVendorAttribute(string text)
    {
      myText = text;
    }

    public string Text
    {
      get { return myText; }
    }
  }
}
