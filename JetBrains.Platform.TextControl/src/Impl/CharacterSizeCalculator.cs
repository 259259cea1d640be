/*
 * Measures a character by looking up the editor font for its attributes and packing that font's
 * ascent and descent, plus the character's own width, into a CharacterBox.
 */
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Impl
{
    /// <summary>
    /// <c>CharacterSizeCalculator</c> handles character size calculations.
    /// </summary>
    public class CharacterSizeCalculator : ICharacterSizeCalculator
    {
        private readonly IEditorGraphics myGraphics;

        public CharacterSizeCalculator(IEditorGraphics graphics)
        {
            myGraphics = graphics;
        }

        public void CalculateCharacterSize(char c, TextAttributes attributes, out CharacterBox box)
        {
            // Ascent and descent come from the font alone, so only the width depends on c.
            IEditorFont font = myGraphics.GetEditorFont(attributes.FontAttributes);
            var ascent = font.GetAscent();
            var descent = font.GetDescent();
            var width = font.GetCharacterWidth(c);
            box = new CharacterBox(ascent, descent, width);
        }
    }
}
