/*
 * Search contract shared by the hint-guided regex matchers returning FastMatch.
 */
namespace Wellavan.Afterburner.Common.FastRegex
{
    public interface IFastRegex
    {
        FastMatch Match(string input);
        FastMatch Match(string input, int startat);
        FastMatch Match(string input, int startat, int length);
    }
}
