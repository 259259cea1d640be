/*
 * Finds a chain of fields that keeps an object reachable, reads the machine's total virtual
 * memory, and copies raw bytes. The scanner walks fields depth first by reflection, first from the
 * given roots and then from static fields of the types in loaded assemblies. It unwinds with an
 * exception as soon as the target is seen and collects the chain on the way out.
 */
#region global using directives


using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Interop.WinApi;


#endregion

namespace JetBrains.Util.Memory
{
  public static class MemoryUtil
  {
    private static ulong myTotalVirtualMemory;

    /// <summary>
    /// Thrown only to unwind the recursive scan once the target is found. Each ScanObject frame
    /// catches it, records its link and rethrows.
    /// </summary>
    private class TargetReachedException : ApplicationException
    {
      public TargetReachedException()
        : base()
      {
      }
    }

    private class ObjectGraphScanner : IComparer, IEqualityComparer<object>
    {
      private static readonly MethodInfo ourObjectGetHashCode;
      static ObjectGraphScanner()
      {
        ourTypesToSkip = new JetHashSet<Type>
                           {
                             typeof(WeakReference),
                             typeof(Pointer),
                             TypeOf.String,
                             TypeOf.Object,
                             typeof(short),
                             TypeOf.Int32,
                             TypeOf.Int64,
                             typeof(ushort),
                             typeof(uint),
                             typeof(ulong),
                             TypeOf.Boolean,
                             typeof(float),
                             typeof(double),
                             typeof(char),
                             typeof(byte),
                             typeof(IntPtr),
                             typeof(RuntimeTypeHandle)
                           };
        ourObjectGetHashCode = TypeOf.Object.GetMethod("GetHashCode");
      }

      public ObjectGraphScanner(object target, object[] roots)
      {
        // The scanner itself serves as the set's comparer, so objects count as visited by
        // reference, not by their own Equals.
        myVisitedObjects = new JetHashSet<object>(this);
        myRoots = roots;
        myTarget = target;
        foreach (object root in myRoots)
        {
          try
          {
            Scan(root.GetType(), root);
          }
          catch (TargetReachedException)
          {
            return;
          }
        }
        foreach (Assembly currentAsm in AppDomain.CurrentDomain.GetAssemblies())
        {
          Type[] types = null;
          try
          {
            types = currentAsm.GetTypes();
          }
          catch (ReflectionTypeLoadException ex)
          {
            // When some types fail to load, the exception still carries the types that did load.
            types = ex.Types;
          }
          catch (Exception)
          {
            // ignore
          }

          if (types != null)
          {
            foreach (Type type in types)
            {
              try
              {
                // With a null instance only static fields can be read. Reading an instance field
                // throws, the exception is swallowed, and that field is skipped.
                Scan(type, null);
              }
              catch (TargetReachedException)
              {
                return;
              }
            }
          }
        }
      }

      public ObjectReference[] GetPath()
      {
        return (ObjectReference[]) myPath.ToArray(typeof (ObjectReference));
      }

      private readonly JetHashSet<Object> myVisitedObjects;
      private readonly JetHashSet<Object> myVisitedTypes = new JetHashSet<Object>();
      private readonly object[] myRoots;
      private readonly object myTarget;
      private readonly ArrayList myPath = new ArrayList();
      private static readonly JetHashSet<Type> ourTypesToSkip;

      private static bool ShouldSkipType(Type t)
      {
        if (ourTypesToSkip.Contains(t))
        {
          return true;
        }
        // Every struct and enum is skipped as well, so fields held inside value types are not
        // followed.
        if (t.IsSubclassOf(typeof(ValueType)))
        {
          return true;
        }
        return false;
      }

      private void Scan(Type type, object from)
      {
        if (ShouldSkipType(type))
          return;

        if (from != null)
        {
          if (!type.IsValueType)
          {
            if (myVisitedObjects.Contains(from))
              return;
            myVisitedObjects.Add(from);
          }
        }
        else
        {
          if (myVisitedTypes.Contains(type))
            return;
          myVisitedTypes.Add(type);
        }

        FieldInfo[] fieldInfos = type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        foreach (FieldInfo fieldInfo in fieldInfos)
        {
          // Static fields are read without an instance and recorded with a null object, even when
          // reached while scanning an instance.
          object fromObj = fieldInfo.IsStatic ? null : from;
          object fieldValue = null;
          try
          {
            fieldValue = fieldInfo.GetValue(fromObj);
          }
          catch
          {
            // ignore exceptions when accesing fields
          }

          // Arrays of reference-type elements match object[] through array covariance, and each
          // non-null element is followed through the same field. Other arrays go to ScanObject as
          // plain objects, and their elements are not followed.
          if (fieldValue is object[])
          {
            var array = (object[]) fieldValue;
            foreach (object arrayElement in array)
            {
              if (arrayElement != null)
                ScanObject(fromObj, fieldInfo, arrayElement);
            }
          }
          else if (fieldValue != null)
            ScanObject(fromObj, fieldInfo, fieldValue);
        }
      }

      private void ScanObject(object from, FieldInfo fieldInfo, object fieldValue)
      {
        if (fieldValue == myTarget)
        {
          myPath.Add(new ObjectReference(from, fieldInfo));
          throw new TargetReachedException();
        }
        try
        {
          Scan(fieldValue.GetType(), fieldValue);
        }
        catch (TargetReachedException)
        {
          // Links are prepended while unwinding, so the path reads from the outermost field toward
          // the target. Example: root R field a holds X, and X field b holds target T. The inner
          // call adds (X,b), the outer inserts (R,a) in front, giving [(R,a),(X,b)].
          myPath.Insert(0, new ObjectReference(from, fieldInfo));
          throw;
        }
      }

      bool IEqualityComparer<object>.Equals(object x, object y)
      {
        return ReferenceEquals(x, y);
      }

      int IEqualityComparer<object>.GetHashCode(object obj)
      {
        int result = 0;
        try
        {
          // The hash comes from a reflective call to GetHashCode. If that throws, 0 is used and
          // equality still falls to the reference check.
          result = (int) ourObjectGetHashCode.Invoke(obj, null);
        }
        catch (Exception)
        {
        }
        return result;
      }

      /// <summary>
      /// Returns 0 only for the same reference and -1 for any other pair, so it tells equality but
      /// gives no order.
      /// </summary>
      public int Compare(object x, object y)
      {
        if (x != y)
          return -1;
        return 0;
      }
    }

    public static ObjectReference[] GetReachingPath(object obj, object[] roots)
    {
      ObjectGraphScanner scanner = new ObjectGraphScanner(obj, roots);
      return scanner.GetPath();
    }

    public static unsafe ulong GetTotalVirtualMemory()
    {
      // Zero means not yet queried, so the system call runs on first use and its result is kept in
      // a static field.
      if (myTotalVirtualMemory == 0)
      {
        MEMORYSTATUSEX memoryStatuse = MEMORYSTATUSEX.NewWithSize();

        Kernel32Dll.GlobalMemoryStatusEx(&memoryStatuse);
        myTotalVirtualMemory = memoryStatuse.ullTotalVirtual;
      }
      return myTotalVirtualMemory;
    }

    public static unsafe void CopyMemory(byte* src, byte* dest, int len)
    {
      // Copies front to back: 16 bytes per loop as four ints, then the remainder by its 8, 4, 2
      // and 1 bits. For len 23, one block goes in the loop and the remaining 7 become 4+2+1. Zero
      // or negative len copies nothing.
      if (len >= 16)
      {
        do
        {
          *((int*)dest) = *((int*)src);
          *((int*)dest + 1) = *((int*)src + 1);
          *((int*)dest + 2) = *((int*)src + 2);
          *((int*)dest + 3) = *((int*)src + 3);
          dest += 16;
          src += 16;
        } while ((len -= 16) >= 16);
      }
      if (len > 0)
      {
        if ((len & 8) != 0)
        {
          *((int*)dest) = *((int*)src);
          *((int*)dest + 1) = *((int*)src + 1);
          dest += 8;
          src += 8;
        }
        if ((len & 4) != 0)
        {
          *((int*)dest) = *((int*)src);
          dest += 4;
          src += 4;
        }
        if ((len & 2) != 0)
        {
          *((short*)dest) = *((short*)src);
          dest += 2;
          src += 2;
        }
        if ((len & 1) != 0)
        {
          *dest = *src;
        }
      }
    }
  }
}
