/*
 * Shows a search label, a text box and a filter toggle as a strip above a tree, and keeps the
 * toggle's state in application-wide settings. The constructor builds the child controls first. It
 * then subscribes to icon and color theme changes for the control's WinForms lifetime, and finally
 * restores the filter state through the FilterChecked setter, which writes the value straight back
 * to the store. Callers feed keystrokes in through Process, ProcessBackspace and ProcessPaste, and
 * the box shows itself only while its text is non-empty. The upgrader carries an older global
 * boolean over into QuickSearchBoxSettings.FilterChecked.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Upgrade;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Controls.TreeView;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.UI.Resources;

namespace JetBrains.UI.Controls.TreeView
{
  [SettingsKey(typeof(UserInterfaceSettings), "Quick search settings")]
  public class QuickSearchBoxSettings
  {
    [SettingsEntry(true, "Whether filter checked")]
    public bool FilterChecked;
  }

  [GlobalSettingsUpgrader]
  public class QuickSearchBoxSettingsUpgrader : SettingTablesUpgrader
  {
    public QuickSearchBoxSettingsUpgrader(JetBrains.Application.Env.RunsProducts.ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
    }

    protected override void DoUpgrade(JetBrains.Application.Configuration.IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore,
      Lifetime upgradeLifetime, JetBrains.Application.Configuration.SettingsTableBase workspaceSettingsTable, JetBrains.Application.Configuration.SettingsTableBase globalSettingsTable)
    {
      // Carries the boolean stored under this key in the global table over into
      // QuickSearchBoxSettings.FilterChecked in the bound store.
      globalSettingsTable.UpgradeBoolSetting<QuickSearchBoxSettings>("jetbrains.resharper.treeview.filter", true, boundSettingsStore, s => s.FilterChecked);
    }
  }
}

namespace JetBrains.UI.TreeView
{
  public class QuickSearchBox : SafeUserControl
  {
    static readonly IconId ourFilterIcon  = CommonThemedIcons.Filter.Id;
    
    private TextBox myTextBox;
    private Label mySearchLabel;
    private Label mySeparatorLabel;
    private CheckButton myFilterButton;
    private readonly ISettingsStore mySettingsStore;
    private readonly IColorThemeManager myColorThemeManager;
    private readonly Lifetime myLifetime;

    public QuickSearchBox(ISettingsStore settingsStore, IThemedIconManager themedIconManager, IColorThemeManager colorThemeManager)
    {
      mySettingsStore = settingsStore;
      myColorThemeManager = colorThemeManager;
      myLifetime = this.DefineWinFormsLifetime();

      // Must run before the subscriptions and UpdateColors below, because their callbacks touch
      // myFilterButton and myTextBox.
      InitializeComponent();
      themedIconManager.CurrentIconTheme.Change.Advise_HasNew(
        myLifetime, () => myFilterButton.Image = themedIconManager.Icons[ourFilterIcon].CurrentGdipBitmapNotSure());
      colorThemeManager.ColorThemeChanged.Advise(myLifetime, UpdateColors);
      UpdateColors();

      // Goes through the property setter, so the button is checked and the same value is written
      // back to the application-wide store.
      this.FilterChecked = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide).
        GetValue<QuickSearchBoxSettings, bool>(s=>s.FilterChecked);
    }

    private void UpdateColors()
    {
      var theme = myColorThemeManager.GetCurrentColorTheme();
      this.BackColor = theme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle);
      this.ForeColor = theme.GetGDIColor(ThemeColor.ToolbarForeground);
      myTextBox.BackColor = theme.GetGDIColor(ThemeColor.TextBoxBackground);
      myTextBox.ForeColor = theme.GetGDIColor(ThemeColor.ToolbarForeground);
    }

    private void InitializeComponent()
    {
      myTextBox = new System.Windows.Forms.TextBox();
      myFilterButton = new JetBrains.CommonControls.CheckButton();
      mySearchLabel = new System.Windows.Forms.Label();
      mySeparatorLabel = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // myTextBox
      // 
      this.myTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.myTextBox.Location = new System.Drawing.Point(50, 1);
      this.myTextBox.Name = "myTextBox";
      this.myTextBox.Size = new System.Drawing.Size(126, 20);
      this.myTextBox.TabIndex = 0;
      this.myTextBox.TextChanged += new System.EventHandler(this.OnSearchTextChanged);
      // 
      // myFilterButton
      // 
      this.myFilterButton.Dock = System.Windows.Forms.DockStyle.Right;
      this.myFilterButton.Location = new System.Drawing.Point(176, 1);
      this.myFilterButton.Name = "myFilterButton";
      this.myFilterButton.Size = new System.Drawing.Size(25, 23);
      this.myFilterButton.TabIndex = 1;
      this.myFilterButton.ToolTipText = "Show matching rows only";
      this.myFilterButton.Padding = new System.Windows.Forms.Padding(1, 0, 0, 1);
      this.myFilterButton.UseVisualStyleBackColor = true;
      // 
      // mySearchLabel
      // 
      this.mySearchLabel.Dock = System.Windows.Forms.DockStyle.Left;
      this.mySearchLabel.Location = new System.Drawing.Point(0, 1);
      this.mySearchLabel.Name = "mySearchLabel";
      this.mySearchLabel.Size = new System.Drawing.Size(50, 23);
      this.mySearchLabel.TabIndex = 2;
      this.mySearchLabel.Text = "Search:";
      this.mySearchLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // mySeparatorLabel
      // 
      this.mySeparatorLabel.BackColor = System.Drawing.SystemColors.ButtonShadow;
      this.mySeparatorLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.mySeparatorLabel.Location = new System.Drawing.Point(0, 24);
      this.mySeparatorLabel.Margin = new System.Windows.Forms.Padding(3, 2, 3, 0);
      this.mySeparatorLabel.Name = "mySeparatorLabel";
      this.mySeparatorLabel.Size = new System.Drawing.Size(201, 1);
      this.mySeparatorLabel.TabIndex = 3;
      // 
      // QuickSearchBox
      // 
      this.Controls.Add(this.myTextBox);
      this.Controls.Add(this.myFilterButton);
      this.Controls.Add(this.mySearchLabel);
      this.Controls.Add(this.mySeparatorLabel);
      this.Name = "QuickSearchBox";
      this.Padding = new System.Windows.Forms.Padding(0, 1, 1, 0);
      this.Size = new System.Drawing.Size(201, 25);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    public event EventHandler FilterStateChanged
    {
      add { myFilterButton.CheckedChanged += value; }
      remove { myFilterButton.CheckedChanged -= value; }
    }
    public bool FilterChecked
    {
      get { return myFilterButton.Checked; }
      set 
      { 
        myFilterButton.Checked = value;

        //store state
        mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide).
          SetValue<QuickSearchBoxSettings, bool>(s => s.FilterChecked, value);
      }
    }
    public string SearchText
    {
      get { return myTextBox.Text; }
      set { myTextBox.Text = value; }
    }

    public event EventHandler SearchTextChanged
    {
      add { myTextBox.TextChanged += value; }
      remove { myTextBox.TextChanged -= value; }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
      // Shrinks the left-docked label to its preferred width so that the fill-docked text box
      // takes the rest of the strip.
      mySearchLabel.Width = mySearchLabel.GetPreferredSize(this.Size).Width;
      // Sizes the strip to the text box plus three pixels, so a 20-pixel text box gives 23; this
      // leaves room for the 1-pixel top padding and the 1-pixel separator docked at the bottom.
      Height = myTextBox.Height + 3;
      base.OnLayout(e);
    }

    public void Process(char c)
    {
      // AppendText puts the character at the end and raises TextChanged, which makes the box
      // visible.
      myTextBox.AppendText(c.ToString(System.Globalization.CultureInfo.CurrentCulture));
    }

    private void OnSearchTextChanged(object sender, EventArgs e)
    {
      // True when the box holds text; it drives Visible below, so the strip appears on the first
      // character and hides when the text is cleared.
      var empty = myTextBox.Text.Length > 0;
      if (!empty && myTextBox.Focused)
      {
        // When the text is cleared while the text box has focus, focus moves to the parent before
        // the box hides.
        Parent.Focus();
      } 
      
      Visible = empty;
    }

    public void Clear()
    {
      myTextBox.Clear();
    }

    public void ProcessBackspace()
    {
      var text = myTextBox.Text;
      // Drops the last character, so "abc" becomes "ab"; assigning Text raises TextChanged, so a
      // box emptied this way hides.
      myTextBox.Text = text.Substring(0, text.Length - 1);
    }

    public void ProcessPaste(string data)
    {
      // Replaces the text rather than appending to it, and trims leading and trailing whitespace
      // from the pasted data.
      myTextBox.Text = data.Trim();
    }
  }
}
