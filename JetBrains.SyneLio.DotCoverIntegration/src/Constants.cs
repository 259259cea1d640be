/*
 * String tokens naming dotCover and its plugin folder.
 */
namespace JetBrains.SyneLio.DotCoverIntegration {

  public static class Constants {

    public const string DOT_COVER_TOKEN = "DotCover";
    public const string DOT_COVER_PLUGINS_TOKEN = "DotCoverPlugins";
  }
}
