/*
 * Collects descriptions of installed SDKs from the framework detection helper and writes them out
 * as an indented text dump. The Kits property runs detection on its first read and caches the
 * resulting array. Dump walks each kit and then that kit's extension SDKs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl.Sdk
{
  [ShellComponent]
  public class SdkManagerImpl : ISdkManager, IExternalSourcesDebugInfoProvider
  {
    private readonly JetBrains.ProjectModel.impl.IFrameworkDetectionHelper myFrameworkDetectionHelper;

    public ICollection<SdkInfo> Kits
    {
      // Detection runs on the first read only, so later reads return the same array and do not see
      // SDKs installed after that point.
      get { return myKits ?? (myKits = DetectSdk()); }
    }

    public void Dump(TextWriter writer)
    {
      writer.WriteLine("*** SDK dump");
      foreach (SdkInfo kit in Kits)
      {
        writer.WriteLine("* {0}, Version={1}", kit.Identifier, kit.Version);
        writer.WriteLine(kit.Root);
        foreach (SdkInfo sdkInfo in kit.ExtensionSDKs)
        {
          writer.WriteLine("** {0}, Version={1}", sdkInfo.Identifier, sdkInfo.Version);
          writer.WriteLine(sdkInfo.Root);
        }
      }
    }

    public SdkManagerImpl(JetBrains.ProjectModel.impl.IFrameworkDetectionHelper frameworkDetectionHelper)
    {
      myFrameworkDetectionHelper = frameworkDetectionHelper;
    } 

    private SdkInfo[] myKits; 

    private SdkInfo[] DetectSdk()
    {
      List<SdkInfo> result = new List<SdkInfo>();
      // Each lookup has its own Logger.CatchSilent call, so an exception from the Windows SDK
      // lookup does not stop the .NET SDK lookup; the array can be empty.
      Logger.CatchSilent(() => result.AddRange(myFrameworkDetectionHelper.GetWindowsSdk()));
      Logger.CatchSilent(() => result.AddRange(myFrameworkDetectionHelper.GetDotNetSdk()));
      return result.ToArray();
    }
  }
}
