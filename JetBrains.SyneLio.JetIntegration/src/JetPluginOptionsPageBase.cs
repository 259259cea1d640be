/*
 * Options page that shows the state of one product integration and, when a plug-in has loaded,
 * lets the user switch it on or off. OnLoad chooses one of four layouts from the abstract values,
 * checked in this order: product not found, no compatible plug-in, plug-in failed to install, or
 * success. Only the success layout creates the checkbox. OnOk uses the checkbox's presence to
 * decide whether to write IsEnabled, so the other layouts leave the stored value untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.SyneLio.Utils.CustomUI;
using JetBrains.UI;
using JetBrains.UI.Controls;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Options;
using JetBrains.UI.RichText;


namespace JetBrains.SyneLio.JetIntegration
{
  public abstract class JetPluginOptionsPageBase : UserControl, IOptionsPage
  {
    #region Options page id

    public abstract String Id { get; }

    #endregion
    private readonly Lifetime myLifetime;

    /// <summary>
    /// Stays null until OnLoad reaches the success layout.
    /// </summary>
    [CanBeNull]
    private CheckBox myEnabledCB;
    private FlowLayoutPanel myContentHolder;


    #region Value holders

    protected abstract IProperty<Boolean> IsEnabled { get; }

    [CanBeNull]
    protected abstract Version TargetProductVersion { get; }

    protected abstract IEnumerable<Version> SupportedTargetProductVersions { get; }

    protected abstract String TargetProductName { get; }

    [CanBeNull]
    protected abstract String SuitablePluginName { get; }

    [CanBeNull]
    protected abstract String SuitablePluginInstallationError { get; }

    #endregion

    protected JetPluginOptionsPageBase(Lifetime lifetime, FontsManager fontsManager)
    {
      myLifetime = lifetime;

      InitializeComponent();
      UIUtil.InitializeOptionsPageContent(this, fontsManager);
    }

    public EitherControl Control { get { return this;} }

    /// <summary>
    /// Override to add an extra control below the status labels, and its Enabled state then follows
    /// IsEnabled. The default null adds nothing.
    /// </summary>
    protected virtual Control GetCustomControl()
    {
      return null;
    }

    #region Check and save user input

    public virtual bool OnOk()
    {
      if (myEnabledCB != null)
      {
        // The checkbox value is copied into IsEnabled before subclass validation runs, so
        // OnOkInternal sees the new value.
        IsEnabled.Value = myEnabledCB.Checked;
        return OnOkInternal();
      }
      return true;
    }

    //--- Validate and save user input; 
    //--- return true if everything is ok and user input is correct and false otherwise
    protected virtual bool OnOkInternal()
    {
      return true;
    }

    /// <summary>
    /// Always passes, because checking happens in OnOkInternal.
    /// </summary>
    public bool ValidatePage()
    {
      return true;
    }

    #endregion
    #region UI widgets management

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      if (TargetProductVersion == null)
      {
        myContentHolder.Controls.Add(GetItalicLabel(String.Format("Contoso {0} wasn't detected", TargetProductName)));
        return;
      }

      // Version.ToString(4) needs all four components, so a version such as 6.1 without build and
      // revision throws ArgumentException here.
      string intro = String.Format("Detected Contoso {0} version: {1}",
                                                   TargetProductName, TargetProductVersion.ToString(4));

      if (SuitablePluginName == null)
      {
        myContentHolder.Controls.Add(GetItalicLabel(intro));
        myContentHolder.Controls.Add(GetItalicLabel(
          String.Format("{0} is not compatible with this version of {1}.",
                        "SyneLio Addin", TargetProductName)));
        var versionString = String.Join(", ",
                        SupportedTargetProductVersions.Select(version => version.ToString(2)).ToArray())
                        .TrimEnd(',', ' ');
        myContentHolder.Controls.Add(GetItalicLabel(
          String.Format("The compatible {0} versions: {1}",
                   TargetProductName, versionString)));
        return;
      }

      // This point is reached only when a plug-in name exists, so the failure message names the
      // plug-in that was tried.
      if (SuitablePluginInstallationError != null)
      {
        myContentHolder.Controls.Add(GetRegularLabel(intro));
        myContentHolder.Controls.Add(GetItalicLabel(string.Format("Failed to load plug-in: {0}",
                                                                SuitablePluginName)));
        myContentHolder.Controls.Add(GetItalicLabel(SuitablePluginInstallationError));
        return;
      }

      //--- all is succeed. Set enabled booleanand all others controls

      myEnabledCB = new CheckBox
      {
        AutoSize = true,
        Location = new Point(3, 3),
        TabIndex = 0,
        Text = String.Format("Enable {0} integration", TargetProductName),
        UseVisualStyleBackColor = true
      };
      // A two-way binding tied to this page's lifetime keeps the checkbox and IsEnabled in step.
      PropertyBinding.CreateBidirectional(myLifetime, IsEnabled,
                                          WinFormsProperty.Create(myLifetime, myEnabledCB, c => c.Checked, true));
      myContentHolder.Controls.Add(myEnabledCB);
      myContentHolder.Controls.Add(GetRegularLabel(intro));
      myContentHolder.Controls.Add(GetRegularLabel(
                                                                  String.Format("Loaded plug-in: {0}", SuitablePluginName)));
      var customWidget = GetCustomControl();
      if (customWidget != null)
      {
        // The binding is one-way: IsEnabled drives the custom control's Enabled, so the control is
        // disabled while the integration is off.
        IsEnabled.FlowInto(myLifetime, WinFormsProperty.Create(myLifetime, customWidget, control => control.Enabled, false));
        myContentHolder.Controls.Add(customWidget);
      }
    }

    private static Control GetItalicLabel(String message)
    {
      return GetLabel(message, FontStyle.Italic);
    }

    private static Control GetRegularLabel(String message)
    {
      return GetLabel(message, FontStyle.Regular);
    }

    private static Control GetLabel(String message, FontStyle fontStyle)
    {
      return new RichTextLabel(new RichText(message, new TextStyle(fontStyle)));
    }

    private void InitializeComponent()
    {
      this.myContentHolder = new System.Windows.Forms.FlowLayoutPanel();
      this.myContentHolder.SuspendLayout();
      this.SuspendLayout();
      // 
      // myContentHolder
      // 
      this.myContentHolder.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
      this.myContentHolder.Dock = System.Windows.Forms.DockStyle.Fill;
      this.myContentHolder.Location = new System.Drawing.Point(0, 0);
      this.myContentHolder.Name = "myContentHolder";
      this.myContentHolder.TabIndex = 1;
      // 
      // JetPluginOptionsPageBase
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.myContentHolder);
      myContentHolder.ResumeLayout(false);
      myContentHolder.PerformLayout();
      this.ResumeLayout(false);
    }

    #endregion
  }
}
