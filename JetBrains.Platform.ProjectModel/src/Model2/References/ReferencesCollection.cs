using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Model2.References
{
  /// <summary>
  /// The references of a module; when the module's lifetime ends the collection is emptied.
  /// Enumeration goes over a copy, so the collection may change while it is being enumerated.
  /// </summary>
  public class ReferencesCollection<T> : IReferencesCollection<T> where T : class, IModuleToModuleReference
  {
    private const byte GUID_PROJECT_REFERENCE = 1;
    private const byte ASSEMBLY_REFERENCE = 2;

    private readonly List<T> myReferences = new List<T>();
    private readonly object myLock = new object();
    [NotNull] private readonly IShellLocks myLocks;

    public ReferencesCollection([NotNull] Lifetime lifetime, [NotNull] IShellLocks locks)
    {
      myLocks = locks;
      lifetime.AddAction(() =>
        {
          lock (myLock)
            myReferences.Clear();
        });
    }

    public int Count
    {
      get
      {
        lock (myLock)
          return myReferences.Count;
      }
    }

    public void AddReference(T reference)
    {
      lock (myLock)
        myReferences.Add(reference);
    }

    public void RemoveReference(T reference)
    {
      lock (myLock)
        myReferences.Remove(reference);
    }

    public IEnumerator<T> GetEnumerator()
    {
      List<T> copy;
      lock (myLock)
        copy = myReferences.ToList();
      return copy.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// Layout: an Int32 count, then per reference a kind byte and its data. Only references to a
    /// project by guid and project-to-assembly references are written; the others are made again
    /// when the project is loaded.
    /// </summary>
    public void WriteKnownProjectToModuleReferences(BinaryWriter writer)
    {
      List<T> known;
      lock (myLock)
        known = myReferences.Where(reference => reference is GuidProjectReference || (reference != null && reference.GetType() == typeof(ProjectToAssemblyReference))).ToList();

      writer.Write(known.Count);
      foreach (var reference in known)
      {
        var guidReference = reference as GuidProjectReference;
        if (guidReference != null)
        {
          writer.Write(GUID_PROJECT_REFERENCE);
          guidReference.WriteReference(writer);
        }
        else
        {
          writer.Write(ASSEMBLY_REFERENCE);
          ((ProjectToAssemblyReference) (object) reference).WriteReference(writer);
        }
      }
    }

    /// <summary>
    /// Reads what <see cref="WriteKnownProjectToModuleReferences"/> wrote, for the given project.
    /// </summary>
    [NotNull]
    public static ReferencesCollection<IProjectToModuleReference> ReadKnownProjectToModuleReferences(
      [NotNull] Lifetime lifetime, [NotNull] BinaryReader reader, [NotNull] ProjectImpl project, [NotNull] IShellLocks locks)
    {
      var result = new ReferencesCollection<IProjectToModuleReference>(lifetime, locks);
      int count = reader.ReadInt32();
      for (int i = 0; i < count; i++)
      {
        byte kind = reader.ReadByte();
        switch (kind)
        {
          case GUID_PROJECT_REFERENCE:
            result.AddReference(GuidProjectReference.ReadReference(reader, project));
            break;
          case ASSEMBLY_REFERENCE:
            result.AddReference(ProjectToAssemblyReference.ReadReference(reader, project));
            break;
          default:
            throw new InvalidDataException(string.Format("Unknown reference kind {0} in the solution cache", kind));
        }
      }
      return result;
    }
  }
}
