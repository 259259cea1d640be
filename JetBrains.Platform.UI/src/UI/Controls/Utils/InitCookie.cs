/*
 * Calls BeginInit on construction and EndInit on Dispose, so a using block brackets batch
 * initialization.
 */
using System;
using System.ComponentModel;

namespace JetBrains.UI.Controls.Utils
{
    public class InitCookie : IDisposable
    {
        private readonly ISupportInitialize myControl;

        public InitCookie(ISupportInitialize control)
        {
            myControl = control;
            myControl.BeginInit();
        }

        public void Dispose()
        {
            myControl.EndInit();
        }
    }
}
