/*
 * A process-wide singleton that builds shared text views. It checks the raw view, asks the factory
 * registry for the current factory, creates the view through that factory and calls Init before
 * returning it, so callers always get an initialized view.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// Creates the shared text view of an editor view through the factory registered for the running
  /// IDE version (<see cref="SVsTextViewShimImplementationFactoryService"/>).
  /// </summary>
  public sealed class SVsTextViewSharedService
  {
    private static readonly SVsTextViewSharedService ourInstance = new SVsTextViewSharedService();

    private SVsTextViewSharedService()
    {
    }

    public static SVsTextViewSharedService GetInstance()
    {
      return ourInstance;
    }

    [NotNull]
    public IVsTextViewShared CreateSharedTextView([NotNull] Microsoft.VisualStudio.TextManager.Interop.IVsTextView vsTextViewRaw)
    {
      if (vsTextViewRaw == null)
        throw new ArgumentNullException("vsTextViewRaw");

      IVsTextViewShimImplementationFactory factory = SVsTextViewShimImplementationFactoryService.GetInstance().GetFactory();
      // It fails instead of returning null, keeping the NotNull promise of the result.
      if (factory == null)
        throw new InvalidOperationException("No text view shim implementation factory is registered.");

      IVsTextViewShimImplementation shared = factory.CreateInstance(vsTextViewRaw);
      // This is the one Init call per view, made right after creation.
      shared.Init();
      return shared;
    }
  }
}
