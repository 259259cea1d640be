/*
 * Declares icon identifiers for the error stripe states: OK, error, running, invalid, warning and
 * off. Each nested class carries an attribute naming a shared resource, an index and a name. It
 * also exposes a static Id built from the same three values, so code can refer to an icon through
 * its class.
 */
using JetBrains.UI.Icons.CompiledIcons;

namespace JetBrains.TextControl.Src.BaseImpl
{
  public sealed class ErrorStripeThemedIcons
  {
    /// <summary>
    /// Index 0. The attribute and the Id below must carry the same resource, index and name to
    /// refer to the same icon.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 0, "ErrorStripeOK")]
    public sealed class ErrorStripeOK : CompiledIconClass
    {
      public static global::JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 0, "ErrorStripeOK");
    }

    /// <summary>
    /// Index 1, in the same resource as ErrorStripeOK; indices run from 0 to 5 in declaration
    /// order.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 1, "ErrorStripeError")]
    public sealed class ErrorStripeError : CompiledIconClass
    {
      public static global::JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 1, "ErrorStripeError");
    }

    [CompiledIconClass("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 2, "ErrorStripeRunning")]
    public sealed class ErrorStripeRunning : CompiledIconClass
    {
      public static global::JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 2, "ErrorStripeRunning");
    }

    [CompiledIconClass("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 3, "ErrorStripeInvalid")]
    public sealed class ErrorStripeInvalid : CompiledIconClass
    {
      public static global::JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 3, "ErrorStripeInvalid");
    }

    /// <summary>
    /// Index 4. The indices follow declaration order, not severity, so warning comes after invalid.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 4, "ErrorStripeWarning")]
    public sealed class ErrorStripeWarning : CompiledIconClass
    {
      public static global::JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 4, "ErrorStripeWarning");
    }

    /// <summary>
    /// Index 5. Like the others, its name string matches the class name.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 5, "ErrorStripeOff")]
    public sealed class ErrorStripeOff : CompiledIconClass
    {
      public static global::JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.TextControl;component/src/BaseImpl/ErrorStripeIcons/ThemedIcons.ErrorStripe.Generated.Xaml", 5, "ErrorStripeOff");
    }
  }
}
