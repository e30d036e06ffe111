using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Wellavan.Afterburner.Common.FastRegex
{
    /// <summary>
    /// Runs several hint/regex pairs and returns the leftmost match among them. Hint and search
    /// state persist between calls, so calls over one input are expected to move forward; Reset
    /// starts over.
    /// </summary>
    public class FastComboRegex : IFastRegex
    {
        private readonly List<Combo>    _combos;
        private readonly int            _leadingLen;
        private readonly int            _trailingLen;

        public const int    DEFAULT_TRAILING_LEN = 2500;

        public FastComboRegex(IList<Regex> regexes, IList<string> hints)
        : this(regexes, hints, 0, DEFAULT_TRAILING_LEN)
        {
        }
        /// <summary>
        /// regexes and hints are paired by index, so hints needs at least regexes.Count entries. A
        /// null regex makes that entry hint-only.
        /// </summary>
        public FastComboRegex(IList<Regex> regexes, IList<string> hints, int leadingLen, int trailingLen)
        {
            _combos = new List<Combo>(regexes.Count);
            for (int ndx = 0; ndx < regexes.Count; ++ndx)
                _combos.Add(new Combo(regexes[ndx], hints[ndx]));

            _leadingLen = leadingLen;
            _trailingLen = trailingLen;
        }

        public FastMatch Match(string input)
        {
            return Match(input, 0, input.Length);
        }
        public FastMatch Match(string input, int startat)
        {
            return Match(input, startat, input.Length - startat);
        }
        public FastMatch Match(string input, int startat, int length)
        {
            //  Reset matches that can no longer reenter the range
            //
            int endat = startat + length;
            foreach (Combo combo in _combos)
            {
                // A hint already past the range cannot match here; one before the range restarts
                // at startat with its old match dropped.
                if (combo.HintIndex >= endat)
                    combo.Skip = true;
                else if (combo.HintIndex < startat)
                {
                    combo.HintIndex = startat;
                    combo.Skip = false;
                    combo.Match = System.Text.RegularExpressions.Match.Empty;
                }
                else
                    combo.Skip = false;
            }

            //  Loop until we've identified at least one match at the leftmost possible location
            // 
            Combo   regexMatch = null;
            Combo   hintMatch = null;
            bool didLoop;
            do
            {
                //  First see if we can take a match as early as possible given the hints we've got
                //
                didLoop = false;                   
                // Pass one: locate each combo's next hint, bounded by the best match found so far,
                // since nothing starting later can win.
                foreach (Combo combo in _combos)
                {
                    if (!combo.Skip)
                    {
                        // A regex match kept from an earlier round still counts as progress.
                        if (combo.Match.Success)
                            didLoop = true;
                        else
                        {
                            //  Update the hint position for this combo
                            //
                            int lastPossible = endat;
                            if (regexMatch != null)
                            {   //  Hint can't advance past the match length
                                // Hints at or after the current best match cannot beat it.
                                if (combo.HintIndex >= regexMatch.Match.Index)
                                {
                                    combo.Skip = true;
                                    continue;
                                }

                                // Bounding the count lets the hint start up to the match index but
                                // not beyond, e.g. match at 100, hint length 4, search ends before
                                // 103.
                                lastPossible = regexMatch.Match.Index + (combo.Hint.Length - 1);       //  LastIndexOf() doesn't seem to work right, so I'll just make sure the start of the hint is withing range
                            }
                            if (hintMatch != null)
                            {
                                if (combo.HintIndex >= hintMatch.HintIndex)
                                {
                                    combo.Skip = true;
                                    continue;
                                }

                                lastPossible = hintMatch.HintIndex + (combo.Hint.Length - 1);
                            }
                            // The search never reaches past the range, even when the hint is longer
                            // than what is left of it after the best match.
                            if (lastPossible > endat)
                                lastPossible = endat;

                            combo.HintIndex = input.IndexOf(combo.Hint, combo.HintIndex, lastPossible - combo.HintIndex);
                            if (combo.HintIndex == -1)
                            {   //  Keep the hint from being allocated to this again
                                // Parks the index at the end of the searched window so later
                                // rounds do not rescan it.
                                combo.HintIndex = lastPossible - (combo.Hint.Length - 1);
                                combo.Skip = true;
                            }
                            else
                            {
                                didLoop = true;

                                //  If this is a hint-only regex, change this to the best candidate
                                if (combo.Regex == null)
                                {
                                    // Hint-only combos compete on hint position alone; the
                                    // leftmost wins.
                                    if (hintMatch == null  ||  hintMatch.HintIndex > combo.HintIndex)
                                        hintMatch = combo;

                                    //  No regex to check against, so don't check at all.
                                    combo.Skip = true;
                                }
                            }
                        }
                    }
                }
                if (!didLoop)
                    break;

                //  If we've got satisfying matches at this leftmost position, stop
                //
                _combos.Sort(delegate(Combo arg1, Combo arg2) { return arg1.HintIndex.CompareTo(arg2.HintIndex); });

                didLoop = false;
                // Pass two: run each regex in a window of _leadingLen before and _trailingLen
                // after its hint, clipped to the range.
                foreach (Combo combo in _combos)
                {
                    if (!combo.Skip)
                    {
                        if (!combo.Match.Success)
                        {
                            //  Check to see if these lengths work out
                            //
                            int startPoint = (combo.HintIndex - _leadingLen > startat) ? combo.HintIndex - _leadingLen : startat;
                            int endPoint = (combo.HintIndex + _trailingLen < endat) ? combo.HintIndex + _trailingLen : endat;

                            combo.Match = combo.Regex.Match(input, startPoint, endPoint - startPoint);
                        }

                        if (combo.Match.Success)
                        {
                            if (regexMatch == null  ||  regexMatch.Match.Index > combo.Match.Index)
                                regexMatch = combo;

                            combo.Skip = true;
                        }
                        else
                        {   //  Need to make sure we don't try something that won't match the next round
                            // Step past this hint so the next round's IndexOf finds the following
                            // one.
                            combo.HintIndex++;
                            if (combo.HintIndex >= endat)
                                combo.Skip = true;
                            else
                                didLoop = true;
                        }
                    }
                }
            } while (didLoop);

            //  Return whatever we ended up with
            //
            if (hintMatch != null
            &&  (regexMatch == null  ||  hintMatch.HintIndex < regexMatch.Match.Index))
            {
                // A hint-only result wins only when strictly left of the regex match; ties go to
                // the regex.
                return new FastMatch(hintMatch.HintIndex, hintMatch.Hint);
            }

            if (regexMatch == null)
                return new FastMatch();

            return new FastMatch(regexMatch.Match);
        }

        /// <summary>
        /// Clears hint positions and kept matches, so a new input starts over; Skip flags are
        /// fixed up by the next Match call.
        /// </summary>
        public void Reset()
        {
            foreach (Combo combo in _combos)
            {
                combo.HintIndex = 0;
                combo.Match = System.Text.RegularExpressions.Match.Empty;
            }
        }

        private class Combo
        {
            public readonly Regex   Regex;
            public readonly string  Hint;

            public Match Match;
            public int HintIndex;
            public bool Skip;

            public Combo(Regex regex, string hint)
            {
                Regex = regex;
                Hint = hint;
                Match = System.Text.RegularExpressions.Match.Empty;
            }
        }
    }
}
