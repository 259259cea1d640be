/*
 * Holds one downloaded update notice together with its category, and builds a WinForms view of it.
 * The update data sits in a property that refuses, after its first value, any value with a
 * different identity. Identity is also the sole basis for equality and hashing. Snooze timing is
 * kept in two externalized properties. A snooze pushes the advertise time forward and doubles the
 * interval on each call. Create and ReadFromStream are the two ways to build an instance, and both
 * end with AssertValid, so an instance without data never leaves them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Windows.Forms;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.resources;
using JetBrains.UI.RichText;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.Controls;
using JetBrains.Util;
using JetBrains.Util.Special;
using StringTable = JetBrains.UI.resources.StringTable;

namespace JetBrains.UI.Updates
{
  using Controls = JetBrains.UI.Options.Helpers.Controls;

  /// <summary>
  /// Two containers are equal when their data identities match, whatever their category or snooze
  /// state.
  /// </summary>
  public class UpdateInfoContainer : IEquatable<UpdateInfoContainer>
  {
    /// <summary>
    /// Upper bound for the icon; larger images are scaled down to fit inside 64 by 64.
    /// </summary>
    private readonly Size SizeIconMax = new Size(64, 64);
    [NotNull] public readonly UpdatesCategory Category;
    /// <summary>
    /// Earliest time the update should be shown again. Snooze only ever moves it later.
    /// </summary>
    [XmlExternalizable("")] public readonly IProperty<DateTime> AdvertiseAfter = new Property<DateTime>("AdvertiseAfter");
    [XmlExternalizable(null, UseXmlSerializer = true)] public readonly IProperty<UpdateInfo> DataProperty = new Property<UpdateInfo>("UpdateInfo.Data");
    /// <summary>
    /// Current snooze length, starting at zero. The first Snooze call replaces zero with
    /// InitialSnoozeInterval, and each later call doubles it.
    /// </summary>
    [XmlExternalizable("00:00:00")] public readonly IProperty<TimeSpan> SnoozeInterval = new Property<TimeSpan>("SnoozeInterval");
    private static string XmlElementName = "UpdateInfoContainer";
    public static readonly TimeSpan InitialSnoozeInterval = TimeSpan.FromDays(7);
    private UpdateInfoContainer([NotNull] UpdatesCategory category)
    {
      if (category == null) {
        throw new ArgumentNullException("category");
      }
      this.Category = category;
      // The first assignment passes because Old is null. After that, refreshed data may replace
      // the old value only if it describes the same update, which keeps equality and hash codes
      // stable while the container sits in a collection.
      this.DataProperty.BeforeChange.Advise_NoAcknowledgement(delegate(BeforePropertyChangedEventArgs<UpdateInfo> args) {
        if (args.Old == null) {
          return;
        }
        if (args.New.Identity != args.Old.Identity) {
          throw new InvalidOperationException(string.Format("The identity of the new data, {0}, does not match the old identity {1}.", args.New.Identity, args.Old.Identity));
        }
      });
    }

    /// <summary>
    /// Throws instead of returning null, so callers reached after Create or ReadFromStream can rely
    /// on a value.
    /// </summary>
    [NotNull]
    public UpdateInfo Data
    {
      get
      {
        if (this.DataProperty.Value == null) {
          throw new InvalidOperationException(string.Format("The Data is not available yet.", new object[0]));
        }
        return this.DataProperty.Value;
      }
    }

    /// <summary>
    /// Throws while no data is set, which makes GetHashCode and Equals throw on such an instance as
    /// well.
    /// </summary>
    [NotNull]
    public string Identity
    {
      get
      {
        if (this.Data == null) {
          throw new InvalidOperationException(string.Format("Data has not been specified yet, no identity available.", new object[0]));
        }
        return this.DataProperty.Value.Identity;
      }
    }

    public static bool operator ==(UpdateInfoContainer left, UpdateInfoContainer right)
    {
      return object.Equals(left, right);
    }

    public static bool operator !=(UpdateInfoContainer left, UpdateInfoContainer right)
    {
      return !object.Equals(left, right);
    }

    /// <summary>
    /// Called at the end of both factory methods. It fails if the category or the data is missing,
    /// or if the data's own check fails.
    /// </summary>
    public void AssertValid()
    {
      if (this.Category == null) {
        throw new InvalidOperationException(string.Format("Cat must not be Null.", new object[0]));
      }
      this.Data.AssertVaild();
    }

    /// <summary>
    /// Lays out a 2 by 3 grid. The title spans row 0. The icon goes in column 0 of row 1, and the
    /// text fills the rest of that row, which takes all spare height. A spacer spans row 2.
    /// </summary>
    [NotNull]
    public System.Windows.Forms.Control CreateViewWinForms(OpensUri opensUri, JetPopupMenus jetPopupMenus)
    {
      var data = this.Data;
      var tableLayoutPanel = Controls.CreateGrid();
      tableLayoutPanel.ColumnCount = 2;
      tableLayoutPanel.RowCount = 3;
      tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      System.Windows.Forms.Control titleView;
      tableLayoutPanel.Controls.Add(titleView = this.CreateViewWinForms_Title(data), 0, 0);
      tableLayoutPanel.SetColumnSpan(titleView, 2);
      tableLayoutPanel.Controls.Add(this.CreateViewWinForms_Icon(data), 0, 1);
      tableLayoutPanel.Controls.Add(this.CreateViewWinForms_Text(data, opensUri, jetPopupMenus), 1, 1);
      tableLayoutPanel.Controls.Add(titleView = new Spacer(), 0, 2);
      tableLayoutPanel.SetColumnSpan(titleView, 2);
      return tableLayoutPanel;
    }

    /// <summary>
    /// Decodes IconData as base64 image bytes. Any decoding or image failure is logged and turns
    /// into a Spacer, so a bad icon never blocks the view.
    /// </summary>
    [NotNull]
    private System.Windows.Forms.Control CreateViewWinForms_Icon(UpdateInfo data)
    {
      PictureBox iconViewPictureBox = null;
      if (!StringUtil.IsEmpty(data.IconData))
      {
        try
        {
          var image = Image.FromStream(new MemoryStream(SoapBase64Binary.Parse(data.IconData).Value));
          iconViewPictureBox = new PictureBox
          {
            Image = image,
            AutoSize = false,
            SizeMode = PictureBoxSizeMode.StretchImage,
            Margin = new System.Windows.Forms.Padding(5)
          };
          iconViewPictureBox.MaximumSize = this.SizeIconMax;
          // Rects.Constrain fits the image size into the 64 by 64 bound, so a smaller icon keeps
          // its size rather than being stretched up.
          iconViewPictureBox.Size = Rects.Constrain(image.Size, this.SizeIconMax);
        } catch (Exception exn) {
          Logger.LogException(string.Format("Failed to load the icon for the {0}.", this), exn);
        }
      }
      System.Windows.Forms.Control iconView = iconViewPictureBox;
      return iconView ?? new Spacer();
    }

    [NotNull]
    private System.Windows.Forms.Control CreateViewWinForms_Text([NotNull] UpdateInfo data, [NotNull] OpensUri opensUri, [NotNull] JetPopupMenus jetPopupMenus)
    {
      var tableLayoutPanel = Controls.CreateGrid();
      // The grid font applies to child controls that do not set their own, such as the price
      // label.
      tableLayoutPanel.Font = GetDetailsFont();
      if (!StringUtil.IsEmpty(data.Description))
      {
        Controls.AddRowChild(tableLayoutPanel, 0, new RichTextLabel(
          CreateMultilineRichTextBlock(data.Description, new RichTextBlockParameters()),
          new System.Windows.Forms.Label().Margin));
      }
      var richText = new JetBrains.UI.RichText.RichText();
      // Each name falls back to a localized placeholder when missing, and the gap is logged; the
      // view is still built.
      string productName;
      if (!StringUtil.IsEmpty(data.ProductFullName))
      {
        productName = data.ProductFullName;
      }
      else if (!StringUtil.IsEmpty(data.ProductName))
      {
        productName = data.ProductName;
      }
      else
      {
        productName = StringTable.UpdUnidentifiedProduct;
        Logger.LogError("Missing product name in {0}.", this);
      }

      string companyName;
      if (!StringUtil.IsEmpty(data.CompanyName))
      {
        companyName = data.CompanyName;
      }
      else
      {
        companyName = StringTable.UpdUnknownCompany;
        Logger.LogError("Missing company name in {0}.", this);
      }

      // The version is parsed inside Logger.Catch. A malformed string, or one with fewer than four
      // parts (ToString(4) throws for "1.2"), keeps this placeholder.
      string sVersion = "?.?.?.?";
      if (!StringUtil.IsEmpty(data.ProductVersion))
      {
        Logger.Catch(() => sVersion = new Version(data.ProductVersion).ToString(4));
      }

      // Builds one sentence: the prefix, an optional bold "free" marker, the kind, the installs
      // phrase, then company, product and version, as in "... Service ... Company Product
      // v1.2.3.4."
      richText.Append(string.Format("{0} ", StringTable.UpdThisUpdateInstallsPre), TextStyle.Default);
      if (data.IsFree)
      {
        richText.Append(StringTable.UpdFree, new TextStyle(System.Drawing.FontStyle.Bold)).Append(" ", TextStyle.Default);
      }

      // Known kinds are matched case-insensitively and shown with localized text, and Preview is
      // shown in red. Any other value is shown as written.
      if (!StringUtil.IsEmpty(data.UpdateKind))
      {
        if (string.Compare(UpdateInfo.PredefinedUpdateKinds.Features.ToString(), data.UpdateKind, StringComparison.OrdinalIgnoreCase) == 0)
        {
          richText.Append(StringTable.UpdKindFeatures, TextStyle.Default);
        }
        else if (string.Compare(UpdateInfo.PredefinedUpdateKinds.Service.ToString(), data.UpdateKind, StringComparison.OrdinalIgnoreCase) == 0)
        {
          richText.Append(StringTable.UpdKindService, TextStyle.Default);
        }
        else if (string.Compare(UpdateInfo.PredefinedUpdateKinds.Preview.ToString(), data.UpdateKind, StringComparison.OrdinalIgnoreCase) == 0)
        {
          richText.Append(StringTable.UpdKindPreview, TextStyle.FromForeColor(Color.Red));
        }
        else
        {
          richText.Append(data.UpdateKind, TextStyle.Default);
        }
      }
      else
      {
        richText.Append(StringTable.UpdKindGeneric);
      }

      richText.Append(string.Format(" {3} {0} {1} v{2}.", companyName, productName, sVersion, StringTable.UpdThisUpdateInstallsInstalls), TextStyle.Default);
      Controls.AddRowChild(tableLayoutPanel, 0, new RichTextLabel(new RichTextBlock(richText), new System.Windows.Forms.Label().Margin)
      {
        RenderParams = new RenderParams
        {
          Font = GetDetailsFont()
        }
      });

      // The price line shows only for paid updates that have a price tag.
      if (!data.IsFree && !StringUtil.IsEmpty(data.PriceTag))
      {
        Controls.AddRowChild(tableLayoutPanel, 0, new Options.Helpers.Controls.Label(string.Format("{1}: {0}.", data.PriceTag, StringTable.UpdEstimatedPrice)));
      }

      Uri uriInfo;
      Uri uriDownload;
      System.Windows.Forms.TableLayoutPanel linksPanel;
      Controls.AddRowChild(tableLayoutPanel, 0, linksPanel = Controls.CreateGrid());
      linksPanel.Margin = linksPanel.Padding = new System.Windows.Forms.Padding(0);
      uriInfo = null;
      // A null or malformed InformationUri makes the Uri constructor throw inside Logger.Catch, so
      // uriInfo stays null and no link is added.
      Logger.Catch(() => uriInfo = new Uri(data.InformationUri));
      if (uriInfo != null)
      {
        var linkLabel = new CommonControls.LinkLabel(StringTable.UpdReadMoreLink, uriInfo, opensUri, jetPopupMenus);
        Controls.AddColumnChild(linksPanel, 0, linkLabel);
      }

      uriDownload = null;
      // DownloadUri is checked for empty before parsing, so an empty value gives no link without
      // going through the catch.
      Logger.Catch(() => uriDownload = StringUtil.IsEmpty(data.DownloadUri) ? null : new Uri(data.DownloadUri));
      if (uriDownload != null)
      {
        var linkLabel = new CommonControls.LinkLabel(StringTable.UpdDownloadLink, uriDownload, opensUri, jetPopupMenus);
        Controls.AddColumnChild(linksPanel, 0, linkLabel);
      }

      // The trailing spacer takes the leftover width, keeping the links packed to the left.
      Controls.AddColumnChild(linksPanel, 100, new Spacer());
      Controls.AddRowChild(tableLayoutPanel, 0, new Spacer());
      return tableLayoutPanel;
    }

    /// <summary>
    /// Splits text on real newlines and on the escaped two-character sequences backslash-n and
    /// backslash-r-backslash-n. Trailing whitespace is trimmed from each line. On each line, only
    /// the first "PAID UPGRADE", matched case-insensitively, is drawn bold red.
    /// </summary>
    private static RichTextBlock CreateMultilineRichTextBlock(string text, RichTextBlockParameters parameters)
    {
      var retval = new RichTextBlock(parameters);
      var lines = text.Replace("\\r\\n", "\n").Replace("\\n", "\n").Split('\n');
      for (int i = 0; i < lines.Length; i ++)
      {
        var line = lines[i].TrimEnd();
        var st = new TextStyle();
        const string PaidUpgrade = "PAID UPGRADE";
        var indexPreview = line.IndexOf(PaidUpgrade, StringComparison.OrdinalIgnoreCase);
        RichText.RichText frag;
        if (indexPreview < 0) {
          frag = new RichText.RichText(line, st);
        } else {
          frag = new RichText.RichText(line.Substring(0, indexPreview), st);
          frag.Append(PaidUpgrade, new TextStyle(FontStyle.Bold, Color.Red));
          frag.Append(line.Substring(indexPreview + PaidUpgrade.Length), st);
        }
        retval.Lines.Insert(i, frag);
      }
      return retval;
    }

    private System.Windows.Forms.Control CreateViewWinForms_Title(UpdateInfo data)
    {
      string title;
      if (!StringUtil.IsEmpty(data.Title))
      {
        title = data.Title;
      }
      else
      {
        title = StringTable.UpdUntitledUpdate;
        Logger.LogError("Missing title in {0}.", this);
      }

      return new Options.Helpers.Controls.Label(title)
      {
        Font = GetTitleFont()
      };
    }

    /// <summary>
    /// Each call returns a new Font: Verdana at the system dialog font size.
    /// </summary>
    private static Font GetDetailsFont()
    {
      return new Font("Verdana", System.Drawing.SystemFonts.DialogFont.Size);
    }

    private static Font GetTitleFont()
    {
      // Arial bold, sized from the FontsManager dialog font rather than from SystemFonts as the
      // details font is.
      return new Font("Arial", PlatformObsoleteStatics.Instance.GetComponent<FontsManager>().DialogFont.Value.SystemDrawingFont.Size, System.Drawing.FontStyle.Bold);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) {
        return false;
      }
      if (ReferenceEquals(this, obj)) {
        return true;
      }
      // Requires the exact type, so a subclass instance never equals a base instance.
      if (obj.GetType() != typeof(UpdateInfoContainer)) {
        return false;
      }
      return this.Equals((UpdateInfoContainer)obj);
    }

    public override int GetHashCode()
    {
      return this.Identity.GetHashCode();
    }

    public override string ToString()
    {
      // Reads DataProperty.Value directly instead of Data, so logging a container that has no data
      // yet prints a null identity instead of throwing.
      return string.Format("UpdateInfoContainer(Category={0}, Identity={1})", StringUtil.QuoteIfNeeded(this.Category != null ? this.Category.Name : null), StringUtil.QuoteIfNeeded(this.DataProperty.Value != null ? this.DataProperty.Value.Identity : null));
    }

    /// <summary>
    /// Backs off exponentially: 0 becomes 7 days, then 14, 28, and so on. AdvertiseAfter is set to
    /// now plus the new interval.
    /// </summary>
    public void Snooze()
    {
      if (SnoozeInterval.Value == default(TimeSpan)) {
        SnoozeInterval.Value = InitialSnoozeInterval;
      } else {
        SnoozeInterval.Value = SnoozeInterval.Value + SnoozeInterval.Value;
      }
      this.Snooze(SnoozeInterval.Value);
    }

    public void Snooze(TimeSpan interval)
    {
      DateTime snooze = DateTime.UtcNow + interval;
      // Only moves AdvertiseAfter later, so a short snooze never cuts a longer one already in
      // effect.
      if (snooze > this.AdvertiseAfter.Value) {
        this.AdvertiseAfter.Value = snooze;
      }
    }

    public void WriteToStream([NotNull] XmlWriter writer)
    {
      if (writer == null) {
        throw new ArgumentNullException("writer");
      }
      // The whole write runs inside Logger.Catch. The XmlExternalizable properties are written
      // inside a single UpdateInfoContainer element.
      Logger.Catch(delegate {
        XmlWriterEx.InElement(writer, XmlElementName, delegate {
          XmlExternalizationUtil.WriteToXml(writer, this);
        });
      });
    }

    internal static UpdateInfoContainer Create([NotNull] UpdatesCategory category, [NotNull] UpdateInfo updateinfo)
    {
      if (category == null) {
        throw new ArgumentNullException("category");
      }
      if (updateinfo == null) {
        throw new ArgumentNullException("updateinfo");
      }
      var retval = new UpdateInfoContainer(category);
      // Defaults are applied before the data is set, and the data is set last. Validation
      // therefore checks the finished object.
      XmlExternalizationUtil.ApplyDefaults(retval);
      retval.DataProperty.Value = updateinfo;
      retval.AssertValid();
      return retval;
    }

    [NotNull]
    internal static UpdateInfoContainer ReadFromStream([NotNull] UpdatesCategory category, [NotNull] XmlReader reader)
    {
      if (category == null) {
        throw new ArgumentNullException("category");
      }
      if (reader == null) {
        throw new ArgumentNullException("reader");
      }
      // The reader must already be on the UpdateInfoContainer element. Each child element is
      // handed to the externalization reader to fill the matching property, and AssertValid then
      // rejects input with no UpdateInfo data.
      XmlReaderEx.AssertAtElement(reader, XmlElementName);
      return new UpdateInfoContainer(category).With(delegate(UpdateInfoContainer retval) {
        XmlReaderEx.ReadElementChildren(reader, delegate(XmlReader readerChild) {
          XmlExternalizationUtil.ReadFromXml(readerChild, retval);
        });
        retval.AssertValid();
      });
    }

    public bool Equals(UpdateInfoContainer other)
    {
      if (ReferenceEquals(null, other)) {
        return false;
      }
      if (ReferenceEquals(this, other)) {
        return true;
      }
      // Compares identities only, and throws if either side has no data yet.
      return object.Equals(other.Identity, this.Identity);
    }
  }
}
