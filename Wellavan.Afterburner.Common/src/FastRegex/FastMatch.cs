/*
 * Holds the outcome of a hint-guided search: a regex Match, a bare hint position with its text, or
 * neither when nothing was found.
 */
using System.Text.RegularExpressions;

namespace Wellavan.Afterburner.Common.FastRegex
{
    public class FastMatch
    {
        private readonly Match  _match;

        private readonly int    _hintIndex;
        private readonly string _hint;

        /// <summary>
        /// With both fields left null, Success is false and Index, Length, Groups and Hint all
        /// throw.
        /// </summary>
        public FastMatch()
        {
        }
        public FastMatch(Match match)
        {
            _match = match;
        }
        public FastMatch(int hintIndex, string hint)
        {
            _hintIndex = hintIndex;
            _hint = hint;
        }

        public bool IsMatch
        {
            // Only the field's presence is tested, so the Match's own Success is not checked here.
            get { return _match != null; }
        }
        public bool IsHint
        {
            get { return _hint != null; }
        }
        public GroupCollection Groups
        {
            get
            { if (!IsMatch) throw new System.Exception("No match"); else return _match.Groups; }
        }
        public string Hint
        {
            get
            { if (!IsHint)  throw new System.Exception("No hint"); else return _hint; }
        }
        
        /// <summary>
        /// A regex match takes precedence over a hint. For example, hint "abc" at 7 gives Index 7
        /// and Length 3.
        /// </summary>
        public int Index
        {
            get
            {
                if (IsMatch)
                    return _match.Index;
                else if (IsHint)
                    return _hintIndex;

                throw new System.Exception("No success");
            }
        }
        public int Length
        {
            get
            {
                if (IsMatch)
                    return _match.Length;
                else if (IsHint)
                    return _hint.Length;

                throw new System.Exception("No success");
            }
        }
        public bool Success
        {
            get { return IsMatch || IsHint; }
        }
    }
}
