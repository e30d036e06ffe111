/*
 * Receives message lines for the user from the tool-running code.
 */
namespace Wellavan.Afterburner.Reassembler
{
	public interface IUserOutput
    {
        void WriteLine(string message);
        void WriteLine();
    }
}
