/*
 * Shared search interface of the single and combined hint-guided regex searches.
 */
using System.Text.RegularExpressions;

namespace Wellavan.Afterburner.Reassembler
{
    internal interface IFastRegex
    {
        FastMatch Match(string input);
        FastMatch Match(string input, int startat);
        FastMatch Match(string input, int startat, int length);
    }
}
