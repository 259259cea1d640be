/*
 * Reads and writes persistable objects as XML files, and both LoadSingle and Store find a type's
 * file through GetFile, so a value stored is found again by the same type. Loading falls back to
 * the caller's default when the file is missing or can't be read. Storing creates any missing
 * folders and replaces the whole file. Per-solution paths follow the solution's current file path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.Utils.Persistence.Xml.Global;
using JetBrains.SyneLio.Utils.Persistence.Xml.PerSolution;
using JetBrains.Util;

namespace JetBrains.SyneLio.VsC2005Integration
{
  /// <summary>
  /// The add-in's persistence for a solution: each persistable type is one XML document in the user's application data
  /// (SyneLio folder), named after its PersistGlobal attribute, or, for a PersistPerSolution one, in that folder's
  /// subfolder of the open solution (its file name and a hash of its path, so that two solutions of one name differ).
  /// </summary>
  [SolutionComponent]
  public class PersistenceManager : IPersistenceManager
  {
    private readonly ISolution mySolution;

    public PersistenceManager(ISolution solution)
    {
      mySolution = solution;
    }

    /// <summary>
    /// The runtime type of the default, not T, picks both the file and the serializer, so a
    /// subclass passed as the default is read back as that subclass.
    /// </summary>
    public T LoadSingle<T>(T defaultValue) where T : class, IPersistable
    {
      if (defaultValue == null) throw new ArgumentNullException("defaultValue");
      var file = GetFile(defaultValue.GetType());
      if (!File.Exists(file))
        return defaultValue;
      try
      {
        // A document that deserializes to null also yields the default.
        using (var stream = File.OpenRead(file))
          return (T) new XmlSerializer(defaultValue.GetType()).Deserialize(stream) ?? defaultValue;
      }
      catch (Exception e)
      {
        // Read or parse failures are only logged, and the next Store overwrites the unreadable
        // file.
        Logger.LogMessage("[SyneLio] The stored {0} could not be read from {1}: {2}", defaultValue.GetType().Name, file, e.Message);
        return defaultValue;
      }
    }

    public void Store(IPersistable persistable)
    {
      if (persistable == null) throw new ArgumentNullException("persistable");
      var file = GetFile(persistable.GetType());
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      // File.Create truncates an existing file, so every Store rewrites the document in full.
      using (var stream = File.Create(file))
        new XmlSerializer(persistable.GetType()).Serialize(stream, persistable);
    }

    private string GetFile(Type type)
    {
      var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JetBrains", "SyneLio");
      var global = (PersistGlobalAttribute) Attribute.GetCustomAttribute(type, typeof(PersistGlobalAttribute));
      // This is checked before the per-solution attribute, so a type carrying both is kept
      // globally.
      if (global != null)
        return Path.Combine(folder, global.Name + ".xml");
      var perSolution = (PersistPerSolutionAttribute) Attribute.GetCustomAttribute(type, typeof(PersistPerSolutionAttribute));
      if (perSolution != null)
        return Path.Combine(folder, "Solutions", GetSolutionFolderName(), perSolution.Name + ".xml");
      throw new InvalidOperationException(string.Format("The persistable {0} names no place to be kept (PersistGlobal or PersistPerSolution).", type.FullName));
    }

    private string GetSolutionFolderName()
    {
      var path = mySolution.SolutionFilePath.FullPath;
      using (var sha1 = SHA1.Create())
      {
        // Lowercasing makes paths that differ only in case share one folder, and only the first 4
        // hash bytes are used, so C:\Work\App.sln gives "App." followed by 8 hex digits.
        var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        return Path.GetFileNameWithoutExtension(path) + "." + BitConverter.ToString(hash, 0, 4).Replace("-", "");
      }
    }
  }
}
