/*
 * Edits input IL text through a forward cursor, accepting, inserting, replacing or deleting text
 * at target positions, bookmarking output positions for later replacement, and reporting through
 * UserOutput.
 */
namespace Wellavan.Afterburner.Lib
{
    interface IReassembler
    {
        string InputIL { get; }
        int InputILPos { get; }
        IUserOutput UserOutput { get; }

        void AcceptText(int inputTargetPos);
        void InsertText(int inputTargetPos, string insertText);
        void ReplaceText(int inputTargetPos, int inputTargetLength, string replaceText);
        void DeleteText(int length);
        void DeleteText(int inputTargetPos, int length);
        void AppendText(string appendText);

        int CurrentOutputPosition { get; }
        void ReplaceAtOutputPosition(string oldText, string newText, int outputBookmark);
    }
}
