/*
 * Pairs a Width with a Height as a two-dimensional extent, built directly or from a System.Drawing
 * SizeF. It compares both components exactly and hashes as 29 times the width hash plus the height
 * hash.
 */
using System;
using System.Drawing;

namespace JetBrains.TextControl.Graphics
{
    /// <summary>
    /// Inside this namespace this struct hides System.Drawing.Size, because types in the enclosing
    /// namespace are found before those brought in by the file-level using directive.
    /// </summary>
    public struct Size
    {
        private readonly Width myWidth;
        private readonly Height myHeight;

        public static readonly Size EMPTY = new Size(new Width(0), new Height(0));

        public Size(Width width, Height height)
        {
            myWidth = width;
            myHeight = height;
        }

        public Size(SizeF sizeF)
        {
            myWidth = new Width(sizeF.Width);
            myHeight = new Height(sizeF.Height);
        }

        public Width Width { get { return myWidth; } }

        public Height Height { get { return myHeight; } }

        public override string ToString()
        {
            // Prints like (12.00 x 15.00), through the N formatting of Width and Height.
            return "(" + myWidth + " x " + myHeight + ")";
        }

        public bool Equals(Size size)
        {
            return myWidth.Equals(size.myWidth) && myHeight.Equals(size.myHeight);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Size))
            {
                return false;
            }
            return Equals((Size)obj);
        }

        public override int GetHashCode()
        {
            return 29*myWidth.GetHashCode() + myHeight.GetHashCode();
        }

        public static bool operator ==(Size s1, Size s2)
        {
            return s1.Equals(s2);
        }

        public static bool operator !=(Size s1, Size s2)
        {
            return !s1.Equals(s2);
        }
    }
}
