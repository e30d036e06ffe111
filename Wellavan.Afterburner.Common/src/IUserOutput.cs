/*
 * Receiver for single-line messages written for the user.
 */
namespace Wellavan.Afterburner.Common
{
    public interface IUserOutput
    {
        void WriteLine(string message);
    }
}
