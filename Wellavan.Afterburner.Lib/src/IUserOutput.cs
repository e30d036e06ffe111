/*
 * Receives text messages or blank lines meant for the user.
 */
namespace Wellavan.Afterburner.Lib
{
    public interface IUserOutput
    {
        void WriteLine(string message);
        void WriteLine();
    }
}
