/*
 * Routes a link string to a handler chosen by its protocol. LinkNavigator takes the text before
 * the first colon as the protocol and asks ProtocolSpecific for a handler. When no handler
 * matches, ProtocolSpecific falls back to the one registered under "*". ProtocolSpecific fills its
 * table from a live collection of handlers, keying each handler by every ProtocolHandlerAttribute
 * on its type and dropping those keys when the handler's lifetime ends. ProtocolHandler subclasses
 * receive the link with everything up to and including their scheme delimiter removed, and can
 * resolve "@Name" links to a public property of the host object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.UI.ActiveText
{
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  [BaseTypeRequired(typeof(IProtocolHandler))]
  public class ProtocolHandlerAttribute : ShellComponentAttribute
  {
    public ProtocolHandlerAttribute()
    {
      // Defaults to Uri.SchemeDelimiter ("://"); a handler whose links use another separator, such
      // as a bare colon, sets this explicitly.
      SchemeDelimiter = Uri.SchemeDelimiter;
    }

    public string Protocol { get; set; }
    public string SchemeDelimiter { get; set; }
  }

  [ShellComponent]
  public class LinkNavigator
  {
    private readonly ProtocolSpecific myProtocolSpecific;

    public LinkNavigator(ProtocolSpecific protocolSpecific)
    {
      myProtocolSpecific = protocolSpecific;
    }

    public void Navigate(string link, [CanBeNull] object host)
    {
      string protocol = GetProtocol(link);
      if (string.IsNullOrEmpty(protocol))
        throw new ArgumentException(string.Format("Invalid protocol for link {0}", link));

      // This may return the "*" fallback handler, so an unknown protocol fails here only when no
      // fallback is registered.
      IProtocolHandler handler = myProtocolSpecific.GetHandler(protocol);
      if (handler == null)
        throw new ArgumentException(string.Format("No protocol handler available for protocol {0}", protocol));

      handler.Navigate(link, host);
    }

    private static string GetProtocol(string link)
    {
      int index = link.IndexOf(':');
      if (index < 0)
        return null;

      return link.Substring(0, index);
    }
  }

  public abstract class ProtocolHandler : IProtocolHandler
  {
    private readonly string mySchemeDelimiter;

    protected ProtocolHandler()
    {
      // Only the first attribute on the concrete type supplies the delimiter; with no attribute,
      // or a null delimiter, "://" is used.
      mySchemeDelimiter = ICustomAttributeProviderEx.GetCustomAttributes<ProtocolHandlerAttribute>(GetType(), false).Select(attribute => attribute.SchemeDelimiter).FirstOrDefault() ?? Uri.SchemeDelimiter;
    }

    public void Navigate(string link, [CanBeNull] object host)
    {
      NavigateNakedLink(GetNakedLink(link), host);
    }

    private string GetNakedLink(string link)
    {
      int index = link.IndexOf(mySchemeDelimiter, StringComparison.Ordinal);
      if (index < 0)
        return null;

      return link.Substring(index + mySchemeDelimiter.Length);
    }

    protected abstract void NavigateNakedLink(string link, [CanBeNull] object host);

    protected static object GetProperty([NotNull] string link, [NotNull] object host)
    {
      if (link == null)
        throw new ArgumentNullException("link");
      if (host == null)
        throw new ArgumentNullException("host");
      if (!link.StartsWith("@", StringComparison.Ordinal))
        throw new ArgumentException("link.StartsWith(\"@\")");

      // Example: "@Caption" reads the public instance property Caption of the host; an unknown
      // name gives null rather than an exception.
      string propertyName = link.Substring(1);
      PropertyInfo property = host.GetType().GetProperty(propertyName, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
      if (property == null)
        return null;

      return property.GetValue(host, EmptyArray<object>.Instance);
    }
  }

  [ShellComponent]
  public sealed class ProtocolSpecific
  {
    public const string Default = "*";

    private readonly IDictionary<string, IProtocolHandler> myHandlers = new Dictionary<string, IProtocolHandler>();

    public ProtocolSpecific(Lifetime lifetime, IViewable<IProtocolHandler> protocolHandlers)
    {
      // The callback runs for each handler in the collection, and handlerLifetime ends when that
      // handler leaves it, so the table follows the live set of handlers.
      protocolHandlers.View(lifetime, (handlerLifetime, handler) =>
                                  {
                                    List<string> protocols = ICustomAttributeProviderEx.GetCustomAttributes<ProtocolHandlerAttribute>(handler.GetType(), false).Select(a => a.Protocol).ToList();
                                    // Dictionary.Add throws if two handlers claim the same
                                    // protocol, or if an attribute leaves Protocol null.
                                    foreach (string protocol in protocols)
                                      myHandlers.Add(protocol, handler);

                                    handlerLifetime.AddAction(() =>
                                                                {
                                                                  foreach (string protocol in protocols)
                                                                    myHandlers.Remove(protocol);
                                                                });
                                  });
    }

    [CanBeNull]
    public IProtocolHandler GetHandler(string protocol)
    {
      // Tries an exact protocol match first, then the handler registered under Default; the result
      // is null when neither exists.
      return myHandlers.ValueOrDefault(protocol) ?? myHandlers.ValueOrDefault(Default);
    }
  }
}
