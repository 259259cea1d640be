/*
 * Lays out a fixed-size dialog as a vertical stack: a header image, a tinted text panel, and a
 * panel holding a caller-supplied user control. Each property setter records its value and then
 * calls UpdateControls, which restacks the three parts from the picture box's top-left corner. It
 * then grows or shrinks the form by the same amount the stack's bottom moved. The width follows
 * the image when one is set and otherwise the inner control, through SetClientWidth. The inner
 * control also supplies the form's title and its OK and Cancel buttons.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.UI.Controls;
using JetBrains.UI.RichText;

namespace JetBrains.UI.Application.License
{
  public class ProductBaseForm : Form
  {
    const int PADDING = 6;
    const int TEXT_PADDING = 2;

    private readonly RichTextLabel myTextLabel;
    private Image myImage;
    private string myLabelText;
    private Color myLabelColor = SystemColors.Control;
    private bool myLabelBorder;
    private UserControl myInnerControl;
    private IContainer components;
    private PictureBox myPictureBox;
    private Panel myControlPanel;
    private Panel myTextPanel;


    /// <summary>
    /// Changes the form's width by the gap between the requested width and the picture box's width;
    /// all three parts are anchored left and right, so they stretch with it. For example, a 600
    /// picture box and a width of 450 shrink the form by 150. The text is then measured again,
    /// wrapped at the new width.
    /// </summary>
    private void SetClientWidth(int width)
    {
      int hmargin = width - myPictureBox.Width;
      if (hmargin!=0)
        this.Size = new Size(this.Width + hmargin, this.Height);

      int imageHeight = myImage!=null ? myImage.Height : 0;
      int textHeight = myTextLabel.GetPreferredSize(new Size(width, myTextLabel.Height)).Height;
      int controlHeight = myInnerControl!=null ? myInnerControl.Height : 0;

      UpdateControls(imageHeight, textHeight, controlHeight);
    }

    /// <summary>
    /// Adds PADDING before the text panel and the control panel only when they have height. With
    /// the designer values: 12 + 39 = 51, + 6 puts the text panel at 57, + 46 = 103, + 6 puts the
    /// control panel at 109, + 372 = 481. That equals the old bottom, so the form keeps its height.
    /// </summary>
    private void UpdateControls(int imageHeight, int textHeight, int controlHeight)
    {
      int oldBottom = myControlPanel.Bottom;
      int x, y, width, vmargin;
      Point loc = myPictureBox.Location;
      x = loc.X; y = myPictureBox.Location.Y; width = myPictureBox.Width;

      myPictureBox.Location = new Point(x, y);
      myPictureBox.Size = new Size(width, imageHeight);
      y += imageHeight;
      if (textHeight>0)
        y += PADDING;
      
      myTextPanel.Location = new Point(x, y);
      myTextPanel.Size = new Size(width, textHeight);
      y += textHeight;
      if (controlHeight>0) // checkbox?
        y += PADDING;

      myControlPanel.Location = new Point(x, y);

      y += controlHeight;

      // Growing the form by the distance the bottom moved keeps the margin below the control panel
      // unchanged.
      vmargin = y-oldBottom;
      if (vmargin!=0)
        this.Size = new Size(this.Width, this.Height + vmargin);
      
      // This is set after the form resize because the panel's bottom anchor stretches it when the
      // form's height changes; setting it here pins the panel back to controlHeight.
      myControlPanel.Size = new Size(width, controlHeight);

      // When this changes the inner control's size, its SizeChanged handler re-enters
      // UpdateControls with the same height, and that second pass leaves the size as it is.
      if (myInnerControl!=null)
        myInnerControl.Size = myControlPanel.Size;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      base.OnSizeChanged(e);
    }

    public Image Image
    {
      get
      {
        return myImage;
      }
      set
      {
        myImage = value;
        int imageWidth = myImage!=null ? myImage.Width : 0;
        myPictureBox.Image = myImage;
        SetClientWidth(imageWidth);
      }
    }

    public string LabelText
    {
      get
      {
        return myLabelText;
      }
      set
      {
        myLabelText = value ?? string.Empty;
        myTextLabel.RichText = new RichText.RichText(myLabelText);
        // The label sits TEXT_PADDING inside the panel on each side, so 4 (2 × 2) is added to fit
        // it. Empty text gives 0, which drops the text panel and its padding from the stack.
        int textHeight = myTextLabel.GetPreferredSize(myTextLabel.Size).Height;
        UpdateControls(myPictureBox.Height, textHeight>0 ? textHeight+4 : 0, myControlPanel.Height);
      }
    }

    public Color LabelColor
    {
      get
      {
        return myLabelColor;
      }
      set
      {
        myLabelColor = value;
        myTextPanel.BackColor = myLabelColor;
        myTextLabel.BackColor = myLabelColor;
      }
    }

    public bool LabelBorder
    {
      get
      {
        return myLabelBorder;
      }
      set
      {
        myLabelBorder = value;
        myTextPanel.BorderStyle = myLabelBorder ? BorderStyle.FixedSingle : BorderStyle.None;
      }
    }

    public UserControl InnerControl
    {
      get
      {
        return myInnerControl;
      }
      set
      {
        // The old control is unhooked and removed first, so its SizeChanged no longer re-lays out
        // this form.
        if (myInnerControl!=null)
        {
          myInnerControl.SizeChanged -= OnInnerControlSizeChanged;          
          myControlPanel.Controls.Remove(myInnerControl);
        }

        myInnerControl = value;
        int height = myInnerControl!=null ? myInnerControl.Height : 0;
        int innerWidth = myInnerControl!=null ? myInnerControl.Width : 0;

        if (myInnerControl!=null)
        {
          myInnerControl.Dock = DockStyle.None;
          myInnerControl.Location = new Point(0, 0);
          
          myControlPanel.Controls.Add(myInnerControl);

          // Accept and Cancel buttons are cleared and then taken from the new control's tree.
          AcceptButton = null;
          CancelButton = null;
          SetOkCancelButtons(myInnerControl);
          this.Text = myInnerControl.Text;

          myInnerControl.SizeChanged += OnInnerControlSizeChanged;
        }
        else
        {
          AcceptButton = null;
          CancelButton = null;
        }

        // An image's width takes priority; the inner control sets the form's width only when there
        // is no image.
        if (myImage==null && innerWidth>0)
        {
          SetClientWidth(innerWidth);
        }

        UpdateControls(myPictureBox.Height, myTextPanel.Height, height);
      }
    }

    private void OnInnerControlSizeChanged(object sender, EventArgs e)
    {
      UpdateControls(myPictureBox.Height, myTextPanel.Height, myInnerControl.Height);
    }

    /// <summary>
    /// Walks the control tree depth first and makes buttons whose DialogResult is Cancel or OK the
    /// form's CancelButton or AcceptButton. The walk stops once both are set; until then, a later
    /// match replaces an earlier one of the same kind.
    /// </summary>
    private void SetOkCancelButtons(Control control)
    {
      if (CancelButton!=null && AcceptButton!=null)
        return;

      Button button = control as Button;
      if (button!=null)
      {
        if (button.DialogResult == DialogResult.Cancel)
          CancelButton = button;

        if (button.DialogResult == DialogResult.OK)
          AcceptButton = button;
      }

      foreach (object o in control.Controls)
      {
        Control child = o as Control;
        if (child!=null)
          SetOkCancelButtons(child);
      }
    }

    [System.Obsolete("Use overload with IApplicationDescriptor")]
    public ProductBaseForm()
    {
      InitializeComponent();
      myTextLabel = new RichTextLabel();
      // The form sizes the label itself and wraps its text to the panel's width.
      myTextLabel.AutoSize = false;
      myTextLabel.Location = new Point(TEXT_PADDING, TEXT_PADDING);
      myTextLabel.Size = new Size(myTextPanel.Width - TEXT_PADDING*2, myTextPanel.Height - TEXT_PADDING*2);
      myTextLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      myTextPanel.Controls.Add(myTextLabel);

      // Runs each setter with an empty value so the layout starts as an empty stack; the
      // descriptor overloads then fill in the icon, image and control.
      Image = null;
      LabelText = null;
      InnerControl = null;
    }

    public ProductBaseForm(IApplicationDescriptor descriptor) : this()
    {
      this.Icon = descriptor.ProductIcon;
      this.Image = descriptor.ProductDialogHeaderImage;
    }

    /// <summary>
    /// The chained constructor has already set the image, so the inner control's width is used only
    /// when the descriptor has no header image.
    /// </summary>
    public ProductBaseForm(UserControl innerControl, IApplicationDescriptor descriptor) : this(descriptor)
    {
      InnerControl = innerControl;
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    private void InitializeComponent()
    {
      this.myPictureBox = new System.Windows.Forms.PictureBox();
      this.myControlPanel = new System.Windows.Forms.Panel();
      this.myTextPanel = new System.Windows.Forms.Panel();
      ((System.ComponentModel.ISupportInitialize)(this.myPictureBox)).BeginInit();
      this.SuspendLayout();
      // 
      // myPictureBox
      // 
      this.myPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top 
        | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
      this.myPictureBox.Location = new System.Drawing.Point(12, 12);
      this.myPictureBox.Name = "myPictureBox";
      this.myPictureBox.Size = new System.Drawing.Size(600, 39);
      this.myPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.myPictureBox.TabIndex = 2;
      this.myPictureBox.TabStop = false;
      // 
      // myControlPanel
      // 
      this.myControlPanel.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top 
        | System.Windows.Forms.AnchorStyles.Bottom)
        | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
      this.myControlPanel.Location = new System.Drawing.Point(12, 109);
      this.myControlPanel.Name = "myControlPanel";
      this.myControlPanel.Size = new System.Drawing.Size(600, 372);
      this.myControlPanel.TabIndex = 1;
      // 
      // myTextPanel
      // 
      this.myTextPanel.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top 
        | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
      this.myTextPanel.BackColor = System.Drawing.Color.LightYellow;
      this.myTextPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.myTextPanel.Location = new System.Drawing.Point(12, 57);
      this.myTextPanel.Name = "myTextPanel";
      this.myTextPanel.Size = new System.Drawing.Size(600, 46);
      this.myTextPanel.TabIndex = 2;
      // 
      // ProductBaseForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(624, 493);
      this.Controls.Add(this.myControlPanel);
      this.Controls.Add(this.myTextPanel);
      this.Controls.Add(this.myPictureBox);
      this.Name = "ProductBaseForm";
      this.Text = "ProductBaseForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
      this.ShowInTaskbar = false;
      this.MinimizeBox = false;
      this.MaximizeBox = false;
      ((System.ComponentModel.ISupportInitialize)(this.myPictureBox)).EndInit();
      this.ResumeLayout(false);

    }
  }
}
