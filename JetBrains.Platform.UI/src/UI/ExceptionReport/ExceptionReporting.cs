/*
 * Provides exception reporting setups in two ways: a shell component that bundles the themed icons
 * used by the reporting UI, and static factories that assemble an ExceptionReporting by hand when
 * no shell is available. The factories differ in the report service, storage location and report
 * strategy they plug in. Which one applies depends on whether an application descriptor is at
 * hand, and CanCreateWithAppDescriptor tests for a descriptor that names an issue tracker.
 */
using System;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env.Components;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Icons;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.Resources;
using JetBrains.UI.Theming;
using JetBrains.Util;

namespace JetBrains.UI.ExceptionReport
{
  /// <summary>
  /// Set of icons for ExceptionReporting
  /// </summary>
  [ShellComponent]
  public class ExceptionReportingIconSet
  {
    public readonly ThemedIconLoader Error;
    public readonly ThemedIconLoader Refresh;
    public readonly ThemedIconLoader SubmittingExceptionInProgress;
    public readonly ThemedIconLoader Success;

    /// <summary>
    /// The first argument fills SubmittingExceptionInProgress. The constructor below passes the
    /// Refresh icon both there and to the Refresh slot.
    /// </summary>
    public ExceptionReportingIconSet(ThemedIconLoader submittingExceptionInProgress, ThemedIconLoader success,
      ThemedIconLoader error, ThemedIconLoader refresh)
    {
      SubmittingExceptionInProgress = submittingExceptionInProgress;
      Success = success;
      Error = error;
      Refresh = refresh;
    }

    public ExceptionReportingIconSet([NotNull] IThemedIconManager iconman)
      : this(iconman.GetIcon<CommonThemedIcons.Refresh>(), iconman.GetIcon<CommonThemedIcons.Success>(), iconman.GetIcon<CommonThemedIcons.Error>(), iconman.GetIcon<CommonThemedIcons.Refresh>())
    {
    }

    /// <summary>
    /// Passes three of the four icons; the in-progress icon is not part of the login form's set.
    /// </summary>
    public JetBrains.UI.Application.ExceptionReport.TrackerLoginForm.IconSet GetTrackerLoginFormIconSet()
    {
      return new JetBrains.UI.Application.ExceptionReport.TrackerLoginForm.IconSet(
        Success, Error, Refresh);
    }

    
  }

  public static class ShellLessExceptionReporting
  {
    /// <summary>
    /// Returns true only for a non-null descriptor whose IssueTracker is set.
    /// </summary>
    public static bool CanCreateWithAppDescriptor([CanBeNull] IApplicationDescriptor product)
    {
      if (product == null) return false;
      if (product.IssueTracker == null) return false;

      return true;
    }

    /// <summary>
    /// Keeps the product's storage location but pairs the default report service with the
    /// SubmitNothing strategy, with no data providers.
    /// </summary>
    [NotNull]
    public static ExceptionReporting CreateDeadEnd([NotNull] Lifetime lifetime, [NotNull] IApplicationDescriptor product)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (product == null) throw new ArgumentNullException("product");

      return new ExceptionReporting(
        lifetime,
        new DefaultExceptionReportService(),
        SimpleTaskExecutor.Instance,
        EmptyList<IExceptionReportDataProvider>.InstanceList,
        product,
        new ProductExceptionStorageLocator(new AnyProductSettingsLocation(), product), null,
        new SubmitNothingExceptionReportStrategy());
    }

    /// <summary>
    /// With no product, storage falls back to a temp folder and reports go to a message box
    /// service. The ReportAll strategy applies, and the eternal lifetime means nothing here is torn
    /// down.
    /// </summary>
    [NotNull]
    public static ExceptionReporting CreateNoAppDescriptor()
    {
      return new ExceptionReporting(
        EternalLifetime.Instance,
        new MessageBoxExceptionReportService(),
        SimpleTaskExecutor.Instance,
        EmptyList<IExceptionReportDataProvider>.InstanceList,
        null,
        new TempFolderExceptionStorageLocator("JetBrainsProduct"), null,
        new ReportAllExceptionReportStrategy());
    }

    /// <summary>
    /// Creates a dummy theming instance over the assembly holding CommonThemedIcons, so the icon
    /// set and popup menus can resolve icons without a shell. It then wires up a tracker submission
    /// service and uses the product's own default strategy.
    /// </summary>
    [NotNull]
    public static ExceptionReporting CreateWithAppDescriptor([NotNull] Lifetime lifetime, [NotNull] IApplicationDescriptor product)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (product == null) throw new ArgumentNullException("product");

      ILogger logger = Logger.Interface;
      Invocator invocator = new Invocator(lifetime);
      var assemblies = new[]
      {
        typeof(CommonThemedIcons).Assembly //CommonIcons
      };
      ITheming theming = DummyThemingAggregator.CreateDummyThemingInstance(lifetime, invocator, logger, assemblies);
      ExceptionReportingIconSet iconSet = new ExceptionReportingIconSet(theming);

      var popupMenus = new JetPopupMenus(lifetime, new IsApplicationActiveStateDummy(lifetime), null, null, null, null, null, null, theming);

      var repService = new SubmitToTrackerExceptionReportService(product, null, null,
        null, new OpensUri(),
        null, popupMenus, iconSet);
      var storageLocator = new ProductExceptionStorageLocator(new AnyProductSettingsLocation(), product);

      return new ExceptionReporting(lifetime,
        repService, SimpleTaskExecutor.Instance,
        EmptyList<IExceptionReportDataProvider>.InstanceList, product, storageLocator, null,
        product.DefaultExceptionReportStrategy);
    } 
  }
}
