/*
 * Rewrites the IL text of one method while operations add, remove or replace code, keeping
 * instruction labels and branch targets consistent. The constructor reads the method's local
 * variables, and the CreateILInsertion methods raise MaxStackIncrement as they build insertions.
 * Apply first rewrites the .maxstack and .locals headers and then walks the code in target order.
 * For each operation, AcceptCode copies input up to it, shifting each IL label by the running byte
 * offset, and the operation's Apply gets the address where it lands and changes that offset by
 * reference. A final AcceptCode call finishes the method. A nested manager queues forward branches
 * for later patching and resolves backward branches through ranges of original addresses that
 * share one offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Wellavan.Afterburner.Lib.Operations;

namespace Wellavan.Afterburner.Lib.Elements
{
    internal class MethodElement : ElementBase
    {
        /// <summary>
        /// Marker for positions, addresses and a stack increment that are not yet known; AcceptCode
        /// also returns it when it stops at the method end.
        /// </summary>
        private const int UNSPECIFIED = -1;
        public readonly ClassElement ClassElement;
        public readonly string MethodName;
        public readonly string MethodArguments;

        /// <summary>
        /// Number of hex digits in each IL address written back; InsertCode, AcceptCode and the
        /// branch manager skip or replace exactly this many characters of an input address.
        /// </summary>
        private const int ADDRESS_STRING_LENGTH = 4;
        /// <summary>
        /// Text of each declaration's Variable group, in declaration order; filled by
        /// ReadLocalVariables and written back, renumbered from 0, by UpdateLocalVariables.
        /// </summary>
        private readonly List<String> _localVariables = new List<String>(10);
        /// <summary>
        /// Largest stack increment requested by any insertion; it stays UNSPECIFIED when none was
        /// requested, and then .maxstack is left untouched.
        /// </summary>
        private int _maxStackIncrement = UNSPECIFIED;
        /// <summary>
        /// Input position right after the .maxstack directive, or of the method end when there is
        /// none; set by UpdateMaxstackInstruction and used as the insert point for a new .locals
        /// block.
        /// </summary>
        private int _afterMaxStackPos = UNSPECIFIED;
        /// <summary>
        /// The start and end positions below span the declaration list inside an existing .locals
        /// directive, from the end of the matched opener to the end of the last variable, so the
        /// closing ')' is kept. Both stay UNSPECIFIED when the method has no .locals.
        /// </summary>
        private int _localVariablesStartPos = UNSPECIFIED;
        private int _localVariablesEndPos = UNSPECIFIED;

        /// <summary>
        /// Each combined regex names its alternatives so callers can tell which one matched; the
        /// settings patterns must also define an Address group holding the hex address, read from
        /// whichever alternative matched.
        /// </summary>
        private static readonly Regex _addressOrBranchRegex = new Regex(
                "(?<ILAddressGroup>" +
                Properties.Settings.Default.ILAddressRegex +
                ")|(?<ILBranchGroup>" +
                Properties.Settings.Default.ILBranchRegex +
                ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        private static readonly Regex _addressOrBranchOrMethodEndRegex = new Regex(
                "(?<ILAddressGroup>" +
                Properties.Settings.Default.ILAddressRegex +
                ")|(?<ILBranchGroup>" +
                Properties.Settings.Default.ILBranchRegex +
                ")|(?<MethodEndGroup>" +
                Properties.Settings.Default.MethodEndRegex +
                ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);


        private static readonly Regex _methodMaxStackOrMethodEndRegex = new Regex(
                "(?<MethodMaxStackGroup>" +
                Properties.Settings.Default.MethodMaxStackRegex +
                ")|(?<MethodEndGroup>" +
                Properties.Settings.Default.MethodEndRegex +
                ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        private static readonly Regex _methodLocalVariablesOrMethodEndRegex = new Regex(
                "(?<MethodLocalVariablesGroup>" +
                Properties.Settings.Default.MethodLocalVariablesRegex +
                ")|(?<MethodEndGroup>" +
                Properties.Settings.Default.MethodEndRegex +
                ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Used only while reading locals: the search stops at the first instruction address if no
        /// ')' directly follows a variable.
        /// </summary>
        private static readonly Regex _methodLocalVariableOrFirstAddressRegex = new Regex(
                "(?<MethodLocalVariableGroup>" +
                Properties.Settings.Default.MethodLocalVariableRegex +
                ")|(?<FirstAddressGroup>" +
                Properties.Settings.Default.FirstAddressRegex +
                ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        private static readonly Regex _addressOrMethodEndRegex = new Regex(
                "(?<ILAddressGroup>" +
                Properties.Settings.Default.ILAddressRegex +
                ")|(?<MethodEndGroup>" +
                Properties.Settings.Default.MethodEndRegex +
                ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Searched from a hint position by CreateILInsertionAtMethodEnd; the search is not bounded
        /// by this method's end.
        /// </summary>
        private static readonly Regex _returnInstructionRegex = new Regex(Properties.Settings.Default.ReturnInstructionRegex,
                                                                          RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Branch bookkeeping for this method; Reset at the start of each Apply so that references
        /// and ranges never carry over between batches.
        /// </summary>
        private readonly BranchInstructionAddressesManager _branchInstructionsManager;

        public MethodElement(IReassembler reassembler,
                             int elementStartPos,
                             ClassElement classElement,
                             string methodName,
                             string methodArguments)
            : base(reassembler, elementStartPos)
        {
            ClassElement = classElement;
            MethodName = methodName;
            MethodArguments = methodArguments;

            _branchInstructionsManager = new BranchInstructionAddressesManager(Reassembler);

            // Locals are read once, from the input text, so operations built afterwards can append
            // to LocalVariables before Apply writes them back.
            ReadLocalVariables();
        }

        /// <summary>
        /// Returns UNSPECIFIED until an insertion requests an increment; a request of 0 still makes
        /// Apply rewrite or insert .maxstack.
        /// </summary>
        public int MaxStackIncrement
        {
            get
            {
                return _maxStackIncrement;
            }
            set
            {
                // We need to save the maximal increment among all patches in the method.
                if (value > _maxStackIncrement)
                {
                    _maxStackIncrement = value;
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy: callers may append declarations, which get the next
        /// index when Apply rewrites .locals.
        /// </summary>
        public List<String> LocalVariables
        {
            get
            {
                return _localVariables;
            }
        }

        public override void Apply(List<OperationBase> operations)
        {
            // With no operations, nothing is written for this method here, so changes recorded in
            // LocalVariables or MaxStackIncrement are not applied.
            if (operations.Count == 0)
            {
                return;
            }

            int methodStartPos = ElementStartPos;

            try
            {
                // Copies input up to the method start before the header edits below, which all lie
                // after it.
                Reassembler.AcceptText(ElementStartPos);

                // Must run before UpdateLocalVariables, which inserts a new .locals block at the
                // position this call records.
                UpdateMaxstackInstruction();
                UpdateLocalVariables();

                // Same ordering as ElementBase.Apply: nulls first, then ascending TargetPos.
                operations.Sort(delegate(OperationBase x, OperationBase y)
                {
                    if ((x == null) && (y == null))
                        return 0;
                    else
                    {
                        if (x == null)
                            return -1;
                        else
                        {
                            if (y == null)
                                return 1;
                            else
                                return x.TargetPos != y.TargetPos ? x.TargetPos > y.TargetPos ? 1 : -1 : 0;
                        }
                    }
                });

                _branchInstructionsManager.Reset();

                // Running byte shift between original and new IL addresses; each operation's Apply
                // changes it through the ref argument, and the next AcceptCode applies it to the
                // labels that follow.
                int addressOffset = 0;

                OperationBase previousOperation = null;
                int offsettedAddressToUseForBranchesToFirstInstruction;

                int lastAddressInserted = UNSPECIFIED;
                foreach (OperationBase currentOperation in operations)
                {
                    if (currentOperation.IsOverlapping(previousOperation))
                    {
                        throw new ReassemblerException("Overlapping operations are not supported." +
                                                       "\r\nOperation1: " + previousOperation +
                                                       "\r\nOperation2: " + currentOperation,
                                                       this,
                                                       currentOperation.TargetPos);
                    }

                    // When the previous operation became a branch target, branches to the first
                    // original instruction after it are sent to the address of the last inserted
                    // instruction instead. Otherwise -1 means no redirection.
                    offsettedAddressToUseForBranchesToFirstInstruction = (previousOperation != null) && previousOperation.BecomeBranchTarget ? lastAddressInserted : -1;

                    // Copies and relabels the code up to the operation and returns the new address
                    // of the first original instruction at or after TargetPos; that address is
                    // passed to the operation's Apply. Example: with offset 0 and the target at
                    // address 0010, this returns 0x10. If the operation raises the offset to 6,
                    // the old 0010 is later written as 0016. If the operation became a branch
                    // target, branches to old 0x10 keep 0x10.
                    lastAddressInserted = AcceptCode(currentOperation.TargetPos, addressOffset,
                                                     offsettedAddressToUseForBranchesToFirstInstruction);

                    previousOperation = currentOperation;

                    currentOperation.Apply(this, lastAddressInserted, ref addressOffset);
                }

                // The final call walks to the method end, relabels the remaining code with the
                // last offset, and patches queued forward branches whose targets lie there.
                offsettedAddressToUseForBranchesToFirstInstruction = (previousOperation != null) && previousOperation.BecomeBranchTarget ? lastAddressInserted : -1;

                AcceptCode(UNSPECIFIED, addressOffset, offsettedAddressToUseForBranchesToFirstInstruction);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, this, methodStartPos);
            }
        }

        /// <summary>
        /// Appends an IL snippet to the output, shifting each instruction label and branch target
        /// in it by startAddress, and returns the snippet's size: the last label seen plus
        /// lastInstructionSize. Example: labels 0000 and 0005, startAddress 0x20 and
        /// lastInstructionSize 5 write 0020 and 0025 and return 10. A snippet with no labels
        /// returns lastInstructionSize. Each snippet address must be exactly ADDRESS_STRING_LENGTH
        /// hex digits, because that many characters are skipped after it.
        /// </summary>
        public int InsertCode(string input,
                              int startAddress,
                              int lastInstructionSize)
        {
            // Read position in the snippet; also the position reported if an unexpected exception
            // is wrapped.
            int startPos = 0;

            try
            {
                int newILAddress = 0;

                while (true)
                {
                    Match match = _addressOrBranchRegex.Match(input, startPos, input.Length - startPos);

                    if (!match.Success)
                    {
                        break;
                    }

                    int addressGroupIndex = match.Groups["Address"].Index;
                    string addressString = match.Groups["Address"].Value;

                    int address;

                    if (!int.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address))
                    {
                        throw new ReassemblerException("Unable to parse IL instruction address \"" + addressString + "\"",
                                                       this,
                                                       addressGroupIndex);
                    }

                    // Only instruction labels set the size; branch targets are shifted but not
                    // counted.
                    if (match.Groups["ILAddressGroup"].Success)
                    {
                        newILAddress = address;
                    }

                    address += startAddress;

                    string formattedAddress = address.ToString("x" + ADDRESS_STRING_LENGTH);

                    Reassembler.AppendText(input.Substring(startPos, addressGroupIndex - startPos));
                    Reassembler.AppendText(formattedAddress);

                    startPos = addressGroupIndex + ADDRESS_STRING_LENGTH;
                }

                // Copies the text after the last address, or the whole snippet when it has none.
                Reassembler.AppendText(input.Substring(startPos, input.Length - startPos));

                newILAddress += lastInstructionSize;

                return newILAddress;
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, input, startPos);
            }
        }

        /// <summary>
        /// Removes input text and returns the resulting address shift as a negative byte count: the
        /// first address found in the deleted span minus the next address found after it. Example:
        /// deleting from 0010 up to the instruction at 0018 returns -8. It returns 0 when the span
        /// holds no address, or when the method end comes right after it.
        /// </summary>
        public int DeleteCode(int position,
                              int length)
        {
            try
            {
                Reassembler.DeleteText(position, length);

                Match deletedLastOperationMatch = _addressOrBranchRegex.Match(Reassembler.InputIL,
                                                                              position,
                                                                              length);
                if (!deletedLastOperationMatch.Success)
                {
                    return 0;
                }

                int deletedAddress;

                if (!int.TryParse(deletedLastOperationMatch.Groups["Address"].Value,
                                    NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture,
                                    out deletedAddress))
                {
                    throw new ReassemblerException("Unable to parse IL instruction address \""
                        + deletedLastOperationMatch.Groups["Address"].Value + "\"",
                                                   this,
                                                   deletedLastOperationMatch.Groups["Address"].Index);
                }

                Match match = _addressOrBranchOrMethodEndRegex.Match(Reassembler.InputIL, position + length);

                if (!match.Success)
                {
                    throw new ReassemblerException("Unable to find the end of the method", this, position + length);
                }

                // Removing the tail of the method shifts no later label, so no offset is returned.
                if (match.Groups["MethodEndGroup"].Success)
                {
                    return 0;
                }

                int address;

                if (!int.TryParse(match.Groups["Address"].Value,
                                    NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture,
                                    out address))
                {
                    throw new ReassemblerException("Unable to parse IL instruction address \""
                        + match.Groups["Address"].Value + "\"",
                                                   this,
                                                   match.Groups["Address"].Index);
                }

                return deletedAddress - address;
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, this, position);
            }
        }

        /// <summary>
        /// Net address shift of writing a snippet in place of an input span: the inserted size plus
        /// the negative deleted count. Example: a 12-byte snippet over a span from 0010 to 0018
        /// gives 12 + (-8) = 4. The snippet is appended before the deletion is made.
        /// </summary>
        public int ReplaceCode(string input,
                               int targetPos,
                               int targetLen,
                               int startAddress,
                               int lastInstructionSize)
        {
            return InsertCode(input, startAddress, lastInstructionSize) + DeleteCode(targetPos, targetLen);
        }

        /// <summary>
        /// Builds an insertion at the method's first instruction, or at the method end when no
        /// address comes first, and raises MaxStackIncrement to at least maxStack. The snippet
        /// first goes through PatchILSnippet.
        /// </summary>
        public InsertOperation CreateILInsertionAtMethodStart(string ilSnippet,
                                                              int maxStack,
                                                              int lastInstructionSize,
                                                              string baseType)
        {
            try
            {
                Match match = _addressOrMethodEndRegex.Match(Reassembler.InputIL, ElementStartPos);

                if (!match.Success)
                {
                    throw new ReassemblerException("Method end is not found", this, ElementStartPos);
                }

                int operationPos = match.Index;

                // Operation should be inserted after the IL address if it is found.
                if (match.Groups["ILAddressGroup"].Success)
                {
                    // Moves the insert point two characters past the match start, the length of a
                    // CRLF.
                    operationPos += "\r\n".Length;
                }

                MaxStackIncrement = maxStack;

                return new InsertOperation(operationPos, PatchILSnippet(ilSnippet, baseType), lastInstructionSize, true);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, this, ElementStartPos);
            }
        }

        /// <summary>
        /// Builds an insertion right after the call to the base type's constructor; a method with
        /// no instructions gets it at its end. It returns null, without raising MaxStackIncrement,
        /// when a call matching CtorCallRegex is found before any base call. It throws when neither
        /// call is found before the method end.
        /// </summary>
        public InsertOperation CreateILInsertionAtConstructorStart(string ilSnippet,
                                                                   int maxStack,
                                                                   int lastInstructionSize,
                                                                   string baseType)
        {
            try
            {
                Match match = _addressOrMethodEndRegex.Match(Reassembler.InputIL, ElementStartPos);

                if (!match.Success)
                {
                    throw new ReassemblerException("Method end is not found", this, ElementStartPos);
                }

                int operationPos;

                if (match.Groups["MethodEndGroup"].Success)
                {
                    operationPos = match.Index;
                }
                else
                {
                    // baseType is escaped so that characters such as '.' match literally inside
                    // the pattern.
                    string baseCtorCallRegex = Properties.Settings.Default.BaseCtorCallRegex.Replace(
                        "_BASE_TYPE_PLACEHOLDER_", Regex.Escape(baseType));

                    string ctorCallRegex = ClassElement.PatchClassReference(
                        Properties.Settings.Default.CtorCallRegex, baseType);

                    // Built on each call because it depends on baseType and the class; the regex
                    // tries its alternatives at each position, so whichever call appears first
                    // after the first instruction wins.
                    Regex ctorRegex = new Regex("(?<BaseCtorCallGroup>" + baseCtorCallRegex + ")" +
                                                                      "|(?<CtorCallGroup>" + ctorCallRegex + ")" +
                                                                      "|(?<MethodEndGroup>" + Properties.Settings.Default.MethodEndRegex + ")",
                                                                      RegexOptions.Multiline | RegexOptions.ECMAScript);

                    Match ctorMatch = ctorRegex.Match(Reassembler.InputIL, match.Index);
                    if (ctorMatch.Groups["BaseCtorCallGroup"].Success)
                    {
                        operationPos = ctorMatch.Index + ctorMatch.Length;
                    }
                    else if (ctorMatch.Groups["CtorCallGroup"].Success)
                    {
                        return null;
                    }
                    else
                    {
                        throw new ReassemblerException("Constructor call not found",
                                                       this,
                                                       match.Index);
                    }
                }

                MaxStackIncrement = maxStack;

                return new InsertOperation(operationPos, PatchILSnippet(ilSnippet, baseType), lastInstructionSize, true);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, this, ElementStartPos);
            }
        }

        /// <summary>
        /// Builds an insertion just before the first return instruction at or after hintStartPos; a
        /// later hint selects a later return.
        /// </summary>
        public InsertOperation CreateILInsertionAtMethodEnd(string ilSnippet,
                                                            int maxStack,
                                                            int lastInstructionSize,
                                                            int hintStartPos,
                                                            string baseType)
        {
            try
            {
                Match match = _returnInstructionRegex.Match(Reassembler.InputIL, hintStartPos);

                if (!match.Success)
                {
                    throw new ReassemblerException("Method return is not found",
                                                   this,
                                                   hintStartPos);
                }

                MaxStackIncrement = maxStack;

                return new InsertOperation(match.Index, PatchILSnippet(ilSnippet, baseType), lastInstructionSize, true);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, this, hintStartPos);
            }
        }

        /// <summary>
        /// Targets the first return found after the method start.
        /// </summary>
        public InsertOperation CreateILInsertionAtMethodEnd(string ilSnippet,
                                                            int maxStack,
                                                            int lastInstructionSize,
                                                            string baseType)
        {
            return CreateILInsertionAtMethodEnd(ilSnippet,
                                                maxStack,
                                                lastInstructionSize,
                                                ElementStartPos,
                                                baseType);
        }

        public override string ToString()
        {
            return "Element={" + base.ToString() + ";ClassElement=" + ClassElement + ";MethodName=" + MethodName +
                   ";MethodArguments=" + MethodArguments + ";MaxStackIncrement=" + MaxStackIncrement + "}";
        }

        /// <summary>
        /// Records where a new .locals block would go and applies MaxStackIncrement. An existing
        /// value is raised by it, e.g. '.maxstack 3' with increment 2 becomes 5. With no directive,
        /// '.maxstack' with the increment itself is inserted at the method end. With no increment
        /// requested, only the position is recorded.
        /// </summary>
        private void UpdateMaxstackInstruction()
        {
            Match match = _methodMaxStackOrMethodEndRegex.Match(Reassembler.InputIL, ElementStartPos);

            if (!match.Success)
            {
                throw new ReassemblerException("Unable to find the end of method", this, ElementStartPos);
            }

            int curMaxStack;
            if (match.Groups["MethodMaxStackGroup"].Success)
            {
                // Recorded before the early return, because UpdateLocalVariables needs it even
                // when .maxstack is left alone.
                _afterMaxStackPos = match.Index + match.Length;

                if (MaxStackIncrement == UNSPECIFIED)
                {
                    return;
                }

                // Parsed as a decimal integer, unlike the hex addresses.
                if (!Int32.TryParse(match.Groups["MaxStack"].Value, out curMaxStack))
                {
                    throw new ReassemblerException("Unable to parse .maxstack instruction \"" + match.Groups["MaxStack"].Value +
                                                   "\"",
                                                   this,
                                                   match.Groups["MaxStack"].Index);
                }

                curMaxStack += MaxStackIncrement;

                Reassembler.ReplaceText(match.Groups["MaxStack"].Index, match.Groups["MaxStack"].Length,
                                        curMaxStack.ToString());
            }
            else
            {
                _afterMaxStackPos = match.Index;

                if (MaxStackIncrement == UNSPECIFIED)
                {
                    return;
                }

                string inserted = ".maxstack " + MaxStackIncrement + "\r\n";

                Reassembler.InsertText(match.Index, inserted);
            }
        }

        /// <summary>
        /// Collects each variable declaration from an existing .locals directive. The loop ends
        /// when a ')' directly follows a variable or when the first instruction address is reached,
        /// and it throws if neither is found. With no .locals before the method end, the list stays
        /// empty and both span positions stay UNSPECIFIED.
        /// </summary>
        private void ReadLocalVariables()
        {
            Match localVariablesOrEndMatch = _methodLocalVariablesOrMethodEndRegex.Match(Reassembler.InputIL,
                                                                                         ElementStartPos);

            if (!localVariablesOrEndMatch.Success)
            {
                throw new ReassemblerException("Unable to find the end of method", this, ElementStartPos);
            }

            if (localVariablesOrEndMatch.Groups["MethodLocalVariablesGroup"].Success)
            {
                _localVariablesStartPos = localVariablesOrEndMatch.Index + localVariablesOrEndMatch.Length;
                _localVariablesEndPos = _localVariablesStartPos;

                int startPos = _localVariablesEndPos;

                while (true)
                {
                    Match variableOrAddressMatch = _methodLocalVariableOrFirstAddressRegex.Match(Reassembler.InputIL,
                                                                                                 startPos);

                    if (!variableOrAddressMatch.Success)
                    {
                        throw new ReassemblerException("Unable to find the first address", this, _localVariablesEndPos);
                    }

                    if (variableOrAddressMatch.Groups["FirstAddressGroup"].Success)
                    {
                        return;
                    }

                    _localVariablesEndPos = variableOrAddressMatch.Groups["Variable"].Index +
                                              variableOrAddressMatch.Groups["Variable"].Length;

                    _localVariables.Add(variableOrAddressMatch.Groups["Variable"].Value);

                    // This is the last variable if ')' comes after the variable.
                    if (Reassembler.InputIL[_localVariablesEndPos] == ')')
                    {
                        return;
                    }

                    startPos = variableOrAddressMatch.Index + variableOrAddressMatch.Length;
                }
            }
        }

        /// <summary>
        /// Writes LocalVariables back, numbering from 0 and separating entries with a comma and
        /// CRLF, e.g. 'int32 a' and 'string b' become '[0] int32 a' and '[1] string b'. An existing
        /// list is replaced within its recorded span, keeping the opener and the closing ')'.
        /// Otherwise a full '.locals init (...)' line is inserted at _afterMaxStackPos. A method
        /// with no locals before and none added is left untouched.
        /// </summary>
        private void UpdateLocalVariables()
        {
            if (LocalVariables.Count == 0)
            {
                if (_localVariablesStartPos != UNSPECIFIED)
                {
                    // Reached when operations removed every entry from a method that had a .locals
                    // directive.
                    throw new NotSupportedException("All locals were deleted");
                }
            }
            else
            {
                StringBuilder locals = new StringBuilder(_localVariables.Count * 200);

                int i = 0;
                foreach (string variable in _localVariables)
                {
                    locals.Append("[" + i + "] " + variable);
                    i++;

                    if (i < _localVariables.Count)
                    {
                        locals.Append(",\r\n");
                    }
                }

                if (_localVariablesStartPos == UNSPECIFIED)
                {
                    Reassembler.InsertText(_afterMaxStackPos, ".locals init (" + locals + ")\r\n");
                }
                else
                {
                    Reassembler.ReplaceText(_localVariablesStartPos,
                                            _localVariablesEndPos - _localVariablesStartPos,
                                            locals.ToString());
                }
            }
        }

        /// <summary>
        /// Prepares a snippet for this method: ClassElement.PatchClassReference patches it with
        /// baseType, then each _METHOD_NAME_PLACEHOLDER_ becomes MethodName.
        /// </summary>
        private string PatchILSnippet(string ilSnippet, string baseType)
        {
            string patchedILSnippet = ClassElement.PatchClassReference(ilSnippet, baseType);

            patchedILSnippet = patchedILSnippet.Replace("_METHOD_NAME_PLACEHOLDER_", MethodName);

            return patchedILSnippet;
        }

        /// <summary>
        /// Copies and relabels original code from the reassembler's current input position. With
        /// inputEndPos set, it walks to that position, looks one label further without rewriting
        /// it, and returns that label's new address. With UNSPECIFIED, it walks to the method end
        /// and returns UNSPECIFIED. Each label gets addressOffset added, forward branches are
        /// queued, backward branches are resolved, and the walked labels become one address range.
        /// </summary>
        private int AcceptCode(int inputEndPos,
                               int addressOffset,
                               int offsettedAddressToUseForBranchesToFirstInstruction)
        {
            // New address of the first label at or after inputEndPos; that label is rewritten by
            // the next call, which starts from the same input position.
            int singleAddressToAccept = UNSPECIFIED;

            bool inputEndPosReached = false;
            // Original address of the last label seen; branch handling uses it as the branch
            // instruction's address, and after the peek it is the first address past this range.
            int previousUnoffsettedAddress = UNSPECIFIED;
            int firstUnoffsettedAddressInTheRange = UNSPECIFIED;

            while (true)
            {
                Match addressOrBranchOrMethodEndMatch;

                if (inputEndPos == UNSPECIFIED)
                {
                    addressOrBranchOrMethodEndMatch = _addressOrBranchOrMethodEndRegex.Match(Reassembler.InputIL,
                                                                                             Reassembler.InputILPos);
                    if (!addressOrBranchOrMethodEndMatch.Success)
                    {
                        throw new ReassemblerException("Unable to find the end of method",
                                                       this,
                                                       Reassembler.InputILPos);
                    }

                    if (addressOrBranchOrMethodEndMatch.Groups["MethodEndGroup"].Success)
                    {
                        break;
                    }
                }
                else
                {
                    addressOrBranchOrMethodEndMatch = _addressOrBranchOrMethodEndRegex.Match(
                            Reassembler.InputIL,
                            Reassembler.InputILPos,
                            inputEndPos - Reassembler.InputILPos);

                    if (addressOrBranchOrMethodEndMatch.Success)
                    {
                        if (addressOrBranchOrMethodEndMatch.Groups["MethodEndGroup"].Success)
                        {
                            throw new ReassemblerException("Method end was reached before the specified position",
                                                           this,
                                                           inputEndPos);
                        }
                    }
                    else
                    {
                        // No more code before inputEndPos: copy up to it and switch to the
                        // unbounded search to find the next label.
                        Reassembler.AcceptText(inputEndPos);

                        inputEndPosReached = true;
                        inputEndPos = UNSPECIFIED;

                        continue;
                    }
                }

                int address;

                if (!int.TryParse(addressOrBranchOrMethodEndMatch.Groups["Address"].Value,
                                    NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture,
                                    out address))
                {
                    throw new ReassemblerException("Unable to parse IL instruction address \""
                        + addressOrBranchOrMethodEndMatch.Groups["Address"].Value + "\"",
                                                   this,
                                                   addressOrBranchOrMethodEndMatch.Groups["Address"].Index);
                }

                if (addressOrBranchOrMethodEndMatch.Groups["ILBranchGroup"].Success)
                {
                    // The instruction is branch.
                    _branchInstructionsManager.ProcessBranchInstructionTargetAddress(
                            addressOrBranchOrMethodEndMatch,
                            address,
                            previousUnoffsettedAddress,
                            addressOffset,
                            offsettedAddressToUseForBranchesToFirstInstruction);
                }
                else
                {
                    // The instruction is IL.
                    int addressGroupIndex = addressOrBranchOrMethodEndMatch.Groups["Address"].Index;
                    string addressString = addressOrBranchOrMethodEndMatch.Groups["Address"].Value;

                    int unoffsettedAddress = address;
                    previousUnoffsettedAddress = unoffsettedAddress;

                    int offsettedAddress = unoffsettedAddress + addressOffset;

                    // The first label past inputEndPos is not rewritten here, because the
                    // operation applied next may still change addressOffset.
                    if (inputEndPosReached)
                    {
                        singleAddressToAccept = offsettedAddress;
                        break;
                    }

                    string formattedAddress = offsettedAddress.ToString("x" + ADDRESS_STRING_LENGTH);

                    int addressToUseForBranchesToThisInstruction = offsettedAddress;
                    string addressToUseForBranchesToThisInstructionString = formattedAddress;

                    // For the first label walked, queued branches to it are patched to the
                    // redirect address, when one is given, instead of its own new address.
                    if (firstUnoffsettedAddressInTheRange == UNSPECIFIED)
                    {
                        firstUnoffsettedAddressInTheRange = previousUnoffsettedAddress;

                        if (offsettedAddressToUseForBranchesToFirstInstruction != UNSPECIFIED)
                        {
                            addressToUseForBranchesToThisInstruction = offsettedAddressToUseForBranchesToFirstInstruction;
                            addressToUseForBranchesToThisInstructionString = offsettedAddressToUseForBranchesToFirstInstruction.ToString(
                                "x" + ADDRESS_STRING_LENGTH);
                        }
                    }

                    // Update references to unoffsetted address in branch instruction first.
                    _branchInstructionsManager.UpdateReferencesIfUnoffsettedAddressUsedAsTarget(
                        unoffsettedAddress,
                        addressString,
                        addressToUseForBranchesToThisInstruction,
                        addressToUseForBranchesToThisInstructionString);

                    // Writes the shifted address over the original digits, e.g. 0010 with offset 6
                    // becomes 0016.
                    Reassembler.ReplaceText(addressGroupIndex, ADDRESS_STRING_LENGTH, formattedAddress);
                }
            }

            // No range is added when no label was rewritten, e.g. when the operation sits directly
            // before the next label.
            if (firstUnoffsettedAddressInTheRange != UNSPECIFIED)
            {
                _branchInstructionsManager.AddTargetAddressesRange(
                        firstUnoffsettedAddressInTheRange,
                        previousUnoffsettedAddress,
                        addressOffset,
                        offsettedAddressToUseForBranchesToFirstInstruction);
            }

            return singleAddressToAccept;
        }

        /// <summary>
        /// Keeps branch targets consistent while AcceptCode renumbers labels. Forward branches are
        /// written unchanged, remembered by their original target, and patched in the output once
        /// that target's label is rewritten. Backward branches are resolved at once through
        /// AddressRange entries that map original addresses to new ones.
        /// </summary>
        private class BranchInstructionAddressesManager
        {
            /// <summary>
            /// Branch distances, in new addresses, beyond which a '.s' short branch loses its
            /// suffix.
            /// </summary>
            private const int MAX_FORWARD_OFFSET = 100;
            private const int MAX_BACKWARD_OFFSET = 100;
            private readonly IReassembler _reassembler;

            /// <summary>
            /// Keyed by original target address; each entry lists the forward branches still
            /// pointing at it.
            /// </summary>
            private readonly Dictionary<int, List<ReferenceInfo>> _referenceInfos = new Dictionary<int,
                List<ReferenceInfo>>(10);

            /// <summary>
            /// Ranges of original addresses in ascending order, each with the offset and redirect
            /// in force when it was walked; the last one may be open, ending at int.MaxValue.
            /// </summary>
            private readonly List<AddressRange> _addressRanges = new List<AddressRange>(10);

            public BranchInstructionAddressesManager(IReassembler reassembler)
            {
                _reassembler = reassembler;
            }

            public void Reset()
            {
                _referenceInfos.Clear();
                _addressRanges.Clear();
            }

            /// <summary>
            /// Handles one branch target found by AcceptCode. A forward branch, whose instruction
            /// address is below its target, is written unchanged and queued. Otherwise the target
            /// is mapped now, and '.s' is deleted when the branch's new address exceeds the mapped
            /// target by more than MAX_FORWARD_OFFSET. Example: a branch at 0x80 with offset 0x20
            /// and a target mapped to 0x10 gives 0xA0 - 0x10 = 144 &gt; 100.
            /// </summary>
            public void ProcessBranchInstructionTargetAddress(Match branchInstructionMatch,
                                                              int branchTargetUnoffsettedAddressNumeric,
                                                              int branchInstructionUnoffsettedAddressNumeric,
                                                              int addressOffset,
                                                              int offsettedAddressToUseForBranchesToFirstInstruction)
            {
                int addressGroupIndex = branchInstructionMatch.Groups["Address"].Index;
                string addressString = branchInstructionMatch.Groups["Address"].Value;

                int shortBranchInstructionSuffixPos;

                if (branchInstructionUnoffsettedAddressNumeric < branchTargetUnoffsettedAddressNumeric)
                {
                    shortBranchInstructionSuffixPos = UNSPECIFIED;
                    if (branchInstructionMatch.Groups["Short"].Success)
                    {
                        _reassembler.AcceptText(branchInstructionMatch.Groups["Short"].Index);
                        // Output position of the suffix, so that it can be blanked later without
                        // deleting text.
                        shortBranchInstructionSuffixPos = _reassembler.CurrentOutputPosition;
                    }

                    // Copies the original address to the output unchanged; CurrentOutputPosition
                    // minus four is then where that address text sits.
                    _reassembler.ReplaceText(addressGroupIndex, ADDRESS_STRING_LENGTH, addressString);

                    // The reference has to be updated later.
                    AddReferenceToUnoffsettedTargetAddress(branchTargetUnoffsettedAddressNumeric,
                                                           branchInstructionUnoffsettedAddressNumeric + addressOffset,
                                                           shortBranchInstructionSuffixPos,
                                                           _reassembler.CurrentOutputPosition - ADDRESS_STRING_LENGTH);

                    return;
                }

                int targetAddress = GetOffsettedTargetAddress(branchTargetUnoffsettedAddressNumeric,
                                                              addressOffset,
                                                              offsettedAddressToUseForBranchesToFirstInstruction);

                // Remove .s suffix.
                if ((branchInstructionUnoffsettedAddressNumeric + addressOffset - targetAddress > MAX_FORWARD_OFFSET)
                    && branchInstructionMatch.Groups["Short"].Success)
                {
                    _reassembler.DeleteText(branchInstructionMatch.Groups["Short"].Index,
                                            branchInstructionMatch.Groups["Short"].Length);
                }

                _reassembler.ReplaceText(addressGroupIndex, ADDRESS_STRING_LENGTH,
                                         targetAddress.ToString("x" + ADDRESS_STRING_LENGTH));
            }

            /// <summary>
            /// Queues a forward branch; several branches may share one target.
            /// </summary>
            public void AddReferenceToUnoffsettedTargetAddress(int unoffsettedTargetAddress,
                                                               int branchInstructionOffsettedAddress,
                                                               int shortBranchInstructionSuffixPos,
                                                               int referencePos)
            {
                List<ReferenceInfo> referenceInfos;

                if (!_referenceInfos.TryGetValue(unoffsettedTargetAddress, out referenceInfos))
                {
                    // No reference was added to this unoffsetted address.
                    _referenceInfos[unoffsettedTargetAddress] =
                        referenceInfos = new List<ReferenceInfo>(10);
                }

                referenceInfos.Add(new ReferenceInfo
                {
                    BranchInstructionOffsettedAddress = branchInstructionOffsettedAddress,
                    ReferencePos = referencePos,
                    ShortBranchInstructionSuffixPos = shortBranchInstructionSuffixPos
                });
            }

            /// <summary>
            /// Called for each label AcceptCode rewrites: each queued branch to that original
            /// address gets the new address written over the old one at its recorded output
            /// position. A short branch whose target now lies more than MAX_BACKWARD_OFFSET beyond
            /// it has '.s' replaced by two spaces, so the output length and the other recorded
            /// positions stay the same.
            /// </summary>
            public void UpdateReferencesIfUnoffsettedAddressUsedAsTarget(int unoffsettedTargetAddressNumeric,
                                                                         string unoffsettedTargetAddressString,
                                                                         int offsettedTargetAddressNumeric,
                                                                         string offsettedTargetAddressString)
            {
                List<ReferenceInfo> referenceInfos;

                if (_referenceInfos.TryGetValue(unoffsettedTargetAddressNumeric, out referenceInfos))
                {
                    // This address has to be updated in branch instructions too.
                    foreach (ReferenceInfo referenceInfo in referenceInfos)
                    {
                        // Replace .s suffix.
                        if ((offsettedTargetAddressNumeric - referenceInfo.BranchInstructionOffsettedAddress >
                                MAX_BACKWARD_OFFSET) && (referenceInfo.ShortBranchInstructionSuffixPos != UNSPECIFIED))
                        {
                            _reassembler.ReplaceAtOutputPosition(".s", "  ",
                                                                    referenceInfo.ShortBranchInstructionSuffixPos);
                        }

                        _reassembler.ReplaceAtOutputPosition(unoffsettedTargetAddressString,
                                                                offsettedTargetAddressString,
                                                                referenceInfo.ReferencePos);
                    }
                }
            }

            /// <summary>
            /// Closes the range AcceptCode just walked. A new entry is added unless the last one is
            /// open, which GetOffsettedTargetAddress created during this walk. In that case only
            /// its bounds are set, keeping the offset and redirect it was created with, which are
            /// the ones of this walk.
            /// </summary>
            public void AddTargetAddressesRange(int firstRangeAddress,
                                                int firstAddressAfterRange,
                                                int rangeOffset,
                                                int offsetedAddressToUseForBranchesToFirstInstruction)
            {
                if ((_addressRanges.Count == 0)
                    || (_addressRanges[_addressRanges.Count - 1].FirstAddressAfterRange != int.MaxValue))
                {
                    _addressRanges.Add(new AddressRange
                    {
                        FirstRangeAddress = firstRangeAddress,
                        FirstAddressAfterRange = firstAddressAfterRange,
                        RangeOffset = rangeOffset,
                        OffsettedAddressToUseForBranchesToFirstInstruction =
                            offsetedAddressToUseForBranchesToFirstInstruction
                    });
                }
                else
                {
                    // Range must be reset.
                    _addressRanges[_addressRanges.Count - 1].FirstRangeAddress = firstRangeAddress;
                    _addressRanges[_addressRanges.Count - 1].FirstAddressAfterRange = firstAddressAfterRange;
                }
            }

            /// <summary>
            /// Maps an original backward-branch target to its new address through the first range
            /// whose end lies past it; a target equal to a range's first address goes to that
            /// range's redirect address when one is set. Example: with ranges [0x00,0x10) offset 0
            /// and [0x10,0x30) offset 6 with redirect 0x10, target 0x20 gives 0x26 and target 0x10
            /// gives 0x10. A target beyond all closed ranges lies in the walk in progress, so an
            /// open range with the current offset and redirect is added.
            /// </summary>
            public int GetOffsettedTargetAddress(int unoffsettedTargetAddress,
                                                 int addressOffset,
                                                 int offsettedAddressToUseForBranchesToFirstInstruction)
            {
                int targetAddress = UNSPECIFIED;

                foreach (AddressRange range in _addressRanges)
                {
                    if ((unoffsettedTargetAddress == range.FirstRangeAddress))
                    {
                        if (range.OffsettedAddressToUseForBranchesToFirstInstruction != UNSPECIFIED)
                        {
                            targetAddress = range.OffsettedAddressToUseForBranchesToFirstInstruction;
                            break;
                        }
                    }

                    if (unoffsettedTargetAddress < range.FirstAddressAfterRange)
                    {
                        targetAddress = unoffsettedTargetAddress + range.RangeOffset;
                        break;
                    }
                }

                if (targetAddress == UNSPECIFIED)
                {
                    // Range not found - add and use one
                    AddressRange range = new AddressRange
                    {
                        FirstRangeAddress = _addressRanges.Count > 0
                                                ? _addressRanges[_addressRanges.Count - 1].FirstAddressAfterRange
                                                : 0,
                        FirstAddressAfterRange = int.MaxValue,
                        RangeOffset = addressOffset,
                        OffsettedAddressToUseForBranchesToFirstInstruction = offsettedAddressToUseForBranchesToFirstInstruction
                    };

                    _addressRanges.Add(range);

                    if ((unoffsettedTargetAddress == range.FirstRangeAddress))
                    {
                        if (range.OffsettedAddressToUseForBranchesToFirstInstruction != UNSPECIFIED)
                        {
                            targetAddress = range.OffsettedAddressToUseForBranchesToFirstInstruction;
                        }
                        else
                        {
                            targetAddress = unoffsettedTargetAddress + range.RangeOffset;
                        }
                    }
                    else
                    {
                        targetAddress = unoffsettedTargetAddress + range.RangeOffset;
                    }
                }

                return targetAddress;
            }

            /// <summary>
            /// One queued forward branch: its new address, the output position of its '.s' suffix
            /// or UNSPECIFIED, and the output position of its target address text.
            /// </summary>
            private class ReferenceInfo
            {
                public int BranchInstructionOffsettedAddress
                {
                    get;
                    set;
                }

                public int ShortBranchInstructionSuffixPos
                {
                    get;
                    set;
                }

                public int ReferencePos
                {
                    get;
                    set;
                }
            }

            /// <summary>
            /// Original addresses from FirstRangeAddress up to, but not including,
            /// FirstAddressAfterRange, all shifted by RangeOffset; the redirect, or UNSPECIFIED,
            /// replaces the new address of FirstRangeAddress.
            /// </summary>
            private class AddressRange
            {
                public int FirstRangeAddress
                {
                    get;
                    set;
                }

                public int FirstAddressAfterRange
                {
                    get;
                    set;
                }

                public int RangeOffset
                {
                    get;
                    set;
                }

                public int OffsettedAddressToUseForBranchesToFirstInstruction
                {
                    get;
                    set;
                }
            }
        }
    }
}
