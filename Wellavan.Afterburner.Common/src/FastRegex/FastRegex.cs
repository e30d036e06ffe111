/*
 * Speeds up a regex search by first locating a literal hint with IndexOf. It then runs the regex
 * only over a window from leadingLen before each hint occurrence to trailingLen after it. The hint
 * position is kept between calls, so later calls on the same input resume from earlier work. Reset
 * is needed before searching another input.
 */
using System.Text.RegularExpressions;

namespace Wellavan.Afterburner.Common.FastRegex
{
    public class FastRegex : IFastRegex
    {
        private readonly Regex  _regex;
        private readonly string _hint;
        private readonly int    _leadingLen;
        private readonly int    _trailingLen;
        /// <summary>
        /// Either the resume position, or -1 once a search has found no hint.
        /// </summary>
        private int             _hintIndex;


        public const int    DEFAULT_TRAILING_LEN = 2500;

        public FastRegex(Regex regex, string hint)
        : this(regex, hint, 0, DEFAULT_TRAILING_LEN)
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
            //  Find the next valid index of the hint in the haystack string
            //
            int endat = startat + length;
            // While the position is -1, every call returns no match until Reset.
            if (_hintIndex == -1  ||  _hintIndex >= endat)
                return new FastMatch();
            if (_hintIndex < startat)
                _hintIndex = startat;

            do
            {
                //  Loop for each indexOf()
                _hintIndex = input.IndexOf(_hint, _hintIndex, endat - _hintIndex);
                if (_hintIndex == -1)
                    break;  //  No match, and we know we need to come back at startat later, so we can leave.

                //  Check to see if these lengths work out
                //
                int startPoint = (_hintIndex - _leadingLen > startat) ? _hintIndex - _leadingLen : startat;
                // Both ends are clamped to the requested range. With hint at 100, leadingLen 0,
                // trailingLen 2500 and range 0..5000, the regex scans 100..2600.
                int endPoint = (_hintIndex + _trailingLen < endat) ? _hintIndex + _trailingLen : endat;

                Match match = _regex.Match(input, startPoint, endPoint - startPoint);
                if (match.Success)
                {
                    // The stored position is the match start, which can lie before the hint when
                    // leadingLen is above zero. A repeat call with the same startat returns the
                    // same match.
                    _hintIndex = match.Index;
                    return new FastMatch(match);
                }

                // Moving one past a failed hint lets IndexOf find the next occurrence instead of
                // the same one.
                _hintIndex++;
            } while (_hintIndex < endat);

            return new FastMatch();
        }

        public void Reset()
        {
            _hintIndex = 0;
        }
    }
}
