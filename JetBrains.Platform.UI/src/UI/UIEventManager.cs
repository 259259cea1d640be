/*
 * Forwards Windows Forms messages to callbacks registered per control, kept in a static Hashtable
 * keyed by Control. Once installed as an application message filter, every message is mapped to
 * its Control and passed to that control's action, if one is registered.
 */
namespace JetBrains.UI
{
    using System.Windows.Forms;
    using System.Collections;

    public class UIEventManager : IMessageFilter
    {
        #region Public Constants

        public const int NonClientMouseMove       = 0xA0;
        public const int NonClientMouseLButtonDown    = 0xA1;
        public const int NonClientMouseLButtonUp  = 0xA2;
        public const int NonClientMouseOver       = 0x2A0;
        public const int NonClientMouseLeave      = 0x2A2;

        public const int ClientMouseOver          = 0x2A1;
        public const int ClientMouseLeave         = 0x2A3;

        #endregion

        #region Constructors

        private UIEventManager() 
        {
            System.Windows.Forms.Application.AddMessageFilter(this);
        }

        #endregion

        #region IMessageFilter Members

        public bool PreFilterMessage(ref Message m) 
        {
            // FromChildHandle resolves the message's window handle to its Control, so a message is
            // dispatched only when that resolved control is the one registered.
            Control ctrl = Control.FromChildHandle(m.HWnd);

            if (ctrl == null) return false;

            PerformAction action = (PerformAction)controls[ctrl];

            if (action == null) return false;

            action(ref m);

            // Always returns false, so the callback only observes messages and never stops their
            // normal processing.
            return false;
        }

        #endregion

        #region Public Static Methods

        public static void AttachToAllControlEvents(Control ctrl, PerformAction action) 
        {
            // Hashtable.Add throws if the control is already attached, so detach before attaching
            // it again.
            controls.Add(ctrl, action);
        }

        public static void DetachFromControlEvents(Control ctrl) 
        {
            // Removing a control that was never attached does nothing.
            controls.Remove(ctrl);
        }

        #endregion

        #region Declarations

        public delegate void PerformAction(ref Message m);

        #endregion

        #region Private Static Fields

        static Hashtable controls = new Hashtable();

        #endregion
    }

}
