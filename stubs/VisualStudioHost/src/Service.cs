// Stand-in for the Visual Studio IDE: one shell service as the package sees it. A transparent proxy that passes for the
// service's interfaces (as the IDE's COM object does), logs every call, and answers it from a plain object whose method
// of the same name and signature gives the IDE's answer. The IDE's conventions answer the rest: Advise*/Register*
// calls that hand back a cookie take the sink and give a new cookie, Unadvise*/Unregister* let it go; any other call is
// logged as not answered and returns E_NOTIMPL (or nothing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudioHost
{
  public sealed class Service : RealProxy, IRemotingTypeInfo
  {
    public const int S_OK = 0;
    public const int E_NOTIMPL = unchecked((int) 0x80004001);

    private static uint ourLastCookie;

    public readonly string Name;

    private readonly Type[] myInterfaces;

    private readonly object myAnswers;

    /// <summary>
    /// Sinks given to Advise*/Register* calls, by cookie; they stay until the matching Unadvise*/Unregister*.
    /// </summary>
    public readonly Dictionary<uint, object> Sinks = new Dictionary<uint, object>();

    public Service(string name, object answers, params Type[] interfaces) : base(interfaces[0])
    {
      Name = name;
      myAnswers = answers;
      myInterfaces = interfaces;
    }

    /// <summary>
    /// Whether the service gives out the interface with this IID (IUnknown, its interfaces and their bases).
    /// </summary>
    public bool Serves(Guid iid)
    {
      return iid == new Guid("00000000-0000-0000-C000-000000000046") ||
             myInterfaces.SelectMany(i => i.GetInterfaces().Concat(new[] {i})).Any(i => i.GUID == iid);
    }

    public string InterfaceName(Guid iid)
    {
      var itf = myInterfaces.SelectMany(i => i.GetInterfaces().Concat(new[] {i})).FirstOrDefault(i => i.GUID == iid);
      return itf != null ? itf.Name : iid == new Guid("00000000-0000-0000-C000-000000000046") ? "IUnknown" : iid.ToString("B");
    }

    string IRemotingTypeInfo.TypeName
    {
      get { return myInterfaces[0].FullName; }
      set { }
    }

    bool IRemotingTypeInfo.CanCastTo(Type type, object o)
    {
      return myInterfaces.Any(type.IsAssignableFrom);
    }

    public override IMessage Invoke(IMessage msg)
    {
      var call = (IMethodCallMessage) msg;
      var method = (MethodInfo) call.MethodBase;
      var args = call.Args;
      var parameters = method.GetParameters();
      if (method.DeclaringType == typeof(object))
        return new ReturnMessage(method.Invoke(this, args), args, args.Length, call.LogicalCallContext, call);
      var answer = myAnswers.GetType().GetMethod(method.Name, (Type[]) call.MethodSignature);
      object result;
      string note = "";
      if (answer != null)
      {
        try
        {
          result = answer.Invoke(myAnswers, args);
        }
        catch (TargetInvocationException e)
        {
          Program.Log("{0}.{1}({2}) threw {3}", method.DeclaringType.Name, method.Name, Format(args, parameters, false), e.InnerException.Message);
          return new ReturnMessage(e.InnerException, call);
        }
      }
      else if ((method.Name.StartsWith("Advise") || method.Name.StartsWith("Register")) && parameters.Length > 0 &&
               parameters[parameters.Length - 1].ParameterType == typeof(uint).MakeByRefType())
      {
        // the IDE keeps the sink and hands back a cookie to unadvise with
        var cookie = ++ourLastCookie;
        Sinks[cookie] = args.Length > 1 ? args[args.Length - 2] : null;
        args[args.Length - 1] = cookie;
        result = S_OK;
      }
      else if ((method.Name.StartsWith("Unadvise") || method.Name.StartsWith("Unregister")) && args.Length == 1 && args[0] is uint)
      {
        Sinks.Remove((uint) args[0]);
        result = S_OK;
      }
      else
      {
        for (int i = 0; i < parameters.Length; i++)
          if (parameters[i].IsOut && parameters[i].ParameterType.GetElementType().IsValueType)
            args[i] = Activator.CreateInstance(parameters[i].ParameterType.GetElementType());
        result = method.ReturnType == typeof(int) ? (object) E_NOTIMPL :
          method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        note = " (not answered)";
      }
      Program.Log("{0}.{1}({2}){3}{4}{5}", method.DeclaringType.Name, method.Name, Format(args, parameters, false),
        method.ReturnType == typeof(void) ? "" : " = " + (result is int && (int) result < 0 ? "0x" + ((int) result).ToString("X8") : FormatValue(result)),
        Format(args, parameters, true), note);
      return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
    }

    /// <summary>
    /// The arguments given in (outs = false) or handed back through out/ref parameters (outs = true).
    /// </summary>
    private static string Format(object[] args, ParameterInfo[] parameters, bool outs)
    {
      var items = new List<string>();
      for (int i = 0; i < parameters.Length; i++)
        if (parameters[i].ParameterType.IsByRef == outs && (!outs || args[i] != null || !parameters[i].ParameterType.GetElementType().IsValueType))
          items.Add((outs ? parameters[i].Name + ": " : "") + FormatValue(args[i]));
      return outs ? items.Count == 0 ? "" : ", " + string.Join(", ", items) : string.Join(", ", items);
    }

    private static string FormatValue(object value)
    {
      if (value == null) return "null";
      if (value is string) return "\"" + value + "\"";
      if (value.GetType().IsArray) return value.GetType().GetElementType().Name + "[" + ((Array) value).Length + "]";
      if (value.GetType().IsPrimitive || value is Guid || value is Enum) return value.ToString();
      return value.GetType().Name;
    }
  }
}
