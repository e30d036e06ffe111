/*
 * Declares combinable reassembler feature flags and the contract for reading input IL and copying,
 * inserting, replacing, deleting or appending text in the output.
 */
using System;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Reassembler
{
   /// <summary>
   /// Each value is a distinct bit, so features combine bitwise; for example DeadlockDetection |
   /// ThreadsMap gives 0x0A.
   /// </summary>
   [Flags]
   public enum ReassemblerFeature
   {
      None = 0x00,
      DisposeMonitoring = 0x01,
      DeadlockDetection = 0x02,
      DeadlockPrediction = 0x04,
      ThreadsMap = 0x08
   }

   interface IReassembler
   {
      string AssemblyName { get; }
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
