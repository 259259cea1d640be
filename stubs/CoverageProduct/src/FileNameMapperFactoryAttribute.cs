// Stand-in for the coverage product's document services: only what the add-in's coverage plug-in (051) calls.
using System;
using JetBrains.Application;

namespace JetBrains.dotCover.DocumentServices.Interface
{
  /// <summary>
  /// Marks a file name mapper factory, a shell component that the product asks when it opens a snapshot.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class FileNameMapperFactoryAttribute : ShellComponentAttribute
  {
  }
}
