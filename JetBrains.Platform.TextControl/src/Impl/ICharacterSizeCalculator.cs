using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Impl
{
  /// <summary>
  /// Calculator for character sizes.
  /// </summary>
  public interface ICharacterSizeCalculator
  {
    /// <summary>
    /// Puts into box the size of c drawn with the given attributes.
    /// </summary>
    void CalculateCharacterSize(char c, TextAttributes attributes, out CharacterBox box);
  }
}
