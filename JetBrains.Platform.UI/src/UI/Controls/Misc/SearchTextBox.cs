/*
 * A WPF text box that raises a bubbling Search routed event carrying its current text. In Instant
 * mode each text change restarts a DispatcherTimer, so one search fires SearchEventTimeDelay after
 * the last change; in Delayed mode the search fires on Enter or a click on the template's search
 * icon, and in Instant mode that click clears the text instead. Setting ListenKeyboardOn hooks
 * another element's key and text input so typing there edits this box, Ctrl+F or F3 focus it and
 * Escape clears it.
 */
namespace JetBrains.UI.Controls.Misc
  {
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Threading;

  using JetBrains.Util;
  using JetBrains.Util.Special;
  using Key = System.Windows.Input.Key;

  public class SearchTextBox : TextBox
    {
    public static DependencyProperty LabelTextProperty;
    public static DependencyProperty LabelTextColorProperty;
    public static DependencyProperty SearchModeProperty;
    private static readonly DependencyPropertyKey HasTextPropertyKey;
    public static DependencyProperty HasTextProperty;
    private static readonly DependencyPropertyKey IsMouseLeftButtonDownPropertyKey;
    public static DependencyProperty IsMouseLeftButtonDownProperty;
    public static DependencyProperty SearchEventTimeDelayProperty;
    public static readonly RoutedEvent SearchEvent;
    public static readonly DependencyProperty AutoHideProperty;
    public static readonly DependencyProperty ListenKeyboardOnProperty;
    /// <summary>
    /// Debounce timer: restarted by each text change in Instant mode and stopped by its own tick,
    /// so a burst of edits yields one search.
    /// </summary>
    private readonly DispatcherTimer searchEventDelayTimer;

    public readonly static DependencyProperty SearchBehaviorProperty;

    static SearchTextBox()
      {
      LabelTextProperty = DependencyProperty.Register(
        "LabelText", TypeOf.String, typeof (SearchTextBox));

      LabelTextColorProperty = DependencyProperty.Register(
        "LabelTextColor", typeof(Brush), typeof(SearchTextBox));

      SearchModeProperty = DependencyProperty.Register(
        "SearchMode",
        typeof (SearchMode),
        typeof (SearchTextBox),
        new PropertyMetadata(SearchMode.Instant));

      HasTextPropertyKey = DependencyProperty.RegisterReadOnly(
        "HasText",
        TypeOf.Boolean,
        typeof (SearchTextBox),
        new PropertyMetadata());
      HasTextProperty = HasTextPropertyKey.DependencyProperty;

      IsMouseLeftButtonDownPropertyKey = DependencyProperty.RegisterReadOnly(
        "IsMouseLeftButtonDown",
        TypeOf.Boolean,
        typeof (SearchTextBox),
        new PropertyMetadata());
      IsMouseLeftButtonDownProperty = IsMouseLeftButtonDownPropertyKey.DependencyProperty;

      // The default delay is 500 ms; the change callback pushes later values into the box's timer,
      // since the constructor reads the delay only once.
      SearchEventTimeDelayProperty = DependencyProperty.Register(
        "SearchEventTimeDelay",
        typeof (Duration),
        typeof (SearchTextBox),
        new FrameworkPropertyMetadata(new Duration(new TimeSpan(0, 0, 0, 0, 500)), OnSearchEventTimeDelayChanged));

      // Bubbling, so handlers on any ancestor of the box receive searches raised here.
      SearchEvent = EventManager.RegisterRoutedEvent(
        "Search",
        RoutingStrategy.Bubble,
        typeof (SearchEventHandler),
        typeof (SearchTextBox));

      AutoHideProperty = DependencyProperty.Register("AutoHide", typeof (bool), typeof (SearchTextBox),
        new PropertyMetadata(false, (d, e) => { }));

      ListenKeyboardOnProperty = DependencyProperty.Register("ListenKeyboardOn", typeof (FrameworkElement), typeof (SearchTextBox),
        new PropertyMetadata(null, (d, e) => (d as SearchTextBox).OnListenKeyboardOnPropertyChanged(e)));

      // The callback removes the previous handler from SearchEvent before adding the new one, so
      // this property keeps at most one handler attached.
      SearchBehaviorProperty = DependencyProperty.Register("SearchBehavior", typeof (SearchEventHandler), typeof (SearchTextBox),
        new PropertyMetadata(null, (o, args) => (o as SearchTextBox)
          .WithNotNull((box) =>
            {
            if (args.OldValue is SearchEventHandler) box.RemoveHandler(SearchEvent, (SearchEventHandler) args.OldValue);
            if (args.NewValue is SearchEventHandler) box.AddHandler(SearchEvent, (SearchEventHandler) args.NewValue);
            })));

      // Makes WPF pick the default style keyed by SearchTextBox rather than the one for TextBox.
      DefaultStyleKeyProperty.OverrideMetadata(typeof (SearchTextBox), new FrameworkPropertyMetadata(typeof (SearchTextBox)));
      }

    public FrameworkElement ListenKeyboardOn
      {
      get { return (FrameworkElement) GetValue(ListenKeyboardOnProperty); }

      set { SetValue(ListenKeyboardOnProperty, value); }
      }

    public SearchTextBox()
      {
      searchEventDelayTimer = new DispatcherTimer();
      searchEventDelayTimer.Interval = SearchEventTimeDelay.TimeSpan;
      searchEventDelayTimer.Tick += OnSeachEventDelayTimerTick;
      }

    /// <summary>
    /// Unhooks the old element before hooking the new one, so switching ListenKeyboardOn leaves one
    /// element feeding this box; setting null only unhooks.
    /// </summary>
    private void OnListenKeyboardOnPropertyChanged(DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
      {
      var oldValue = dependencyPropertyChangedEventArgs.OldValue as FrameworkElement;
      var newValue = dependencyPropertyChangedEventArgs.NewValue as FrameworkElement;

      if (oldValue != null)
        {
        oldValue.KeyDown -= OwnerOnKeyDown;
        TextCompositionManager.RemovePreviewTextInputHandler(oldValue, OnInputOwnerChar);
        }

      if (newValue != null)
        {
        newValue.KeyDown += OwnerOnKeyDown;
        TextCompositionManager.AddPreviewTextInputHandler(newValue, OnInputOwnerChar);
        }
      }

    private void OnSeachEventDelayTimerTick(object o, EventArgs e)
      {
      // Stopping first makes the timer one-shot; otherwise the search would repeat every interval
      // while the text stays unchanged.
      searchEventDelayTimer.Stop();
      RaiseSearchEvent();
      }

    private static void OnSearchEventTimeDelayChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
      {
      var searchTextBox = o as SearchTextBox;

      if (searchTextBox == null)
        {
        return;
        }

      // Stopping drops a search pending under the old delay; the next text change restarts the
      // timer with the new interval.
      searchTextBox.searchEventDelayTimer.Interval = ((Duration) e.NewValue).TimeSpan;
      searchTextBox.searchEventDelayTimer.Stop();
      }

    protected override void OnTextChanged(TextChangedEventArgs e)
      {
      base.OnTextChanged(e);

      HasText = !(Text.Length == 0);

      if (SearchMode == SearchMode.Instant)
        {
        // Stop then Start resets the countdown: typing a and b 200 ms apart with the 500 ms
        // default gives one search for ab, 500 ms after b.
        searchEventDelayTimer.Stop();
        searchEventDelayTimer.Start();
        }
      }

    public override void OnApplyTemplate()
      {
      base.OnApplyTemplate();

      // Icon clicks work only when the template supplies a Border named PART_SearchIconBorder;
      // otherwise the icon does nothing.
      var border = GetTemplateChild("PART_SearchIconBorder") as Border;

      if (border == null)
        {
        return;
        }

      border.MouseLeftButtonDown += IconBorderMouseLeftButtonDown;
      border.MouseLeftButtonUp += IconBorderMouseLeftButtonUp;
      border.MouseLeave += IconBorderMouseLeave;
      }

    private void IconBorderMouseLeftButtonDown(object obj, MouseButtonEventArgs e)
      {
      IsMouseLeftButtonDown = true;
      }

    private void IconBorderMouseLeftButtonUp(object obj, MouseButtonEventArgs e)
      {
      // Acts only when the press began on the icon and the pointer stayed on it;
      // IconBorderMouseLeave cancels a press that left the border.
      if (IsMouseLeftButtonDown == false)
        {
        return;
        }

      if (HasText && SearchMode == SearchMode.Instant)
        {
        // Clearing triggers OnTextChanged, which restarts the timer, so an Instant search for the
        // empty string follows after the delay.
        Text = "";
        }

      if (HasText && SearchMode == SearchMode.Delayed)
        {
        RaiseSearchEvent();
        }

      IsMouseLeftButtonDown = false;
      }

    private void IconBorderMouseLeave(object obj, MouseEventArgs e)
      {
      IsMouseLeftButtonDown = false;
      }

    private void OwnerOnKeyDown(object sender, KeyEventArgs e)
      {
      // && binds tighter than ||, so this matches Ctrl+F with no other modifier, or F3 with any
      // modifiers.
      if (e.Key == Key.F && Keyboard.PrimaryDevice.Modifiers == ModifierKeys.Control || e.Key == Key.F3)
        {
        e.Handled = true;
        Focus();
        return;
        }

      if (e.Key == Key.Escape && string.IsNullOrEmpty(Text) == false)
        {
        e.Handled = true;
        Clear();
        return;
        }

      // Keys that originated in this box are left to its own handling.
      if (e.OriginalSource == this)
        {
        return;
        }

      // Other keys run through this box's OnKeyDown, so Enter pressed anywhere in the owner raises
      // a Delayed search.
      OnKeyDown(e);
      }

    private void OnInputOwnerChar(object sender1, TextCompositionEventArgs eventArgs)
      {
      if (eventArgs.OriginalSource == this)
        {
        return;
        }

      // A backspace from the owner drops the last character, turning abc into ab; on empty text it
      // falls through and is dropped as a control character.
      if (eventArgs.Text == "\b" && Text.Length > 0)
        {
        Text = Text.Substring(0, Text.Length - 1);
        return;
        }

      if (eventArgs.Text.Length != 1)
        {
        return;
        }

      var cr = eventArgs.Text[0];

      // Character 27 is the ASCII escape and clears the box.
      if (cr == (char) 27)
        {
        Clear();
        return;
        }

      // Other control characters, such as the carriage return of Enter, are dropped so only
      // printable input is appended.
      if (char.IsControl(cr) == false)
        {
        Text += cr;
        }
      }

    protected override void OnKeyDown(KeyEventArgs e)
      {
      // In Instant mode Escape empties the text, which through OnTextChanged schedules a search
      // for the empty string.
      if (e.Key == Key.Escape && SearchMode == SearchMode.Instant)
        {
        Text = "";
        return;
        }

      if (e.Key == Key.Enter || e.Key == Key.Return)
        {
        // Enter in Delayed mode raises the search at once and skips TextBox handling; in Instant
        // mode it falls through to the base handler.
        if (SearchMode == SearchMode.Delayed)
          {
          RaiseSearchEvent();
          return;
          }
        }

      base.OnKeyDown(e);
      }

    private void RaiseSearchEvent()
      {
      var eventArgs = new SearchEventArgs(this, Text);
      RaiseEvent(eventArgs);
      }

    public string LabelText
      {
      get { return (string) GetValue(LabelTextProperty); }

      set { SetValue(LabelTextProperty, value); }
      }

    public Brush LabelTextColor
      {
      get { return (Brush) GetValue(LabelTextColorProperty); }

      set { SetValue(LabelTextColorProperty, value); }
      }

    public SearchMode SearchMode
      {
      get { return (SearchMode) GetValue(SearchModeProperty); }

      set { SetValue(SearchModeProperty, value); }
      }

    public bool HasText
      {
      get { return (bool) GetValue(HasTextProperty); }

      // The private setter goes through the read-only key, so outside code can read or bind
      // HasText but not set it.
      private set { SetValue(HasTextPropertyKey, value); }
      }

    public Duration SearchEventTimeDelay
      {
      get { return (Duration) GetValue(SearchEventTimeDelayProperty); }

      set { SetValue(SearchEventTimeDelayProperty, value); }
      }

    public bool IsMouseLeftButtonDown
      {
      get { return (bool) GetValue(IsMouseLeftButtonDownProperty); }

      private set { SetValue(IsMouseLeftButtonDownPropertyKey, value); }
      }

    /// <summary>
    /// A CLR wrapper over the routed event, so += here is the same as AddHandler with SearchEvent.
    /// </summary>
    public event SearchEventHandler Search
      {
      add { AddHandler(SearchEvent, value); }

      remove { RemoveHandler(SearchEvent, value); }
      }

    public bool AutoHide
      {
      get { return (bool) GetValue(AutoHideProperty); }
      set { SetValue(AutoHideProperty, value); }
      }

    public SearchEventHandler SearchBehavior
      {
      get { return (SearchEventHandler) GetValue(SearchBehaviorProperty); }

      set { SetValue(SearchBehaviorProperty, value); }
      }
    }
  }
