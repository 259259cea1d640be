namespace JetBrains.Application.Env
{
  /// <summary>
  /// An environment component created before any product container is composed.
  /// </summary>
  public interface IBeforeProductStartup
  {
  }
}
