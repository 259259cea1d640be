/*
 * Only in internal mode, the code checks after startup whether the product's Visual Studio
 * extension sits in the per-machine Extensions folder under the install directory, and offers to
 * move it to the per-user folder of the current hive. Two application-wide settings control the
 * check. One says whether the check runs at all. The other says whether the move in the main hive
 * happens without asking; an upgrader carries older bool entries into both. AskJump chooses one of
 * three paths: it offers cleanup of other-version registrations when there is nothing per-machine,
 * it moves the extension directly, or it shows a dialog whose buttons lead to DoJumpWithUI or
 * DoIfNotJumping. The nested SimpleTaskDialog builds a WPF window through chained setters and
 * binds its checkboxes both ways to the settings properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Upgrade;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Extension;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Customization;
using JetBrains.VsIntegration.DevTen.Install;
using JetBrains.UI.Avalon;
using JetBrains.UI.Application;
using System.Windows.Input;

namespace JetBrains.VsIntegration.DevTen.Local
{
  /// <summary>
  /// The two entries are stored under HousekeepingSettings: the check is on by default and
  /// automatic relocation is off by default.
  /// </summary>
  [SettingsKey(typeof(HousekeepingSettings), "JumpVsixFromMachineToPerUser settings")]
  public class JumpVsixFromMachineToPerUserSettings
  {
    [SettingsEntry(true, "Whether enabled")]
    public bool IsEnabled;

    /// <summary>
    /// Read only when running in the main hive, and written by the second checkbox of the
    /// relocation dialog.
    /// </summary>
    [SettingsEntry(false, "Whether relocation is automatical")]
    public bool IsRelocatingAutomatically;
  }
  
  [GlobalSettingsUpgrader]
  public class JumpVsixFromMachineToPerUserSettingsUpgrader : SettingTablesUpgrader
  {
    public JumpVsixFromMachineToPerUserSettingsUpgrader([NotNull] ProductConfigurations productConfigurations) : base(productConfigurations)
    {
    }

    protected override void DoUpgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore,
                                      Lifetime upgradeLifetime, SettingsTableBase workspaceSettingsTable, SettingsTableBase globalSettingsTable)
    {
      // The literals true and false passed here match the defaults declared on the settings class,
      // so a missing legacy entry keeps the default behaviour.
      globalSettingsTable.UpgradeBoolSetting<JumpVsixFromMachineToPerUserSettings>("JumpFromMachineToPerUser.IsEnabled", true, boundSettingsStore,
                                                                                   s => s.IsEnabled);

      globalSettingsTable.UpgradeBoolSetting<JumpVsixFromMachineToPerUserSettings>("JumpFromMachineToPerUser.IsRelocatingAutomatically", false,
                                                                                   boundSettingsStore, s => s.IsRelocatingAutomatically);
    }
  }


  public class JumpVsixFromMachineToPerUser
  {
    public JumpVsixFromMachineToPerUser(Lifetime lifetime, IVsApplicationDescriptor vsApplicationDescriptor, IThreading invocator,
                                        [NotNull] ProductConfigurations productConfigurations,
                                        IVsEnvironmentInformation vsEnvironmentInformation, ISettingsStore settingsStore)
    {
      // Outside internal mode, every field and both property getters stay null and nothing is
      // scheduled.
      if (!productConfigurations.IsInternalMode())
        return;

      myVsApplicationDescriptor = vsApplicationDescriptor;
      myVsEnvironmentInformation = vsEnvironmentInformation;

      // The binding lives as long as lifetime, so values written through the dialog checkboxes
      // reach the store and the properties follow later store changes.
      var bound = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);

      myIsEnabledProperty = bound.GetValueProperty(lifetime, (JumpVsixFromMachineToPerUserSettings s) => s.IsEnabled);
      myIsRelocatingAutomatically = bound.GetValueProperty(lifetime, (JumpVsixFromMachineToPerUserSettings s) => s.IsRelocatingAutomatically);

      // Waits five seconds after construction so startup is not held up. Advise_RaisingFront runs
      // the handler once right away and again whenever IsEnabled changes, and it calls AskJump
      // only while IsEnabled is true, so turning the setting back on brings the dialog back.
      invocator.QueueAt(lifetime, "JumpFromMachineToPerUser", TimeSpan.FromSeconds(5), () =>
        IsEnabled.Change.Advise_RaisingFront(lifetime, () =>
          {
            if (IsEnabled.Value)
              AskJump();
          })
      );
    }

    public IProperty<bool> IsEnabled { get { return myIsEnabledProperty; } }
    public IProperty<bool> IsRelocatingAutomatically { get { return myIsRelocatingAutomatically; } }

    /// <summary>
    /// The cleanup offer lists this product's registrations in the current hive while leaving out
    /// the running version. Yes deletes every listed path, each delete inside its own Logger.Catch
    /// call, and No does nothing.
    /// </summary>
    private void AskCleanupInstallationsByOtherVersions()
    {
      var pathsOtherVersions = VsixHelper.GetExtensionsInHive(Install.ExclusionFlags.ExcludeOwnVersion,
        myVsApplicationDescriptor, myVsEnvironmentInformation);
      
      // Don't show dialog if there's no stale per-version registrations
      if (pathsOtherVersions.IsEmpty())
        return;

      var dialog = new SimpleTaskDialog().SetTitle(DialogTitle).SetCaption(ProgramTitle);
      // An empty VsRootSuffix gives "main hive"; a suffix such as "Exp" gives experimental hive
      // “Exp”.
      var hiveDescription = IsMainHive ? "main hive" : string.Format("experimental hive “{0}”", myVsEnvironmentInformation.VsRootSuffix);

      var flow = new FlowDocument();
      flow
        .AddPara().Append(string.Format("You're running Visual Studio {0} in the {1}, with {2} version {3}.", myVsEnvironmentInformation.VsVersion2.ToString(2), hiveDescription, myVsApplicationDescriptor.ProductName, myVsApplicationDescriptor.ProductVersion.ToString(2)));
      flow
        .AddPara().Append(string.Format("In the same hive, there were other {0} registrations detected in the following locations:", myVsApplicationDescriptor.ProductName));
      // Each path becomes its own navy paragraph prefixed with a bullet.
      flow
        .Blocks.AddRange(
          from path in pathsOtherVersions
          select new Paragraph(new Run("• " + path.FullPath) {Foreground = System.Windows.Media.Brushes.Navy}));
      flow
        .AddPara().Append("Would you like to remove these conflicts?");
      
      dialog.SetText(flow);
      dialog.AddButton("Yes, wipe the conflicts out",
                       () => pathsOtherVersions.ForEach(path => Logger.Catch(path.Delete)));

      dialog.AddButton("No, I'll clean up myself", EmptyAction.Instance);

      // Unchecking stores false, so on later starts the constructor's handler skips AskJump.
      dialog.AddCheckbox("Participate in the " + ProgramTitle, IsEnabled);
      dialog.Show();
    }

    /// <summary>
    /// Returns false only when there is no per-machine content, in which case it has already moved
    /// on to the cleanup offer. It returns true when it relocates directly or shows the dialog.
    /// </summary>
    private bool AskJump()
    {
      var relExtPath = VsIntegrationInstaller.GetPerMachineExtensionFolderRelPath(myVsApplicationDescriptor);
      // The per-machine root comes from the install directory read from the registry; the per-user
      // root depends on the VS version and root suffix, so each hive gets its own folder.
      var perMachineRoot = myVsEnvironmentInformation.GetVsInstallDirFromRegistry().Combine(relExtPath);

      var myLocalApplicationDataFolder = VsEnvironmentInformation.Discovery.GetVsAppDataPath(
        Environment.SpecialFolder.LocalApplicationData,
        myVsEnvironmentInformation.VsVersion2,
        myVsEnvironmentInformation.VsRootSuffix);

      var perUserRoot = myLocalApplicationDataFolder.Combine(relExtPath);
      var isMainHive = IsMainHive;
      
      // A folder that exists but has neither files nor subdirectories counts as absent; Jump
      // leaves exactly that state behind after a move, so a moved extension is not offered again.
      bool perMachineEmptyOrNotPresent = !perMachineRoot.ExistsDirectory ||
        (!perMachineRoot.GetChildFiles().Any() && !perMachineRoot.GetChildDirectories().Any());

      if (perMachineEmptyOrNotPresent)
      {
        Logger.LogMessage("[JumpFromMachineToPerUser] There is no per-machine extension data present, nothing to do.");
        DoIfNotJumping();
        return false;
      }

      // Automatic relocation is honoured only in the main hive; an experimental hive always asks,
      // because moving from there ties the extension to that hive alone.
      if (isMainHive && IsRelocatingAutomatically.Value)
      {
        DoJumpWithUI();
        return true;
      }

      var dialog = new SimpleTaskDialog().SetTitle(DialogTitle).SetCaption(ProgramTitle);
      var hiveDescription = IsMainHive ? "main hive" : string.Format("experimental hive “{0}”", myVsEnvironmentInformation.VsRootSuffix);

      var flow = new FlowDocument();
      flow
        .AddPara().Append(string.Format("You're running Visual Studio {0} in the {1}, with {2} version {3}.", myVsEnvironmentInformation.VsVersion2.ToString(2), hiveDescription, myVsApplicationDescriptor.ProductName, myVsApplicationDescriptor.ProductVersion.ToString(2)));
      flow
        .AddPara().Append(string.Format("The {0} extension is loaded from a per-machine location. This means it will also be loaded in any experimental hive you create.", myVsApplicationDescriptor.ProductName));
      flow
        .AddPara().Append("To have a different configuration in an experimental hive, the extension must be relocated into a per-user location, which is hive-specific.");
      // The red warning appears only when running under a root suffix.
      if (!isMainHive)
      {
        flow
          .AddPara().Append(new Run("Note: we're currently running in an experimental hive. If you choose to relocate now, the extension will be available only in this same experimental hive.") { Foreground = System.Windows.Media.Brushes.Red });
      }
      flow
          .AddPara().Append("The tool will move the extension folder with two shell link files (to vsix manifest and pkgdef) from the per-machine Extensions folder under VS InstallDir into the user's local app data under the current VS hive; the vsix manifest will be patched to make it a regular user extension visible in the Extension Manager; the extension will be enabled for loading with Extension Manager in the Registry.", FontStyles.Italic);
      flow
        .AddPara().Append("Relocate from per-machine to per-user?", FontStyles.Normal, FontWeights.Bold);

      dialog.SetText(flow);
      // Closing the window with Escape or the title bar runs neither action, so neither the move
      // nor the cleanup offer happens.
      dialog.AddButton("Yes, make the extension run in this hive only", DoJumpWithUI);
      dialog.AddButton("No, leave as is", DoIfNotJumping);

      dialog.AddCheckbox("Participate in the " + ProgramTitle, IsEnabled);
      dialog.AddCheckbox("In the future, relocate automatically (when running in the main hive)", IsRelocatingAutomatically);

      dialog.Show();
      return true;
    }

    /// <summary>
    /// Reached when the user declines or when nothing is per-machine, so the cleanup offer follows
    /// in both cases.
    /// </summary>
    private void DoIfNotJumping()
    {
      AskCleanupInstallationsByOtherVersions();
    }

    /// <summary>
    /// Any exception thrown by the move is shown in an error dialog with the rendered message, plus
    /// a button that copies the full text. RunRemote reports a missing elevation itself instead of
    /// throwing.
    /// </summary>
    private void DoJumpWithUI()
    {
      try
      {
        JumpVsixFromMachineToPerUserRemote.RunRemote(myVsApplicationDescriptor, myVsEnvironmentInformation);
      }
      catch (Exception ex)
      {
        new SimpleTaskDialog()
          .SetTitle(DialogTitle)
          .SetCaption("Fatal Error")
          .SetText(new Span().Append(ProgramTitle + " Failure").AppendLine().Append("Could not relocate the extension from per-machine to per-user location.").AppendLine().AppendLine().Append(ExceptionRenderer.RenderException(ex).Message))
          .AddButton("Copy exception details to Clipboard", () => Clipboard.SetText(ExceptionRenderer.RenderException(ex).FullText))
          .AddButton("Close", EmptyAction.Instance)
            .Show();
      }
    }

    /// <summary>
    /// The main hive is recognised by an empty root suffix.
    /// </summary>
    private bool IsMainHive { get { return myVsEnvironmentInformation.VsRootSuffix.IsEmpty(); } }

    private readonly IProperty<bool> myIsEnabledProperty, myIsRelocatingAutomatically;
    private static readonly string DialogTitle = "Internal Treasury";
    private static readonly string ProgramTitle = "Experimental Hive Assistance Program";
    private readonly IVsApplicationDescriptor myVsApplicationDescriptor;
    private readonly IVsEnvironmentInformation myVsEnvironmentInformation;

    /// <summary>
    /// The window is built in the constructor, and every setter returns the same instance so calls
    /// can be chained. Show and ShowModal size the window to its content at the moment they are
    /// called.
    /// </summary>
    private class SimpleTaskDialog
    {
      /// <summary>
      /// Holds the checkbox bindings; it ends only through the window's Closed handler set up in
      /// InitView.
      /// </summary>
      [NotNull]
      private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = Lifetimes.Define(EternalLifetime.Instance);

      public SimpleTaskDialog()
      {
        InitView();
      }

      [NotNull]
      public SimpleTaskDialog AddButton([NotNull] string text, [NotNull] Action FOnClick)
      {
        if (text == null)
          throw new ArgumentNullException("text");

        if (FOnClick == null)
          throw new ArgumentNullException("FOnClick");

        myStackButtons.Children.Add(new Button
        {
          Margin = new Thickness(5.0),
          Content = text,
          HorizontalAlignment = HorizontalAlignment.Stretch,
          VerticalAlignment = VerticalAlignment.Top
        }.With(b => b.Click += (sender, args) =>
        {
          // The window closes before the action runs, so the Closed handler has already ended
          // Disposables and the checkbox bindings by then. Whatever a checkbox wrote stays in its
          // setting.
          myWindow.Close();
          Logger.Catch(FOnClick);
        }));
        return this;
      }

      [NotNull]
      public SimpleTaskDialog AddCheckbox([NotNull] string text, [NotNull]IProperty<bool> isChecked)
      {
        if (text == null)
          throw new ArgumentNullException("text");

        if (isChecked == null)
          throw new ArgumentNullException("isChecked");

        myStackFooter.Children.Add(new CheckBox
        {
          Margin = new Thickness(5.0),
          Content = text
        }.With(c =>
        {
          // Exposes the checkbox's IsChecked dependency property as a bool? property that the
          // binding can read and write.
          var bindable = DependencyPropertyWrapper.Create<bool?>(Disposables, c,
            ToggleButton.IsCheckedProperty, true);

          // bool maps to bool? unchanged; on the way back an indeterminate (null) checkbox is
          // stored as false.
          PropertyBinding.CreateBidirectional<bool, bool?>(Disposables, isChecked, bindable, b => b, b => b.HasValue && b.Value);
        }));

        return this;
      }

      [NotNull]
      public SimpleTaskDialog SetCaption([NotNull] string text)
      {
        if (text == null)
          throw new ArgumentNullException("text");

        myBorderCaption.Child = new TextBlock(new Run(text))
          {Margin = new Thickness(10.0), FontSize = 20, Foreground = System.Windows.Media.Brushes.Navy, TextWrapping = TextWrapping.Wrap};
        return this;
      }

      [NotNull]
      public SimpleTaskDialog SetText([NotNull] string text)
      {
        if (text == null)
          throw new ArgumentNullException("text");

        // The SetText overloads wrap their argument step by step, from string to Run to Paragraph
        // to FlowDocument, and all end in the FlowDocument overload.
        return SetText(new Run(text));
      }

      [NotNull]
      public SimpleTaskDialog SetText([NotNull] Inline inline)
      {
        if (inline == null)
          throw new ArgumentNullException("inline");

        return SetText(new Paragraph(inline));
      }

      [NotNull]
      public SimpleTaskDialog SetText([NotNull] Block block)
      {
        if (block == null)
          throw new ArgumentNullException("block");

        return SetText(new FlowDocument(block));
      }

      [NotNull]
      public SimpleTaskDialog SetText([NotNull] FlowDocument document)
      {
        if (document == null)
          throw new ArgumentNullException("document");

        // Replaces any earlier text; only the last SetText call is shown.
        myViewerText.Document = document.SetSystemFont();
        return this;
      }

      [NotNull]
      public SimpleTaskDialog SetTitle([NotNull] string text)
      {
        if (text == null)
          throw new ArgumentNullException("text");

        // InitView calls this with an empty string, so the window has a title even if SetTitle is
        // never called.
        myWindow.Title = WindowUtil.PrependCaptionWithProductName(text);
        return this;
      }

      public void Show()
      {
        // Sizing happens just before showing, so content added after Show is not measured.
        SetSizeAsDesired();
        myWindow.Show();
      }

      public void ShowModal()
      {
        SetSizeAsDesired();
        myWindow.ShowDialog();
      }

      private void InitView()
      {
        myWindow = new Window();
        // The two hooks tie window and lifetime together: closing the window ends Disposables, and
        // ending Disposables closes the window.
        myWindow.Closed += (sender, args) => Disposables.Terminate();
        Disposables.AddAction(myWindow.Close);

        SetTitle("");
        // Rows from top to bottom: caption (auto), scrollable text (takes the remaining height),
        // buttons (auto), checkboxes (auto).
        myWindow.Content = new Grid().With(w =>
        {
          w.AddRowChild("Auto", myBorderCaption = new Border());
          w.AddRowChild("*", myViewerText = new FlowDocumentScrollViewer
            {
              HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
              VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
              HorizontalAlignment = HorizontalAlignment.Stretch,
              VerticalAlignment = VerticalAlignment.Top
            });

          w.AddRowChild("Auto", myStackButtons = new StackPanel());
          w.AddRowChild("Auto", myStackFooter = new StackPanel());

          // Escape closes the window without running any button action.
          myWindow.KeyDown += (sender, args) => { if (args.Key == System.Windows.Input.Key.Escape) myWindow.Close(); };
        });
      }

      private void SetSizeAsDesired()
      {
        var content = (UIElement) myWindow.Content;
        // Both measuring limits use 75% of the screen width; on a 1920-pixel-wide screen the
        // content is measured against 1440 by 1440.
        content.Measure(new Size(SystemParameters.PrimaryScreenWidth * 0.75, SystemParameters.PrimaryScreenWidth * 0.75));

        // Pads the desired size and clamps it to the maximized screen; a desired size of 600 by
        // 400 becomes 632 by 448.
        var size = new Size(content.DesiredSize.Width + 32, content.DesiredSize.Height + 48);
        size = size.Constrain(new Size(SystemParameters.MaximizedPrimaryScreenWidth, SystemParameters.MaximizedPrimaryScreenHeight));
        myWindow.Width = size.Width;
        myWindow.Height = size.Height;
      }

      /// <summary>
      /// All five are assigned once in InitView, which the constructor calls before any setter can
      /// run.
      /// </summary>
      private Border myBorderCaption;
      private StackPanel myStackButtons;
      private StackPanel myStackFooter;
      private FlowDocumentScrollViewer myViewerText;
      private Window myWindow;
    }
  }
}
