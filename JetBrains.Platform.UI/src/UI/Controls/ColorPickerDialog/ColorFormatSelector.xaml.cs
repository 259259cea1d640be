/*
 * Shows one colour, kept as four components scaled to 0..1 in alpha, red, green, blue order, as
 * text in six formats and parses text typed in any of them. Each ColorFormatItem pairs a formatter
 * with a parser. Its ColorText getter formats the selector's Color. Its setter parses, flags
 * HasError on failure and passes any parsed colour to UpdateFromUI, which stores it and raises
 * ColorChanged. Setting Color from outside makes every item re-raise ColorText. Only the first
 * three formats get tabs, and paste picks the first tab whose parser accepts the clipboard text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using JetBrains.Annotations;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls.ColorPickerDialog;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.Util;
using JetBrains.Util.Colors;
using JetBrains.Util.Special;
using KeyEventArgs=System.Windows.Input.KeyEventArgs;

namespace JetBrains.UI.Controls.ColorPickerDialog
{
  public partial class ColorFormatSelector : INotifyPropertyChanged
  {
    /// <summary>
    /// Wraps a non-null value's ToString() in a 9-point TextBlock and maps null to null; every get
    /// builds a new converter.
    /// </summary>
    public static IValueConverter ToTextBlock
    {
      get
      {
        return ValueConverter.Create<object, TextBlock>(value =>
        {
          if (value == null)
            return null;
          return new TextBlock
          {
            FontSize = 9,
            Text = value.ToString()
          };
        });
      }
    }

    public class ColorFormatItem : ObservableObject
    {
      private readonly ColorFormatSelector myColorFormatSelector;
      public Func<JetTuple<double, double, double, double>, string> ToText;
      public Func<string, JetTuple<double, double, double, double>> FromText;

      public ColorFormatItem(ColorFormatSelector colorFormatSelector)
      {
        myColorFormatSelector = colorFormatSelector;
      }

      public string Header { get; set; }

      public string ColorText
      {
        get
        {
          // Reading the text clears any earlier error, so re-raising ColorText after a valid
          // colour arrives also drops the error mark left by bad input.
          HasError = false;
          return ToText(myColorFormatSelector.Color);
        }
        set
        {
          // A missing parser counts as a parse failure; a null colour sets HasError and is then
          // ignored by UpdateFromUI, so the stored colour stays as it was.
          var realColor = FromText.IfNotNull(x => x(value));
          HasError = realColor == null;

          myColorFormatSelector.UpdateFromUI(realColor);
        }
      }

      private bool myHasError;
      public bool HasError
      {
        get { return myHasError; }
        set
        {
          myHasError = value;
          OnPropertyChanged("HasError");
        }
      }

      public void RaiseChange()
      {
        OnPropertyChanged("ColorText");
      }
    }

    /// <summary>
    /// Static, so it is shared by every selector: a new instance opens on the tab last chosen in
    /// any earlier one.
    /// </summary>
    private static int myLastSelectedTabIndex;
    private bool myPreventUpdate;
    private JetTuple<double, double, double, double> myColor;

    public JetBrains.DataFlow.IProperty<bool> PickerToggle =
      new JetBrains.DataFlow.Property<bool>("ColorFormatSelector.PickerToggle");

    /// <summary>
    /// Four parsed numbers in input order, with a parallel flag per number telling whether a
    /// percent sign followed it.
    /// </summary>
    private class Numbers
    {
      public readonly double[] Values;
      public readonly bool[] Percents;

      public Numbers(double x1, double x2, double x3, double x4, params bool[] percents)
        : this(new[] { x1, x2, x3, x4 }, percents)
      {
      }

      private Numbers(double[] values, bool[] percents)
      {
        Values = values;
        Percents = percents;
      }

      public bool ContainsPercents()
      {
        return Percents.Or();
      }
    }

    [CanBeNull]
    private Numbers GetForNumbers(string input)
    {
      // Matches four numbers of up to three integer digits (after any leading zeros) with an
      // optional fraction and percent sign, separated by a comma, semicolon or space. Any letters,
      // punctuation or spaces may come before them, and the lookbehind stops the first number from
      // starting inside a decimal fraction.
      Regex r = new Regex(
        "^([\\w|\\p{P}|\\s]*)\\b(?<!\\d+\\.)(?'A'[0]*\\d{1,3}(\\.\\d+)?)(?'p1'[%]?)\\s*[,; ]\\s*(?'R'[0]*\\d{1,3}(\\.\\d+)?)(?'p2'[%]?)\\s*[,; ]\\s*(?'G'[0]*\\d{1,3}(\\.\\d+)?)(?'p3'[%]?)\\s*[,; ]\\s*(?'B'[0]*\\d{1,3}(\\.\\d+)?)(?'p4'[%]?)\\s*",
        RegexOptions.Singleline);

      var match = r.Match(input);
      if (!match.Success)
        return (null);

      Func<string, double?> paramterParser = s =>
        {
          var value = match.Groups[s].Value;
          double aRes;
          return
            double.TryParse(value, out aRes)
            ? aRes
            : (double?) null;
        };

      var maybeA = paramterParser("A");
      var maybeR = paramterParser("R");
      var maybeG = paramterParser("G");
      var maybeB = paramterParser("B");
      if (GeneralUtil.IsAnyOf(null, maybeA, maybeR, maybeG, maybeB))
        return null;

      Func<string, bool> mayBeIsPercent = s => match.Groups[s].Value == "%";

      bool isPercentA = mayBeIsPercent("p1");
      bool isPercentR = mayBeIsPercent("p2");
      bool isPercentG = mayBeIsPercent("p3");
      bool isPercentB = mayBeIsPercent("p4");

      return new Numbers(maybeA.Value,
       maybeR.Value,
       maybeG.Value,
       maybeB.Value, isPercentA, isPercentR, isPercentG, isPercentB);
    }


    private JetTuple<double, double, double, double> FromTextAhsb(string s)
    {
      var numbers = GetForNumbers(s);
      if (numbers == null)
        return null;

      Func<int, double, double> getNumber = (i, max) =>
        {
          double number = numbers.Values[i] / max;

          return number;
        };

      // Input order is alpha, hue, saturation, brightness, with hue in degrees and the rest in
      // percent, so "50,180,100,100" gives alpha 0.5, hue 0.5, saturation 1 and brightness 1;
      // percent signs are matched but not consulted.
      var hue = getNumber(1, 360);
      var saturation = getNumber(2, 100);
      var brightness = getNumber(3, 100);
      var alpha = getNumber(0, 100);

      // Any component outside 0..1, such as hue 400, rejects the whole text instead of clamping
      // it.
      if (new[] { alpha, saturation, hue, brightness }.Any(a => !JetBrains.NumberUtil.InRange(a, 0, 1)))
        return null;

      var uvw = new Vector3D(hue, saturation, brightness);

      var rgb = new HSBColorSpace().SpaceToRgb(uvw);

      var realColor = RealColorEx.ToRealColor(rgb, alpha);

      return realColor;
    }

    [CanBeNull]
    private JetTuple<double, double, double, double> FromTextWeb(string arg)
    {
      // Accepts 3, 6 or 8 digits after # or 0x, with any text around them. A 0x prefix is replaced
      // by # before parsing, so the Web and Hex formats each read the other's text.
      var reg =
        new Regex(
          "^([\\w|\\p{P}|\\s]*)(#|0x)(?'num'[0]*(([0-F][0-F][0-F])|([0-F][0-F][0-F][0-F][0-F][0-F])|([0-F][0-F][0-F][0-F][0-F][0-F][0-F][0-F])))\\b([\\w|\\p{P}|\\s]*)",
          RegexOptions.IgnoreCase | RegexOptions.Singleline);

      var match = reg.Match(arg);


      // Without a hex match, the first colour name found in the text is looked up instead, so a
      // plain name also parses.
      var maybeColor = match.Success
                         ? ColorParsing.GetColorFromHexString("#" + match.Groups["num"].Value)
                         : ColorParsing.GetNamedColor(ColorParsing.FindFirstColorNameOccurance(arg));
      if (!maybeColor.HasValue)
        return null;

      return (maybeColor.Value.ToRealColor());
    }

    [CanBeNull]
    private JetTuple<double, double, double, double> FromTextArgb(string s)
    {
      var numbers = GetForNumbers(s);
      if (numbers == null)
        return null;

      // If all four numbers lie in 0..1 and none has a percent sign, they are taken as fractions;
      // otherwise each is divided by 255, or by 100 when it carries a percent sign. So
      // "255,128,0,0" becomes 1, about 0.502, 0, 0, while "1,1,1,1" stays 1, 1, 1, 1.
      bool normalized = numbers.Values.All(a => a.InRange(0, 1)) && !numbers.ContainsPercents();

      Func<int, double> getNumber = i =>
      {
        double number = numbers.Values[i];

        if (!normalized)
        {
          if (!numbers.Percents[i])
            // a RGB number (0-255 values)
            number /= 255;
          else
            // a percent value (0-100)
            number /= 100;
        }
        return number;
      };


      // A plain number above 255, or a percentage above 100, rejects the whole input.
      if (Enumerable.Range(0, 4).Select(getNumber).Any(a => !a.InRange(0, 1)))
        return null;

      return (RealColorEx.ToRealColor(
        getNumber(0),
        getNumber(1),
        getNumber(2),
        getNumber(3)));
    }

    public JetTuple<double, double, double, double> Color
    {
      get { return myColor; }
      set
      {
        myColor = value;
        // UpdateFromUI writes myColor directly without calling this, so parsed input raises
        // ColorChanged but does not refresh the item texts.
        UpdateUI();
      }
    }

    private void UpdateUI()
    {
      if (myPreventUpdate)
        return;

      AllItems.ForEach(a => a.RaiseChange());
    }


    private void UpdateFromUI([CanBeNull] JetTuple<double, double, double, double> color)
    {
      if (myPreventUpdate)
        return;
      // Unparsable input arrives as null and leaves both the colour and the listeners untouched.
      if (color == null)
        return;

      myColor = color;
      myColorChanged();
    }

    private Action myColorChanged = () => { };

    public event Action ColorChanged
    {
      add { myColorChanged += value; }
      remove { myColorChanged -= value; }
    }

    public ColorFormatItem[] AllItems { get; private set; }
    public IEnumerable<ColorFormatItem> TabItems
    {
      get
      {
        // Only ARGB, Web and AHSB become tabs; Hex, %RGB and fRGB exist only in AllItems.
        return AllItems.Take(3);
      }
    }

    public ColorFormatSelector()
    {
      AllItems = new[]
        {
          new ColorFormatItem(this)
            {
              // Each component is scaled to 0..255, rounded and left-aligned in a width of three,
              // so alpha 1, red 0.5, green 0 and blue 0 give "255,128,0  ,0  ".
              Header = "ARGB",
              ToText = a => string.Format("{0,-3:0.},{1,-3:0.},{2,-3:0.},{3,-3:0.}", a.A * 255, a.B * 255, a.C * 255, a.D * 255),
              FromText = a => FromTextArgb(a)
            },
          new ColorFormatItem(this)
            {
              Header = "Web",
              ToText = a => string.Format("#{0:X8}", ColorParsing.ToUint(a.A, a.B, a.C, a.D)),
              FromText = FromTextWeb
            },
          new ColorFormatItem(this)
            {
              Header = "AHSB",
              ToText = a =>
                         {
                           var rgb = a.ToVector3();
                           var ahsb = new HSBColorSpace().RgbToSpace(rgb);
                           // Alpha is printed as a percent, hue in degrees, and saturation and
                           // brightness as percents, in the order FromTextAhsb reads them back.
                           return string.Format("{0,-3:0.},{1,-3:0.},{2,-3:0.},{3,-3:0.}", 
                            a.A*100,
                            ahsb.X*360,
                            ahsb.Y*100, 
                            ahsb.Z*100);
                         },
              FromText = FromTextAhsb
            },
            new ColorFormatItem(this)
            {
              Header = "Hex",
              ToText = a => string.Format("0x{0:X8}", ColorParsing.ToUint(a.A, a.B, a.C, a.D)),
              FromText = FromTextWeb
            },
            new ColorFormatItem(this)
            {
              Header = "%RGB",
              ToText = a => string.Format("{0:0.}%, {1:0.}%, {2:0.}%, {3:0.}%", a.A * 100, a.B * 100, a.C * 100, a.D * 100),
              FromText = FromTextArgb
            },
            new ColorFormatItem(this)
            {
              Header = "fRGB",
              ToText = a => string.Format("{0:0.00}, {1:0.00}, {2:0.00}, {3:0.00}", a.A, a.B, a.C, a.D),
              FromText = FromTextArgb
            }
        };

      InitializeComponent();

      // myTabs exists only after InitializeComponent; each of the first three formats gets a tab
      // whose DataContext is its item.
      foreach (var currentItem in TabItems)
      {
        myTabs.Items.Add(new TabItem {DataContext = currentItem});
      }

      myTabs.SelectedIndex = myLastSelectedTabIndex;
      myTabs.SelectionChanged += (sender, args) =>
                                   {
                                     myLastSelectedTabIndex = myTabs.SelectedIndex;
                                   };

    }

    private void PasteClick(object sender, RoutedEventArgs e)
    {
      string clip = System.Windows.Clipboard.GetText();

      // Picks the first tab whose parser accepts the clipboard text, so "#FF0000" fails ARGB and
      // selects Web; if no parser accepts it, the current tab stays.
      var index = TabItems.ToList().FindIndex(formatItem => formatItem.FromText(clip) != null);
      if (index >= 0)
      {
        myTabs.SelectedIndex = index;
      }

      // Takes the first element named "textBox" found breadth first under the tab control;
      // SelectAll before Paste replaces its content instead of inserting into it.
      var textBox = myTabs.GetVisualDescendantsBreadthFirst().OfType<FrameworkElement>().FirstOrDefault(o => o.Name == "textBox") as TextBox;

      if (textBox == null)
        return;

      textBox.SelectAll();
      textBox.Paste();
    }

    private void CopyCurrentClick(object sender, RoutedEventArgs e)
    {
      // The clicked element's DataContext names the format to copy; reading ColorText also clears
      // that item's HasError.
      var colorFormat = ((FrameworkElement) sender).DataContext as ColorFormatItem;
      if (colorFormat != null)
      {
        System.Windows.Clipboard.SetText(colorFormat.ColorText);
      }
    }

    private void CopyClick(object sender, RoutedEventArgs e)
    {
      var colorFormat = ((FrameworkElement)sender).DataContext as ColorFormatItem;
      if (colorFormat != null)
      {
        System.Windows.Clipboard.SetText(colorFormat.ColorText);
      }
    }

    private void PickerClick(object sender, RoutedEventArgs e)
    {
      
    }

    public void UnpressPickerButton()
    {
      Workaround = false;
      // The Workaround setter raises no notification, so this call tells bindings to re-read it;
      // PropertyChanged starts as an empty delegate and needs no null check.
      PropertyChanged(this, new PropertyChangedEventArgs("Workaround"));
    }

    public bool Workaround
    {
      get { return PickerToggle.Value; }
      set
      {
        PickerToggle.Value = value;
      }
    }
    
    public event PropertyChangedEventHandler PropertyChanged = (sender, a) => { };
  }
}
