#if RESHARPER || SYNELIO || COVERAGE
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.UI.CommonControls;
using System.Drawing;

#pragma warning disable 1591
namespace JetBrains.UI.Controls
{
  public class RichTextHeading : SafeTableLayoutPanel
  {
    [NotNull]
    private readonly RichTextLabel myLabelBody = new RichTextLabel();

    [NotNull]
    private readonly RichTextLabel myLabelTitle = new RichTextLabel();

    public RichTextHeading()
    {
      myLabelTitle.RenderParams = new RenderParams { Font = (Font)PlatformObsoleteStatics.Instance.GetComponent<JetBrains.UI.CommonControls.Fonts.FontsManager>().DialogFont.Value, FontStyle = FontStyle.Bold };
      myLabelTitle.Dock = DockStyle.Fill;
      myLabelTitle.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      myLabelTitle.Margin = new Padding(5, 5, 5, 5);

      myLabelBody.RenderParams = new RenderParams { Font = (Font)PlatformObsoleteStatics.Instance.GetComponent<JetBrains.UI.CommonControls.Fonts.FontsManager>().DialogFont.Value };
      myLabelBody.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      myLabelBody.Margin = new Padding(25, 0, 5, 5);

      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Dock = DockStyle.Fill;
      Margin = new Padding(0);
      ColumnCount = 1;
      RowCount = 2;
      ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      RowStyles.Add(new RowStyle(SizeType.AutoSize));
      RowStyles.Add(new RowStyle(SizeType.AutoSize));
      BackColor = SystemColors.ControlLightLight;
      Controls.Add(myLabelTitle, 0, 0);
      Controls.Add(myLabelBody, 0, 1);
    }

    public RichTextHeading([NotNull] RichText.RichTextBlock title, [NotNull] RichText.RichTextBlock body)
      : this()
    {
      if (title == null) throw new ArgumentNullException("title");
      if (body == null) throw new ArgumentNullException("body");

      Title = title;
      Body = body;
    }

    [NotNull]
    public RichText.RichTextBlock Body
    {
      get
      {
        return myLabelBody.RichTextBlock;
      }
      set
      {
        myLabelBody.RichTextBlock = value;
        PerformLayout();
      }
    }

    [NotNull]
    public RichTextLabel LabelBody
    {
      get
      {
        return myLabelBody;
      }
    }

    [NotNull]
    public RichTextLabel LabelTitle
    {
      get
      {
        return myLabelTitle;
      }
    }

    [NotNull]
    public RichText.RichTextBlock Title
    {
      get
      {
        return myLabelTitle.RichTextBlock;
      }
      set
      {
        myLabelTitle.RichTextBlock = value;
        PerformLayout();
      }
    }
  }

  #pragma warning restore 1591
}
#endif
