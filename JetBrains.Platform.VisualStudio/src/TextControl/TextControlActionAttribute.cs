/*
 * Attribute that records a text control action name. MeansImplicitUse stops marked members from
 * being reported as unused.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.TextControl {
  [MeansImplicitUse]
  public class TextControlActionAttribute : Attribute {
    public TextControlActionAttribute(string textControlActionName) {
      TextControlActionName = textControlActionName;
    }

    public string TextControlActionName { get; private set; }
  }
}
