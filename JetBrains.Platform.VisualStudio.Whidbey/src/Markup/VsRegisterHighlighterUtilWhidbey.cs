/*
 * Converts between System.Drawing colours and font styles and the text manager's COLORINDEX and
 * FONTFLAGS values. The static constructor builds both colour maps once by reflection. It pairs
 * each static Color property with the COLORINDEX field named CI_ plus the upper-cased property
 * name, and leaves out colours that have no such field. The class also holds an action handler
 * that opens a small dialog for a root suffix, with the Visual Studio version pre-filled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.Application;
using JetBrains.TextControl.Markup;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.Whidbey.Markup
{

  public static class VsRegisterHighlighterUtilWhidbey
  {
    static VsRegisterHighlighterUtilWhidbey()
    {
      ourColorToColorIndexMap = new Dictionary<Color, COLORINDEX>();
      ourColorIndexToColorMap = new Dictionary<COLORINDEX, Color>();

      // generate color maps
      PropertyInfo[] properties = typeof (Color).GetProperties();

      foreach (PropertyInfo propertyInfo in properties)
      {
        if (propertyInfo.PropertyType != typeof (Color))
          continue;

        // Example: property Red gives field name CI_RED. Any Color property without a matching
        // enum field is skipped.
        FieldInfo fieldInfo = typeof (COLORINDEX).GetField("CI_" + propertyInfo.Name.ToUpperInvariant());
        if (fieldInfo == null)
          continue;

        Color color = (Color)propertyInfo.GetValue(null, EmptyArray<object>.Instance);
        COLORINDEX colorIndex = (COLORINDEX) fieldInfo.GetValue(null);
        // Indexer assignment is used instead of Add, so a repeated key overwrites the earlier
        // entry rather than throwing.
        ourColorToColorIndexMap[color] = colorIndex;
        ourColorIndexToColorMap[colorIndex] = color;
      }

      // generate font maps
      ourFontToFontFlagsMap = new Dictionary<FontStyle, FONTFLAGS>();
      ourFontToFontFlagsMap[FontStyle.Bold] = FONTFLAGS.FF_BOLD;
      ourFontToFontFlagsMap[FontStyle.Strikeout] = FONTFLAGS.FF_STRIKETHROUGH;
    }


    /// <summary>
    /// An unmapped index gives Color.Empty rather than throwing.
    /// </summary>
    public static Color ColorIndexToColor(COLORINDEX colorIndex)
    {
      if (ourColorIndexToColorMap.ContainsKey(colorIndex))
        return ourColorIndexToColorMap[colorIndex];
      return Color.Empty;
    }

    /// <summary>
    /// The string may hold alternatives separated by colons, and the first part that parses to a
    /// mapped colour wins. Each part is parsed with Color.Empty as the fallback. If no part
    /// matches, ArgumentException is thrown.
    /// </summary>
    public static COLORINDEX ColorToColorIndex(string color)
    {
      string[] colors = color.Split(':');
      foreach (string c in colors)
      {
        Color col = RegisterHighlighterAttribute.ColorOfString(c, Color.Empty);
        if (ourColorToColorIndexMap.ContainsKey(col))
          return ourColorToColorIndexMap[col];
      }

      throw new ArgumentException(string.Format("Color {0} Not defined in VS Colors", color));
    }

    /// <summary>
    /// Only exact values convert: Bold gives FF_BOLD and Strikeout gives FF_STRIKETHROUGH. Combined
    /// styles such as Bold | Italic, and all other styles, give FF_DEFAULT.
    /// </summary>
    public static FONTFLAGS FontStyleToFontFlags(FontStyle style)
    {
      if (style == FontStyle.Bold)
        return FONTFLAGS.FF_BOLD;

      if (style == FontStyle.Strikeout)
        return FONTFLAGS.FF_STRIKETHROUGH;

      return FONTFLAGS.FF_DEFAULT;
    }

    public static bool IsInColorIndex(Color color)
    {
      return ourColorToColorIndexMap.ContainsKey(color);
    }

    private static readonly Dictionary<COLORINDEX, Color> ourColorIndexToColorMap;
    private static readonly Dictionary<Color, COLORINDEX> ourColorToColorIndexMap;
    private static readonly Dictionary<FontStyle, FONTFLAGS> ourFontToFontFlagsMap;

    /// <summary>
    /// Update returns false for every context. Execute shows the dialog modally, with the text box
    /// pre-filled from VsVersion2 formatted to two parts, so version 9.0.30729 becomes "9.0".
    /// </summary>
    internal class RefreshCustomHighlighters : IActionHandler
    {
      #region Implementation of IActionHandler

      /// -------------------------------------------------------------------------------------------------------------
      /// <inheritdoc />
      /// -------------------------------------------------------------------------------------------------------------
      public void Execute(IDataContext context, DelegateExecute nextExecute)
      {
        IVsEnvironmentInformation envInformation = PlatformObsoleteStatics.Instance.GetComponent<IVsEnvironmentInformation>();
        RootSuffixForm form = new RootSuffixForm { TextBox = {Text = envInformation.VsVersion2.ToString(2)} };
        DialogResult dialogResult = form.ShowDialog();
      }

      /// -------------------------------------------------------------------------------------------------------------
      /// <inheritdoc />
      /// -------------------------------------------------------------------------------------------------------------
      public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
      {
        return false;
      }

      #endregion

      /// <summary>
      /// Dialog with a "Root suffix" label, a text box and OK/Cancel buttons. AcceptButton and
      /// CancelButton make Enter return OK and Escape return Cancel.
      /// </summary>
      public class RootSuffixForm : Form
      {
        private Button button1;
        private Button button2;
        private Label label1;
        private TextBox myTextBox;

        public RootSuffixForm()
        {
          InitializeComponent();
        }

        /// <summary>
        /// The setter only replaces the field. A new box assigned here is not added to Controls.
        /// </summary>
        public TextBox TextBox
        {
          get { return myTextBox; }
          set { myTextBox = value; }
        }

        private void InitializeComponent()
        {
          button1 = new Button();
          button2 = new Button();
          myTextBox = new TextBox();
          label1 = new Label();
          SuspendLayout();
          // 
          // button1
          // 
          button1.DialogResult = DialogResult.OK;
          button1.Location = new Point(200, 64);
          button1.Name = "button1";
          button1.TabIndex = 0;
          button1.Text = "OK";
          // 
          // button2
          // 
          button2.DialogResult = DialogResult.Cancel;
          button2.Location = new Point(288, 64);
          button2.Name = "button2";
          button2.TabIndex = 0;
          button2.Text = "Cancel";
          // 
          // myTextBox
          // 
          myTextBox.Location = new Point(120, 32);
          myTextBox.Name = "myTextBox";
          myTextBox.Size = new Size(256, 20);
          myTextBox.TabIndex = 1;
          myTextBox.Text = "";
          // 
          // label1
          // 
          label1.Location = new Point(16, 40);
          label1.Name = "label1";
          label1.Size = new Size(80, 16);
          label1.TabIndex = 2;
          label1.Text = "Root suffix";
          // 
          // RootSuffixForm
          // 
          AcceptButton = button1;
          AutoScaleBaseSize = new Size(5, 13);
          CancelButton = button2;
          ClientSize = new Size(392, 101);
          Controls.Add(label1);
          Controls.Add(myTextBox);
          Controls.Add(button1);
          Controls.Add(button2);
          Name = "RootSuffixForm";
          Text = "RootSuffixForm";
          ResumeLayout(false);
        }
      }
    }
  }

}
