using System;
using System.Drawing;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using JetBrains.UI.Icons;

namespace Vsts.Tests
{
  /// <summary>
  /// An icon manager giving icons as GDI bitmaps without the platform's WPF rasterizer, which does not run under Mono:
  /// each icon a small square of its own colour. Only the GDI bitmaps WinForms pages ask for are answered (a proxy, so
  /// the WPF types of the other members need not be compiled against).
  /// </summary>
  internal class GdiIcons : RealProxy, IRemotingTypeInfo
  {
    public GdiIcons() : base(typeof(IThemedIconManager))
    {
    }

    public static IThemedIconManager Create()
    {
      return (IThemedIconManager) new GdiIcons().GetTransparentProxy();
    }

    public string TypeName { get; set; }

    public bool CanCastTo(Type fromType, object o)
    {
      return fromType == typeof(IThemedIconManager) || fromType == typeof(IThemedIconManagerRawApi);
    }

    public override IMessage Invoke(IMessage msg)
    {
      var call = (IMethodCallMessage) msg;
      object result;
      switch (call.MethodName)
      {
      case "get_Icons":
        result = new ThemedIconManagerIcons((IThemedIconManager) GetTransparentProxy());
        break;
      case "GetRawApi":
        result = GetTransparentProxy();
        break;
      case "GetIconGdipBitmap":
        var bitmap = new Bitmap(16, 16);
        using (var graphics = Graphics.FromImage(bitmap))
          graphics.FillRectangle(new SolidBrush(Color.FromArgb(call.Args[0].ToString().GetHashCode() | unchecked((int) 0xFF000000))), 2, 2, 12, 12);
        result = bitmap;
        break;
      default:
        return new ReturnMessage(new NotSupportedException(call.MethodName), call);
      }
      return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
    }
  }
}
