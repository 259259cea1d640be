namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  /// Specifies severity of validation message.
  /// </summary>
  public enum ValidatorSeverity
  {
    /// <summary>
    /// The values rise with strictness, so the greatest value among validators gives the form's
    /// overall severity.
    /// </summary>
    None = 0,

    /// <summary>
    /// Warrning severity. Ok may be pressed.
    /// </summary>
    Warning = 1,

    /// <summary>
    /// Important warrning severity. User will be asked for confirmation when he closes the dialog.
    /// </summary>
    ImportantWarning = 2,

    /// <summary>
    /// Error severity. Ok button will be grayed.
    /// </summary>
    Error = 3,
  }
}
