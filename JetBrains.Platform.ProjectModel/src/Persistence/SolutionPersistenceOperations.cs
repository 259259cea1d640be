/*
 * Saves a solution's project model to a binary cache file and loads it back. The file sits at the
 * solution cache folder plus ProjectModel/projectModel.dat, and each stream begins with an int
 * version number that a load compares before reading anything else. Save replaces any existing
 * file and deletes a partly written one when writing throws. Load returns false when the file is
 * missing or the version differs, and deletes the file when reading fails with anything other than
 * an I/O or access error.
 */
using System;
using System.IO;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Persistence
{
  public class SolutionPersistenceOperations
  {
    #region Constants

    /// <summary>
    /// Written first in every stream and checked on read; changing it makes every older cache file
    /// load as false.
    /// </summary>
    private const int Version = 10;

    #endregion

    #region Fields

    private readonly ISolutionCachesConfiguration myConfiguration;
    private readonly FileSystemPath myCacheFolder;
    private readonly FileSystemPath myCacheFile;

    #endregion

    #region Constructors

    public SolutionPersistenceOperations() {}

    public SolutionPersistenceOperations(
      ISolutionCachesConfiguration configuration,
      FileSystemPath solutionFilePath, 
      string solutionName)
    {
      myConfiguration  = configuration;
      myCacheFolder = myConfiguration.GetSolutionCacheFolder(solutionFilePath, solutionName).Combine("ProjectModel");
      myCacheFile = myCacheFolder.Combine("projectModel.dat");
    }

    #endregion

    #region Public methods

    public void Save(SolutionInstance solutionInstance)
    {
      try
      {
        // A relative cache folder skips saving altogether.
        if (!myCacheFolder.IsAbsolute)
          return;

        if (!myCacheFolder.ExistsDirectory)
          myCacheFolder.CreateDirectory();

        if (myCacheFile.ExistsFile)
        {
          // The old file is removed before writing, so a failed write cannot leave the previous
          // cache behind.
          myCacheFile.Delete();
        }

        try
        {
          myCacheFile.WriteBinaryStream(writer => WriteStream(writer, solutionInstance.Solution));
        }
        catch (Exception e)
        {
          // A partly written file is deleted so a later Load cannot read truncated data; the
          // exception is only logged, not rethrown.
          myCacheFile.DeleteFile();
          Logger.LogException(e);
        }
        
      }
      catch (IOException e)
      {
        Logger.LogException(e);
      }
      catch (UnauthorizedAccessException e)
      {
        Logger.LogException(e);
      }
    }

    public bool Load(SolutionElement solution)
    {
      try
      {
        if (!myCacheFolder.ExistsDirectory)
          return false;

        if (!myCacheFile.ExistsFile)
          return false;

        // Passes on ReadStream's result, which is false when the version header does not match.
        return myCacheFile.ReadBinaryStream(reader => ReadStream(reader, solution));

      }
      catch (IOException e)
      {
        Logger.LogException(e);
      }
      catch (UnauthorizedAccessException e)
      {
        Logger.LogException(e);
      }
      catch (Exception e)
      {
        // Any other failure, such as corrupt data, deletes the cache file so the next Load returns
        // false early; a failure during that delete is only logged.
        Logger.LogException("Exception happened while reading solution", e);
        try
        {
          myCacheFile.Delete();
        }
        catch (Exception ee)
        {
          Logger.LogException("Exception happened while removing caches file", ee);
        }
      }
      return false;
    }
    #endregion

    #region Exposing internals for tests purposes
    public bool ReadStream(BinaryReader reader, SolutionElement solution)
    {
      // A mismatched header returns false before any solution data is read.
      var headerVersion = reader.ReadInt32();
      if (headerVersion != Version)
        return false;

      solution.ReadSolution(reader);

      return true;
    }

    public void WriteStream(BinaryWriter writer, SolutionElement solutionElement)
    {
      writer.Write(Version);

      solutionElement.WriteSolution(writer);
    }
    #endregion
  }
}
