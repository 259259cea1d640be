/*
 * Steps forward or back through occurrences, reporting first whether a neighbour exists.
 */
namespace JetBrains.IDE
{
  public interface INavigateOccurenceProvider
  {
    bool PreviousExists { get; }
    bool NextExists { get; }
    void MoveToNextOccurence();
    void MoveToPreviousOccurence();
  }
}
