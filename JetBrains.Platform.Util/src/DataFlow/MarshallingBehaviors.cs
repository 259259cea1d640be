namespace JetBrains.DataFlow
{
  /// <summary>
  /// When a marshalling binding posts the copy to its dispatcher: always, or only from another thread.
  /// </summary>
  public enum MarshallingBehaviors
  {
    QueueIfNeeded,
    QueueAlways
  }
}
