/*
 * Single-pair form of the hint-guided search. IndexOf finds the next occurrence of the hint, the
 * regex runs only in a window around it, and the search moves one character past each hint whose
 * window has no match. _hintIndex carries the search position between calls. FastMatch wraps the
 * outcome as a regex match, a bare hint hit or nothing.
 */
using System;
using System.Text.RegularExpressions;

namespace Wellavan.Afterburner.Reassembler
{
	internal class FastRegex : IFastRegex
    {
        public FastRegex(Regex regex, string hint) :
            this(regex, hint, 0, DEFAULT_TRAILING_LEN)
        {
        }

        public FastRegex(Regex regex, string hint, int leadingLen, int trailingLen)
        {
            _regex = regex;
            _hint = hint;
            _leadingLen = leadingLen;
            _trailingLen = trailingLen;
            _hintIndex = 0;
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
            // Once a hint search has failed, _hintIndex stays -1 and every later call returns no
            // match until Reset.
            if (_hintIndex == -1 || _hintIndex >= endat)
            {
                return new FastMatch();
            }
            if (_hintIndex < startat)
            {
                _hintIndex = startat;
            }
            do
            {
                _hintIndex = input.IndexOf(_hint, _hintIndex, endat - _hintIndex);
                if (_hintIndex == -1)
                {
                    break;
                }
                // The window is [hint - _leadingLen, hint + _trailingLen) clipped to [startat,
                // endat), as in FastComboRegex.
                int rangeStartat = _hintIndex - _leadingLen > startat ? _hintIndex - _leadingLen : startat;
                int rangeEndat = _hintIndex + _trailingLen < endat ? _hintIndex + _trailingLen : endat;
                Match match = _regex.Match(input, rangeStartat, rangeEndat - rangeStartat);
                if (match.Success)
                {
                    // Saving the match start means a repeated call with the same startat returns
                    // the same match; callers move startat past it to go on.
                    _hintIndex = match.Index;
                    return new FastMatch(match);
                }
                _hintIndex++;
            } while (_hintIndex < endat);
            return new FastMatch();
	    }

	    public void Reset()
        {
            _hintIndex = 0;
        }

        public const int DEFAULT_TRAILING_LEN = 2500;

        private readonly Regex _regex;
        private readonly String _hint;
        private readonly int _leadingLen;
        private readonly int _trailingLen;
        private int _hintIndex;
    }

    /// <summary>
    /// Holds a regex match, a hint hit (position and text) or neither. Index and Length read
    /// whichever is set, while Groups and Hint throw when their own kind is absent.
    /// </summary>
    internal class FastMatch
    {
        public FastMatch()
        {
        }

        public FastMatch(Match match)
        {
            _match = match;
        }

        public FastMatch(int hintIndex, String hint)
        {
            _hintIndex = hintIndex;
            _hint = hint;
        }

        public bool IsMatch { get { return _match != null; } }
        public bool IsHint { get { return _hint != null; } }

        public GroupCollection Groups
        {
            get
            {
                if (!IsMatch)
                {
                    throw new Exception("No match");
                }
                return _match.Groups;
            }
        }

        public String Hint
        {
            get
            {
                if (!IsHint)
                {
                    throw new Exception("No hint");
                }
                return _hint;
            }
        }

        public int Index
        {
            get
            {
                if (IsMatch)
                {
                    return _match.Index;
                }
                if (IsHint)
                {
                    return _hintIndex;
                }
                throw new Exception("No success");
            }
        }

        public int Length
        {
            get
            {
                if (IsMatch)
                {
                    return _match.Length;
                }
                if (IsHint)
                {
                    return _hint.Length;
                }
                throw new Exception("No success");
            }
        }

        /// <summary>
        /// True for either kind, so callers check IsMatch before reading Groups.
        /// </summary>
        public bool Success { get { return IsMatch || IsHint; } }

        private readonly Match _match;
        private readonly int _hintIndex;
        private readonly String _hint;
    }
}
