/*
 * Finds the earliest hit among several hint/regex pairs in a string. A hint is a plain substring
 * found with IndexOf, and the pair's regex, when there is one, runs only in a window around that
 * hint. Pairs with no regex report the hint itself as the result. Each pair keeps its hint
 * position and last regex match between calls, so repeated calls with a rising start position
 * resume instead of rescanning; Reset clears that state for a new input. Each call alternates a
 * hint-search pass and a regex pass until no pair has work left, then the earlier of the best hint
 * hit and the best match wins.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Wellavan.Afterburner.Reassembler
{
    internal class FastComboRegex : IFastRegex
    {
        public FastComboRegex(IList<Regex> regexes, IList<String> hints) :
            this(regexes, hints, 0, DEFAULT_TRAILING_LEN)
        {
        }

        /// <summary>
        /// Entry i of hints pairs with regexes[i], so hints needs at least as many entries as
        /// regexes. A null regex makes its pair hint-only. leadingLen and trailingLen bound the
        /// regex window before and after each hint position.
        /// </summary>
        public FastComboRegex(IList<Regex> regexes, IList<String> hints, int leadingLen, int trailingLen)
        {
            _combos = new List<Combo>(regexes.Count);
            for (int i = 0; i < regexes.Count; i++)
            {
                _combos.Add(new Combo(regexes[i], hints[i]));
            }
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
            int endat = startat + length;
            // A pair whose saved position is at or past endat sits out this call. One before
            // startat is moved up to it and loses its cached match. One inside the range keeps
            // both, so a match cached by an earlier call is reused.
            foreach (Combo combo in _combos)
            {
                if (combo.HintIndex >= endat)
                {
                    combo.Skip = true;
                    continue;
                }
                if (combo.HintIndex < startat)
                {
                    combo.HintIndex = startat;
                    combo.Skip = false;
                    combo.Match = System.Text.RegularExpressions.Match.Empty;
                }
                else
                {
                    combo.Skip = false;
                }
            }
            // These hold the earliest regex match and the earliest hint-only hit found so far;
            // later hint searches stop at them, since nothing past them could win.
            Combo firstMatchCombo = null;
            Combo firstHintCombo = null;
            int rangeStartat;
            int rangeEndat;
            bool cont;
            do
            {
                cont = false;
                foreach (Combo combo in _combos)
                {
                    if (combo.Skip)
                    {
                        continue;
                    }
                    // A pair with a cached match does no hint search, but it keeps the loop going
                    // so the regex pass can count its match.
                    if (combo.Match.Success)
                    {
                        cont = true;
                        continue;
                    }
                    rangeEndat = endat;
                    if (firstMatchCombo != null)
                    {
                        if (combo.HintIndex >= firstMatchCombo.Match.Index)
                        {
                            combo.Skip = true;
                            continue;
                        }
                        // The end is stretched by the hint length minus one so a hint starting
                        // just before the best match still fits: with a match at 10 and hint "ab",
                        // rangeEndat is 11 and IndexOf tries starts up to 9.
                        rangeEndat = firstMatchCombo.Match.Index + (combo.Hint.Length - 1);
                    }
                    if (firstHintCombo != null)
                    {
                        if (combo.HintIndex >= firstHintCombo.HintIndex)
                        {
                            combo.Skip = true;
                            continue;
                        }
                        rangeEndat = firstHintCombo.HintIndex + (combo.Hint.Length - 1);
                    }
                    // The search never reaches past the range, even when the hint is longer than
                    // what is left of it after the earliest result.
                    if (rangeEndat > endat)
                    {
                        rangeEndat = endat;
                    }
                    combo.HintIndex = input.IndexOf(combo.Hint, combo.HintIndex, rangeEndat - combo.HintIndex);
                    if (combo.HintIndex == -1)
                    {
                        // Every start before rangeEndat - (Hint.Length - 1) has now been checked,
                        // so the next search resumes there; in the example above it resumes at 10.
                        combo.HintIndex = rangeEndat - (combo.Hint.Length - 1);
                        combo.Skip = true;
                        continue;
                    }
                    cont = true;
                    // A hint-only pair is finished once its hint is found; it competes with regex
                    // matches only through its hint position.
                    if (combo.Regex == null)
                    {
                        if (firstHintCombo == null || firstHintCombo.HintIndex > combo.HintIndex)
                        {
                            firstHintCombo = combo;
                        }
                        combo.Skip = true;
                    }
                }
                if (!cont)
                {
                    break;
                }

                // Sorting by hint position makes the regex pass try the earliest hints first, and
                // the order carries into later calls.
                _combos.Sort(delegate(Combo arg1, Combo arg2) { return arg1.HintIndex.CompareTo(arg2.HintIndex); });

                cont = false;
                foreach (Combo combo in _combos)
                {
                    if (combo.Skip)
                    {
                        continue;
                    }
                    if (!combo.Match.Success)
                    {
                        // The window is [HintIndex - _leadingLen, HintIndex + _trailingLen)
                        // clipped to [startat, endat), so with the defaults a match must start at
                        // or after the hint and end within 2500 characters of it.
                        rangeStartat = combo.HintIndex - _leadingLen > startat ? combo.HintIndex - _leadingLen : startat;
                        rangeEndat = combo.HintIndex + _trailingLen < endat ? combo.HintIndex + _trailingLen : endat;
                        combo.Match = combo.Regex.Match(input, rangeStartat, rangeEndat - rangeStartat);
                    }
                    if (combo.Match.Success)
                    {
                        if (firstMatchCombo == null || firstMatchCombo.Match.Index > combo.Match.Index)
                        {
                            firstMatchCombo = combo;
                        }
                        combo.Skip = true;
                        continue;
                    }
                    // No match near this hint, so the next hint pass searches again from the
                    // following position.
                    combo.HintIndex++;
                    if (combo.HintIndex >= endat)
                    {
                        combo.Skip = true;
                        continue;
                    }
                    cont = true;
                }
            } while (cont);
            // A hint-only hit wins only when it lies strictly before the best regex match; on a
            // tie the regex match is returned.
            if (firstHintCombo != null)
            {
                if (firstMatchCombo == null || firstHintCombo.HintIndex < firstMatchCombo.Match.Index)
                {
                    return new FastMatch(firstHintCombo.HintIndex, firstHintCombo.Hint);
                }
            }
            else if (firstMatchCombo == null)
            {
                return new FastMatch();
            }
            return new FastMatch(firstMatchCombo.Match);
        }

        /// <summary>
        /// The positions and the cached matches are cleared, so a new input starts over.
        /// </summary>
        public void Reset()
        {
            // Skip needs no clearing here, because Match sets it for every pair before searching.
            foreach (Combo combo in _combos)
            {
                combo.HintIndex = 0;
                combo.Match = System.Text.RegularExpressions.Match.Empty;
            }
        }
        
        /// <summary>
        /// One hint/regex pair plus its search state. Match and HintIndex persist between calls,
        /// while Skip only marks pairs that are finished for the current call.
        /// </summary>
        private class Combo
        {
            public Combo(Regex regex, String hint)
            {
                Regex = regex;
                Hint = hint;
                Match = System.Text.RegularExpressions.Match.Empty;
            }

            public readonly Regex Regex;
            public readonly String Hint;
            public Match Match;
            public int HintIndex;
            public bool Skip;
        }

        /// <summary>
        /// Window length after a hint position when no trailing length is given.
        /// </summary>
        public const int DEFAULT_TRAILING_LEN = 2500;
        
        private readonly List<Combo> _combos;
        private readonly int _leadingLen;
        private readonly int _trailingLen;
    }
}
