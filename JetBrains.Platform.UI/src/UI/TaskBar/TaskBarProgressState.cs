namespace JetBrains.UI.TaskBar
{
  /// <summary>
  /// Values equal the TBPFLAG constants: NoProgress 0, Indeterminate 1, Normal 2, Error 4, Paused
  /// 8. This lets one type be cast to the other directly, and renumbering breaks that. The type is
  /// not marked [Flags], and SetProgressState takes a single state at a time.
  /// </summary>
  public enum TaskBarProgressState
  {
    NoProgress = 0, // Stops displaying progress and returns the button to its normal state. Call this method with no value for ullCompleted and ullTotal after the operation is complete — do not simply stop calling SetProgressValue.
    Indeterminate = 1, // The progress indicator does not grow in size, but cycles repeatedly along the length of the taskbar button. Requires Windows Vista or later. This indicates activity without specifying what proportion of the progress is complete. Progress is taking place, but there is no prediction as to how long the operation will take.
    Normal = 2, // The progress indicator grows in size from left to right in proportion to the estimated amount of the operation completed. This is a determinate progress indicator; a prediction is being made as to the duration of the operation.
    Error = 4, // The progress indicator turns red to show that an error has occurred in one of the windows that is broadcasting progress. This is a determinate state. If the progress indicator is in the indeterminate state, it switches to a red determinate display of a generic height and was set to 100% complete.
    Paused = 8 // The progress indicator turns yellow to show that progress is currently stopped in one of the windows but can be resumed by the user. No error condition exists and nothing is preventing the progress from continuing. This is a determinate state. If the progress indicator is in the indeterminate state, it switches to a yellow determinate display of a generic height and is set to 100% complete.
  }
}
