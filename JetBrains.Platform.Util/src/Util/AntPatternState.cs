using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  // Provides means of iterative matching Ant pattern against path
  public class AntPatternState
  {
    /// <summary>
    /// MAYBELATER means no match at this depth, but a deeper component could still match.
    /// </summary>
    public enum MatchResult
    {
      YES, NO, MAYBELATER
    }

    private readonly Wildcard[] myPatternParts;
    private readonly int[] myPatternPositions;

    #region Constructors

    /// <summary>
    /// Each position indexes a pattern part; a null part stands for a "**" segment.
    /// </summary>
    public AntPatternState(Wildcard[] patternParts, int[] patternPositions) {
      myPatternParts = patternParts;
      myPatternPositions = patternPositions;
    }

    /// <summary>
    /// Starts matching from the first pattern part.
    /// </summary>
    public AntPatternState(Wildcard[] patternParts) : this(patternParts, new int[1]) {}
    #endregion

    public int[] PatternPositions {
      get { return myPatternPositions; }
    }

    /// <summary>
    /// Moves every live position on by one path component and returns a new state; this state is
    /// never changed.
    /// </summary>
    public AntPatternState Enter(string component, out MatchResult match)
    {
      if (myPatternParts.Length == 0) {
        match = MatchResult.NO;
        return this;
      }

      // A single YES from any position outweighs the NO results of the others.
      match = MatchResult.MAYBELATER;
      var newPatternPositions = new List<int>(myPatternPositions.Length);

      foreach (var patternPosition in myPatternPositions)
      {
        var wildcard = myPatternParts[patternPosition];
        if (wildcard != null)
        {
          if (wildcard.IsMatch(component))
          {
            // Most frequent case is pattern match and request for the deepest file
            // so long series of these checks before going deeper makes difference
            if (patternPosition == myPatternParts.Length - 1) // last path part
              match = MatchResult.YES;
            else if (patternPosition == myPatternParts.Length - 2 // last but one part and matching versus **/path
                     && myPatternParts[patternPosition + 1] == null)
            {
              match = MatchResult.YES;
              newPatternPositions.Add(patternPosition + 1); // keep in mind **/ pattern
            }
            else 
              newPatternPositions.Add(patternPosition + 1);
          }
          else if (match == MatchResult.MAYBELATER) match = MatchResult.NO;
        }
        else // Double Wildcard
        {
          // The "**" position stays alive so it can also take in later components.
          newPatternPositions.Add(patternPosition);
          
          if (patternPosition == myPatternParts.Length - 1)
          {
            match = MatchResult.YES;
          }
          else if (myPatternParts[patternPosition + 1].IsMatch(component))
          {
            // A match here also jumps past "**" to the part after the one it matched.
            if (patternPosition == myPatternParts.Length - 2) // last but one part and ** pattern
              match = MatchResult.YES;
            else
              newPatternPositions.Add(patternPosition + 2);
          }
        }
      }
      return new AntPatternState(myPatternParts, newPatternPositions.ToArray());
    }
  }
}
