/*
 * Emits a sealed type into a dynamic module that is created on first use. The type declares the
 * given interface and gets one private explicit-override method for each interface method, copying
 * that method's signature with its custom modifiers. DefineType keeps a count for each name so
 * that every defined type gets a distinct name. Ldarg pushes the arguments in order, loading
 * addresses for out parameters. The public entry point checks its arguments, defines the type, and
 * then sends each public instance member of the interface to the per-member emitter.
 */
namespace JetBrains.Util.Reflection
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Reflection.Emit;
  using Annotations;

  /// <summary>
  /// Its state is static and shared by every instance: the name counters and the module.
  /// </summary>
  public class InterfaceImplementation
  {
    /// <summary>
    /// Counts how many types have been requested under each name; the count read before
    /// incrementing decides the suffix.
    /// </summary>
    private static readonly Dictionary<string, int> myMapDefinedTypeNames = new Dictionary<string, int>();

    /// <summary>
    /// Build a new type in scope of our DynamicModule.
    /// </summary>
    /// <param name="sTypeName">
    /// A <i>would-be</i> name of the type.
    /// </param>
    /// <returns>
    /// Newly defined TypeBuilder in scope of our dynamic module.
    /// </returns>
    private static TypeBuilder DefineType(string sTypeName)
    {
      int key;
      lock (myMapDefinedTypeNames)
      {
        // The read and the increment happen under one lock, so two concurrent requests for the
        // same name read different counts.
        key = myMapDefinedTypeNames.TryGetValue(sTypeName, 0);
        myMapDefinedTypeNames[sTypeName] = key + 1;
      }

      // A repeated name gets a unique suffix.
      if (key > 0)
      {
        // The suffix is the count in hex: the first "IFoo" keeps its bare name, the second becomes
        // "IFoo #1", and the eleventh becomes "IFoo #A".
        sTypeName = string.Format("{0} #{1:X}", sTypeName, key);
      }

      // ReSharper disable once PossibleNullReferenceException
      return GetModule().DefineType(sTypeName, TypeAttributes.Sealed);
    }

    // Dynamically emitted module. New types are defined in its scope.
    private static ModuleBuilder myModule;

    /// <summary>
    /// Created on the first call and cached in myModule; later calls reuse it, so all types defined
    /// here share one module and their names must differ.
    /// </summary>
    private static ModuleBuilder GetModule()
    {
      return myModule ?? (myModule = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("InterfaceImplementation"), AssemblyBuilderAccess.Run, null, null, null, null, null, true).DefineDynamicModule("InterfaceImplementation"));
    }

    /// <summary>
    /// Starts emitting a type that implements interface TInterface by delegating its methods.
    /// </summary>
    public TInterface CreateDelegatingInterfaceImplementation_Emit<TInterface>([NotNull] TInterface delegatee) where TInterface : class
    {
      // This is checked before the null check, so a non-interface type argument fails with
      // ArgumentException even when delegatee is null.
      if (!typeof(TInterface).IsInterface)
      {
        throw new ArgumentException("Only interfaces are supported.");
      }
      if (delegatee == null)
      {
        throw new ArgumentNullException("delegatee");
      }

      // The interface's full name is the base name, so each later call for the same interface
      // defines another suffixed type.
      var tb = DefineType(typeof(TInterface).FullName);

      // Interface implementation is not inherited from base class.
      tb.AddInterfaceImplementation(typeof(TInterface));

      // On an interface, GetMembers also lists property accessors as methods, so they reach the
      // method case.
      var aMembers = typeof(TInterface).GetMembers(BindingFlags.Instance | BindingFlags.Public);
      foreach (var member in aMembers)
      {
        CreateDelegatingInterfaceImplementation_Emit_Member<TInterface>(tb, member);
      }

      return default(TInterface);
    }

    private void CreateDelegatingInterfaceImplementation_Emit_Member<TInterface>(TypeBuilder typebuilder, MemberInfo member)
    {
      // TypeInfo, Custom and NestedType values all lie at or above TypeInfo, so they are skipped
      // silently before the switch.
      if (member.MemberType >= MemberTypes.TypeInfo)
      {
        return;
      }

      switch (member.MemberType)
      {
        case MemberTypes.Constructor:
          throw new NotSupportedException("Unexpected constructor member in an interface.");
        case MemberTypes.Event:
          throw new NotImplementedException("Events delegation not supported yet.");
        case MemberTypes.Field:
          throw new NotSupportedException("Unexpected field member in an interface.");
        case MemberTypes.Method:
          CreateDelegatingInterfaceImplementation_Emit_Member_Method<TInterface>(typebuilder, (MethodInfo)member);
          break;
        case MemberTypes.Property:
          // The property entry itself emits nothing; its get_ and set_ accessors arrive separately
          // as methods.
          break;
        default:
          throw new InvalidOperationException("Unexpected Member Type bit fields combination.");
      }
    }

    /// <summary>
    /// Argument 0 is "this", so the flag array passed to Ldarg has false in front of the IsOut flag
    /// of each parameter.
    /// </summary>
    private void CreateDelegatingInterfaceImplementation_Emit_Member_Method<TInterface>(
      TypeBuilder typebuilder, MethodInfo method)
    {
      // The method is private, virtual and final and copies the interface signature, including custom
      // modifiers. It is then bound to the interface slot through an explicit override.
      var methoddef = typebuilder.DefineMethod(method.Name, MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.HideBySig | MethodAttributes.Final, 
        method.CallingConvention, method.ReturnType,
        method.ReturnParameter.GetRequiredCustomModifiers(), method.ReturnParameter.GetOptionalCustomModifiers(), 
        method.GetParameters().Select(param => param.ParameterType).ToArray(),
        method.GetParameters().Select(param => param.GetRequiredCustomModifiers()).ToArray(),
        method.GetParameters().Select(param => param.GetOptionalCustomModifiers()).ToArray());

      // Generate code:
      var ilgen = methoddef.GetILGenerator();
      
      // Parameters
      Ldarg(ilgen, method.GetParameters().Length + 1, new[] { false }.Concat(method.GetParameters().Select(param => param.IsOut)).ToArray());

      typebuilder.DefineMethodOverride(methoddef, method);
    }

    /// <summary>
    /// isRefParam needs at least nArgsToLoad flags, indexed like the arguments. Example: for "this"
    /// plus (int, out string), nArgsToLoad is 3 and the flags {false, false, true} emit ldarg.0,
    /// ldarg.1, ldarga.s 2.
    /// </summary>
    public static void Ldarg(ILGenerator ilgen, int nArgsToLoad, bool[] isRefParam)
    {
      if (nArgsToLoad >= 1)
      {
        if (isRefParam[0])
        {
          ilgen.Emit(OpCodes.Ldarga_S, (byte)0);
        }
        else
        {
          ilgen.Emit(OpCodes.Ldarg_0);
        }
      }
      if (nArgsToLoad >= 2)
      {
        if (isRefParam[1])
        {
          ilgen.Emit(OpCodes.Ldarga_S, (byte)1);
        }
        else
        {
          ilgen.Emit(OpCodes.Ldarg_1);
        }
      }
      if (nArgsToLoad >= 3)
      {
        if (isRefParam[2])
        {
          ilgen.Emit(OpCodes.Ldarga_S, (byte)2);
        }
        else
        {
          ilgen.Emit(OpCodes.Ldarg_2);
        }
      }
      if (nArgsToLoad >= 4)
      {
        if (isRefParam[3])
        {
          ilgen.Emit(OpCodes.Ldarga_S, (byte)3);
        }
        else
        {
          ilgen.Emit(OpCodes.Ldarg_3);
        }
      }
      // Short forms carry a one-byte index, so they cover indices 4 through 255 only.
      for (var i = 4; i < nArgsToLoad && i < 256 /* opcode access limitation */; i++)
      {
        ilgen.Emit(isRefParam[i] ? OpCodes.Ldarga_S : OpCodes.Ldarg_S, (byte)i);
      }
      // Indices from 256 on use the long opcode forms.
      for (var i = 256; i < nArgsToLoad; i++)
      {
        ilgen.Emit(isRefParam[i] ? OpCodes.Ldarga : OpCodes.Ldarg, i);
      }
    }
  }
}
