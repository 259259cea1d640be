/*
 * Replaces a text box's built-in paste with an event: when a Windows paste message arrives and
 * TextPasted has handlers, those handlers run instead of the default paste, and with no handlers
 * the box pastes as usual.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using JetBrains.Util;

namespace JetBrains.UI.Application.License
{
	public class PasteTextBox : TextBox
	{
		private Container components;
    
    public event EventHandler TextPasted;

		public PasteTextBox()
		{
			InitializeComponent();
		}

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
		}
		#endregion

    const int WM_PASTE = 0x0302;

    protected override void WndProc(ref Message m)
    {
      // Returning without calling base.WndProc drops the message, so no clipboard text is
      // inserted; handlers must insert any text themselves.
      if (m.Msg == WM_PASTE && TextPasted!=null)
      {
        TextPasted(this, EventArgs.Empty);

        return;
      }

      base.WndProc(ref m);
    }
  }
}
