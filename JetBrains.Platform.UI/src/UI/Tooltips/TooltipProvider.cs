/*
 * Adapts a signal to ITooltipProvider: GetTooltip fires TooltipRequested with the requested point,
 * and a subscriber answers by setting Out on the shared arguments.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.UI.Tooltips
{
    public class TooltipProvider : ITooltipProvider
    {
        public readonly ISignal<InOutEventArgs<Point, ITooltipInfo>> TooltipRequested = new Signal<InOutEventArgs<Point, ITooltipInfo>>("TP.TooltipRequested");

        public TooltipProvider()
        {
        }

        /// <summary>
        /// The handler is advised without a lifetime, so it stays subscribed to this provider's
        /// signal.
        /// </summary>
        public TooltipProvider([NotNull] Action<InOutEventArgs<Point, ITooltipInfo>> provider)
        {
            TooltipRequested.Advise(provider);
        }

        public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
        {
            var args = new InOutEventArgs<Point, ITooltipInfo>(point);
            TooltipRequested.Fire(args);
            // Out is read right after firing, so handlers must set it during the call.
            return args.Out;
        }
    }
}
