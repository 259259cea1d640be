/*
 * Handler signature for events that request a tooltip through GetJetTooltipEventArgs.
 */
namespace JetBrains.UI.Avalon.Tooltips
{
  public delegate void GetJetTooltipEventHandler(object sender, GetJetTooltipEventArgs args);
}
