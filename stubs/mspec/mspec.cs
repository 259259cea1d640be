// Stand-in for the MSpec console runner (mspec.exe) and the few types of its library that specs
// use (It, Establish, Because, Tags); neither is to be had here. It takes the command line the
// MSpec plug-in (028) builds: [--include TAGS] [--exclude TAGS] --synelio [other --switches]
// ASSEMBLY...; tag lists are comma-separated, other switches are accepted and not used. It runs
// each context (a class with It fields) of each assembly: Establish, Because, then every It,
// prints one plain line per spec and exits with 0 when all passed, 1 otherwise.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Machine.Specifications
{
  public delegate void It();
  public delegate void Establish();
  public delegate void Because();

  [AttributeUsage(AttributeTargets.Class)]
  public class TagsAttribute : Attribute
  {
    public readonly string[] Tags;

    public TagsAttribute(params string[] tags)
    {
      Tags = tags;
    }
  }
}

namespace MSpecStandIn
{
  using Machine.Specifications;

  public static class Program
  {
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static int Main(string[] args)
    {
      var include = new List<string>();
      var exclude = new List<string>();
      var assemblies = new List<string>();
      for (var i = 0; i < args.Length; i++)
      {
        if (args[i] == "--include" && i + 1 < args.Length) include.AddRange(args[++i].Split(','));
        else if (args[i] == "--exclude" && i + 1 < args.Length) exclude.AddRange(args[++i].Split(','));
        else if (!args[i].StartsWith("-")) assemblies.Add(args[i]);
      }
      if (assemblies.Count == 0)
      {
        Console.Error.WriteLine("Usage: mspec [--include TAGS] [--exclude TAGS] [--synelio] ASSEMBLY...");
        return 1;
      }

      int passed = 0, failed = 0;
      foreach (var file in assemblies)
        foreach (var type in Assembly.LoadFrom(file).GetTypes())
        {
          var specs = FieldsOf(type, typeof(It));
          if (specs.Count == 0 || type.IsDefined(typeof(CompilerGeneratedAttribute), false) || !Selected(type, include, exclude)) continue;
          var context = Activator.CreateInstance(type, true);
          Exception setupError = null;
          try
          {
            foreach (var f in FieldsOf(type, typeof(Establish))) ((Establish) f.GetValue(context))();
            foreach (var f in FieldsOf(type, typeof(Because))) ((Because) f.GetValue(context))();
          }
          catch (Exception e)
          {
            setupError = e;
          }
          foreach (var spec in specs)
          {
            var error = setupError;
            if (error == null)
              try
              {
                ((It) spec.GetValue(context))();
              }
              catch (Exception e)
              {
                error = e;
              }
            if (error == null) passed++;
            else failed++;
            Console.WriteLine("{0} {1} » {2}{3}", error == null ? "Passed" : "Failed", type.FullName,
              spec.Name.Replace('_', ' '), error == null ? "" : ": " + error.Message);
          }
        }
      Console.WriteLine("Specs: {0}, passed: {1}, failed: {2}", passed + failed, passed, failed);
      return failed == 0 ? 0 : 1;
    }

    private static List<FieldInfo> FieldsOf(Type type, Type delegateType)
    {
      var result = new List<FieldInfo>();
      foreach (var field in type.GetFields(Fields))
        if (field.FieldType == delegateType && !field.IsDefined(typeof(CompilerGeneratedAttribute), false)) result.Add(field);
      return result;
    }

    private static bool Selected(Type type, List<string> include, List<string> exclude)
    {
      var tags = new List<string>();
      foreach (TagsAttribute attribute in type.GetCustomAttributes(typeof(TagsAttribute), true))
        tags.AddRange(attribute.Tags);
      if (include.Count > 0 && !include.Exists(tags.Contains)) return false;
      return !exclude.Exists(tags.Contains);
    }
  }
}
