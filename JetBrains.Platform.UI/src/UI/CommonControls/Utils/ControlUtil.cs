using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI.CommonControls.Utils
{
    public static class ControlUtil
    {
        /// <summary>
        /// <see cref="System.Windows.Forms.Control"/> or null.
        /// </summary>
        [CanBeNull]
        public static unsafe Control GetControlContainingPoint(Point screenPoint)
        {
            // The window under the point may be a native child with no managed wrapper; GetControl
            // walks up to the nearest one.
            void* hwnd = User32Dll.WindowFromPoint((POINT)screenPoint);
            return GetControl(hwnd);
        }

        public static Control GetParentControl(Control c)
        {
            // Goes through the native parent rather than Control.Parent, so a managed control
            // hosted under a native window still finds its managed ancestor; the result is null
            // when that parent has no managed wrapper.
            return Control.FromHandle(Win32Declarations.GetParent(c.Handle));
        }

        public static bool IsParent(Control parent, Control child)
        {
            if (parent == null)
                return false;
            // The child itself counts, so IsParent(c, c) is true.
            for (Control c = child; c != null; c = GetParentControl(c))
                if (c == parent)
                    return true;
            return false;
        }

        /// <param name="tabStopOnly">When focusing a container, also focus only the <b>children</b> with TabStop=true</param>
        public static bool FocusControl(Control control, bool tabStopOnly)
        {
            // A container that cannot itself be selected hands the focus down to its children.
            if (control.CanSelect)
            {
                control.Focus();
                // Focus() may be refused, so the outcome is read back from ContainsFocus.
                return control.ContainsFocus;
            }

            return FocusChildControl(control, tabStopOnly);
        }

        private static readonly ChildControlsComparer COMPARER = new ChildControlsComparer();

        /// <summary>
        /// The comparer takes into account <see cref="Control.TabIndex"/>
        /// in order to move the focus to the first focusable control.
        /// </summary>
        private class ChildControlsComparer : IComparer
        {
            #region IComparer Members

            public int Compare(object x, object y)
            {
                Control c1 = (Control)x;
                Control c2 = (Control)y;

                // Orders by TabIndex only; equal indexes compare as 0, and ArrayList.Sort is not
                // stable, so their order among themselves is not fixed.
                if (c1.TabIndex < c2.TabIndex)
                    return -1;
                if (c1.TabIndex > c2.TabIndex)
                    return +1;

                return 0;
            }

            #endregion
        }

        /// <param name="tabStopOnly">Only focus controls marked TabStop = true.</param>
        public static bool FocusChildControl(Control parent, bool tabStopOnly)
        {
            // Copied into a separate list so the sort leaves the Controls collection untouched.
            ArrayList sortedControls = new ArrayList(parent.Controls);
            sortedControls.Sort(COMPARER);

            int n = sortedControls.Count;
            for (int i = 0; i < n; ++i)
            {
                Control tabStop = (Control)sortedControls[i];

                if (tabStop.CanSelect)
                {
                    if (!tabStopOnly || tabStop.TabStop)
                    {
                        tabStop.Focus();
                        // The search stops at the first selectable candidate even when it fails to
                        // take focus, so later siblings are never tried.
                        if (!tabStop.ContainsFocus)
                            JetBrains.Util.Logger.LogMessage(LoggingLevel.CRITICAL, "Focus child control failed. Parent={0}, child={1}", parent, tabStop);

                        return tabStop.ContainsFocus;
                    }
                }

                // no else here => recursion needs to happen also below a control that cannot be focused
                if (FocusChildControl(tabStop, tabStopOnly))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the focus to a control specified by its <paramref name="handle"/>.
        /// If the control is a managed <see cref="Control"/> has <see cref="Control.Focus"/> method to be called instead.
        /// </summary>
        public static void SetFocus(IntPtr handle)
        {
            // Managed controls go through Focus() so WinForms keeps its own focus state in step.
            Control target = Control.FromHandle(handle);
            if (target != null)
                target.Focus();
            else
                Win32Declarations.SetFocus(handle);
        }

        /// <summary>
        /// Sets control location and size together without 'double blinking' (WinForms implementation otherwise forces 2 relayouts)
        /// </summary>
        public static void SetControlBounds(Control c, Point location, Size size)
        {
            // update the control size and position iff they are different
            if (c.Location != location || c.Size != size)
            {
                // Calling Control.SetBounds(..) with specified boudns causes only 1 WM_LAYOUT event
                c.SetBounds(location.X, location.Y, size.Width, size.Height, BoundsSpecified.All);
            }
        }

        public static Rectangle CenterInMainWindow(Size size, IMainWindow mainWindow)
        {
            return CenterInWindow(mainWindow.Handle, size);
        }

        public static Rectangle CenterInWindow(IntPtr hwndOwner, Size size)
        {
            var bounds = Win32Declarations.GetWindowRect(hwndOwner);
            // Centers over the owner window's rectangle, kept inside the working area of the
            // screen that holds that rectangle.
            var docker = new RectangleDocker(bounds, size, new[] { new Anchoring2D(Anchoring.MIDDLE, Anchoring.MIDDLE) }, Screen.GetWorkingArea(bounds));
            return docker.Result.Bounds;
        }

        public static Rectangle FitToScreen(Rectangle bounds)
        {
            // The size stays the same; only the position moves so the rectangle stays in the
            // middle and inside its screen's working area.
            var docker = new RectangleDocker(bounds, bounds.Size, new[] { new Anchoring2D(Anchoring.MIDDLE, Anchoring.MIDDLE) }, Screen.GetWorkingArea(bounds));
            return docker.Result.Bounds;
        }

        [CanBeNull]
        public static unsafe Control GetControlContainingFocus()
        {
            void* hwnd = User32Dll.GetFocus();
            return GetControl(hwnd);
        }

        /// <summary>
        /// <see cref="Control"/> or null. 
        /// </summary>
        [CanBeNull]
        public static unsafe Control GetControl(void* hwnd)
        {
            // Climbs native parents until one has a managed wrapper; a zero or destroyed handle
            // ends the walk with null.
            while (hwnd != (void*)IntPtr.Zero && User32Dll.IsWindow(hwnd) != 0)
            {
                Control c = Control.FromHandle((IntPtr)hwnd);
                if (c != null)
                    return c;
                hwnd = User32Dll.GetParent(hwnd);
            }
            return null;
        }
    }
}
