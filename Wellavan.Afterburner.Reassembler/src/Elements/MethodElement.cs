using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Wellavan.Afterburner.Common.FastRegex;
using Wellavan.Afterburner.Reassembler.Operations;
using System.Globalization;

namespace Wellavan.Afterburner.Reassembler.Elements
{
    /// <summary>
    /// This class represents a method IL element.
    /// </summary>
    internal class MethodElement : ElementBase
    {
        /// <summary>
        /// This is the class that this method body belongs to.
        /// </summary>
        public readonly ClassElement ClassElement;

        /// <summary>
        /// If this variable is set to true, then this method is declared as "static".
        /// </summary>
        public readonly bool IsStatic;

        /// <summary>
        /// This variable is the method name as declared in its declaration.
        /// </summary>
        public readonly string MethodName;

        /// <summary>
        /// This variable is the method return value as declared in its declaration.
        /// </summary>
        public readonly string MethodReturnType;

        //These are regular expressions for determining where to insert new IL code.
        /// <summary>
        /// This is the method argument regex - used to determine what arguments this method has.
        /// </summary>
        private static readonly Regex argumentRegex = new Regex(ARGUMENT_REGEX,
                                                         RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// >This regex allows one to find the maxstack IL attribute of a method, if it exists.
        /// </summary>
        private static readonly Regex _methodMaxStackRegex = new Regex("(?<MethodMaxStackGroup>" + Wellavan.Afterburner.Reassembler.Properties.Settings.Default.MethodMaxStackRegex + ")",
                                                                       RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// >This regex allows one to find the locals init IL attribute of a method, if it exists.
        /// </summary>
        private static readonly Regex _methodLocalVariablesRegex = new Regex("(?<MethodLocalVariablesGroup>" + Wellavan.Afterburner.Reassembler.Properties.Settings.Default.MethodLocalVariablesRegex + ")",
                                                                       RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// This regex allows one to find IL addresses in IL blob.
        /// </summary>
        private static readonly Regex _addressRegex = new Regex("(?<ILAddressGroup>" + Wellavan.Afterburner.Reassembler.Properties.Settings.Default.ILAddressRegex + ")",
                                                                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// This regex allows one to find IL branch instructions in IL blob.
        /// </summary>
        private static readonly Regex _branchRegex = new Regex("(?<ILBranchGroup>" + Wellavan.Afterburner.Reassembler.Properties.Settings.Default.ILBranchRegex + ")",
                                                               RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// This regex allows one to find the end of a method in IL blob.
        /// </summary>
        private static readonly Regex _methodEndRegex = new Regex("(?<MethodEndGroup>" + Wellavan.Afterburner.Reassembler.Properties.Settings.Default.MethodEndRegex + ")",
                                                                  RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// This regex allows one to find the return instructions in IL blob.
        /// </summary>
        private static readonly Regex _returnInstructionRegex = new Regex(Wellavan.Afterburner.Reassembler.Properties.Settings.Default.ReturnInstructionRegex,
                                                                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        //This combo regex makes it faster to determine whether the method has maxstack or locals.
        /// <summary>
        /// This is the method's max stack IL attribute regex OR method end regex combo.
        /// </summary>
        private readonly FastComboRegex _methodMaxStackOrMethodEndCombo =
            new FastComboRegex(new List<Regex> { _methodMaxStackRegex, _methodEndRegex }, new List<string> { _methodMaxStackHint, _methodEndHint },
                               10, 100);

        /// <summary>
        /// This is the method's local variables IL attribute regex OR method end regex combo.
        /// </summary>
        private readonly FastComboRegex _methodLocalVariablesOrMethodEndCombo =
            new FastComboRegex(new List<Regex> { _methodLocalVariablesRegex, _methodEndRegex }, new List<string> { _methodLocalVariablesHint, _methodEndHint },
                               10, 100);

        /// <summary>
        /// This is the method's local variable OR first method address regex combo.
        /// </summary>
        private readonly Regex _methodLocalVariableOrFirstAddressCombo =
            new Regex("(?<MethodLocalVariableGroup>" + Wellavan.Afterburner.Reassembler.Properties.Settings.Default.MethodLocalVariableRegex + ")" +
                "|(?<FirstAddressGroup>" + Wellavan.Afterburner.Reassembler.Properties.Settings.Default.FirstAddressRegex + ")",
                      RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// This is the method's IL address OR IL branch instruction combo.
        /// </summary>
        private readonly FastComboRegex _addressOrBranchForILCombo
            = new FastComboRegex(new List<Regex> { _addressRegex, _branchRegex }, new List<string> { _addressHint, _branchHint },
                               10, 100);

        /// <summary>
        /// This is the method's IL address OR IL branch instruction combo for insertions.
        /// </summary>
        private readonly FastComboRegex _addressOrBranchForInsertionsCombo
            = new FastComboRegex(new List<Regex> { _addressRegex, _branchRegex }, new List<string> { _addressHint, _branchHint },
                               10, 100);

        /// <summary>
        /// This is the method's IL address OR IL branch instruction OR method end combo.
        /// </summary>
        private readonly FastComboRegex _addressOrBranchOrMethodEndCombo
            = new FastComboRegex(new List<Regex> { _addressRegex, _branchRegex, _methodEndRegex }, new List<string> { _addressHint, _branchHint, _methodEndHint },
                               10, 100);

        /// <summary>
        /// This is the method's IL address OR IL method end combo.
        /// </summary>
        /// <remarks>IL branch commands don't have to be checked here because GenerateOperations () guarantees that all operations have 
        ///          IL addresses rather then branch locations, and IL address always preceedes branch, so IL Address will
        ///          run out earlier.</remarks>
        private readonly FastComboRegex _addressOrMethodEndCombo
            = new FastComboRegex(new List<Regex> { _addressRegex, _methodEndRegex }, new List<string> { _addressHint, _methodEndHint },
                               10, 100);

        /// <summary>
        /// This is the method's returt instruction regex.
        /// </summary>
        private readonly FastRegex _returnInstructionFastRegex 
            = new FastRegex(_returnInstructionRegex, _methodEndHint, 100, 100);

        /// <summary>
        /// This is the increment by which .maxstack command will be increased.
        /// </summary>
        private int _maxStackIncrement = UNSPECIFIED;

        /// <summary>
        /// This is the position in the IL input blob after the .maxstack IL instruction.
        /// </summary>
        private int _afterMaxStackPos = UNSPECIFIED;

        /// <summary>
        /// List Containing the argument variable names as they appear in the method code itself. This is what is used to determine what 4 arguments to use.
        /// </summary>
        private readonly List<string> arguments  = new List<string>(10);

        /// <summary>
        /// List containing local variable names as they appear in the method IL code. This is what is used to determine what 4 locals to use.
        /// </summary>
        private readonly List<string> _localVariables = new List<string>(10);

        /// <summary>
        /// Start position of this method's .locals.
        /// </summary>
        private int _localVariablesStartPos = UNSPECIFIED;

        /// <summary>
        /// End position of this method's .locals.
        /// </summary>
        private int _localVariablesEndPos = UNSPECIFIED;


        private readonly BranchInstructionAddressesManager _branchInstructionsManager;

        //These must correspond to _methodLocalVariableOrFirstAddressCombo and _methodMaxStackOrMethodEndCombo groups respectively; used for fast matching.
        private const string _methodMaxStackHint = ".maxstack";
        private const string _methodLocalVariablesHint = ".locals";

        //These must correspond to the groups in _addressOrBranchCombo; used for fast matching.
        private const string _addressHint = "IL_", _branchHint = "IL_";
        private const string _methodEndHint = "} // end of method";

        //The following are constant variables that are used for various checks.
        private const int UNSPECIFIED = - 1;
        /// <summary>
        /// Addresses are handled as exactly four hex digits, both when read and when written.
        /// </summary>
        private const int ADDRESS_STRING_LENGTH = 4;
        private const string ARGUMENT_REGEX = "(?:[^,<]|<[^>]*>)+\\s+(?<Argument>[^,]+)";

        /// <summary>
        /// This constructor parses the method header to initialize the method element.
        /// </summary>
        /// <param name="reassembler">Current reassembler.</param>
        /// <param name="elementStartPos">Start position of the method element in the IL input blob.</param>
        /// <param name="classElement">Current method class element.</param>
        /// <param name="isStatic">'True' if the method is static, 'false' otherwise.</param>
        /// <param name="methodName">Method name.</param>
        /// <param name="methodArguments">Method arguments.</param>
        /// <param name="methodReturnType">Marhod's return value type.</param>
        public MethodElement(IReassembler reassembler, int elementStartPos, ClassElement classElement, bool isStatic,
                             string methodName, string methodArguments, string methodReturnType)
            : base (reassembler, elementStartPos)
        {
            ClassElement = classElement;
            IsStatic = isStatic;
            MethodName = methodName;
            ParseArguments(methodArguments);
            MethodReturnType = methodReturnType;
            ParseLocalVariables();
            _branchInstructionsManager = new BranchInstructionAddressesManager(Reassembler);
        }

        /// <summary>
        /// This method returns the method arguments as a list.
        /// </summary>
        public List<string> MethodArguments
        {
            // The returned list is the live list, so changes made by callers take effect directly.
            get
            {
                return arguments;
            }
        }

        /// <summary>
        /// This method allows one to set and obtain .maxstack increment.
        /// </summary>
        public int MaxStackIncrement
        {
            get { return _maxStackIncrement; }
            set 
            {
                // The increment only ever grows and starts at UNSPECIFIED (-1). For example,
                // setting 3 and then 2 leaves it at 3.
                if (value > _maxStackIncrement)
                {
                    _maxStackIncrement = value;
                }
            }
        }

        /// <summary>
        /// This method obtains the names of the local variables.
        /// </summary>
        public List<string> LocalVariables
        {
            get
            {
                return _localVariables;
            }
        }

        /// <summary>
        /// This method applies the specified operations to the IL input blob.
        /// </summary>
        /// <param name="operations">Operations to apply.</param>
        public override void Apply(OperationsList operations)
        {
            if (operations.Count == 0)
            {
                // With no operations, the method text is not touched at all, including .maxstack
                // and .locals.
                return;    //optimization
            }
            int methodStartPos = ElementStartPos;
            try
            {
                // The method header is copied unchanged up to the method's start, so that every
                // edit below lands after it.
                Reassembler.AcceptText(ElementStartPos);
                // The .maxstack edit comes first, because UpdateLocalVariables inserts a missing
                // .locals at _afterMaxStackPos, which this call sets.
                UpdateMaxstackInstruction();
                UpdateLocalVariables();
                // Branch references and address ranges belong to a single method body and must not
                // carry over into the next Apply.
                _branchInstructionsManager.Reset();
                int addressOffset = 0;
                OperationBase prevOp = null;
                int offsetedAddressToUseForBranchesToFirstInstruction;
                int lastOffsettedAddress = UNSPECIFIED;
                foreach (var op in operations)
                {
                    // Operations are expected in ascending position order. Each one is checked
                    // only against its predecessor.
                    if (op.IsOverlapping(prevOp))
                    {
                        throw new ReassemblerException("Overlapping operations are not supported.\r\nOperation1: " + prevOp + "\r\nOperation2: " + op, this, op.TargetPos); 
                    }
                    // When the previous operation became a branch target, branches aimed at the
                    // instruction it precedes are redirected to the last offset address, which is
                    // where that operation's code begins. Otherwise they keep pointing at the
                    // shifted instruction itself.
                    offsetedAddressToUseForBranchesToFirstInstruction = prevOp != null && prevOp.BecomeBranchTarget ? lastOffsettedAddress : UNSPECIFIED;
                    prevOp = op;
                    // The original text up to the operation's target position must be copied and
                    // re-addressed before the operation writes its own text, because output is
                    // produced strictly in input order.
                    lastOffsettedAddress = AcceptCode(op.TargetPos, addressOffset, offsetedAddressToUseForBranchesToFirstInstruction);
                    // The operation adjusts addressOffset by the size it adds or removes, and
                    // every later address in the method is shifted by that amount.
                    op.ApplyTo(this, lastOffsettedAddress, ref addressOffset);
                }
                // The redirect is decided by the last operation, because no later operation exists
                // to claim the instructions that follow it.
                offsetedAddressToUseForBranchesToFirstInstruction = prevOp != null && prevOp.BecomeBranchTarget ? lastOffsettedAddress : UNSPECIFIED;
                // The final pass copies everything after the last operation up to the method end,
                // with the accumulated offset applied.
                AcceptCode(UNSPECIFIED, addressOffset, offsetedAddressToUseForBranchesToFirstInstruction);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are wrapped so they carry this method and its start position.
                throw new ReassemblerException(e, this, methodStartPos); 
            }
        }

        /// <summary>
        /// This method inserts the IL snippet into the IL input blob and fixes up the IL addresses.
        /// </summary>
        /// <param name="input">IL snippet to insert.</param>
        /// <param name="startAddress">Start address of the IL snippet.</param>
        /// <param name="lastInstructionSize">Size of the last instruction in the IL snippet.</param>
        /// <returns>New address offset.</returns>
        public int InsertCode(string input, int startAddress, int lastInstructionSize)
        {
            int startPos = 0;
            _addressOrBranchForInsertionsCombo.Reset();
            try
            {
                int addressOffset = 0;
                while (true)
                {
                    var match = _addressOrBranchForInsertionsCombo.Match(input, startPos, input.Length - startPos);
                    if (!match.Success)
                    {
                        break;
                    }
                    int addressPos = match.Groups["Address"].Index;
                    string addressString = match.Groups["Address"].Value;
                    int address;
                    if (!Int32.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address))
                    {
                        throw new ReassemblerException("Unable to parse IL instruction address \"" + addressString + "\"", this, addressPos);
                    }

                    //Store the address for now, replace with proper address later. This keeps IL valid.
                    if (match.Groups["ILAddressGroup"].Success)
                    {
                        // Only instruction addresses, not branch operands, update addressOffset,
                        // so it ends up holding the snippet's last instruction address.
                        addressOffset = address;
                    }

                    // Snippet addresses are relative to 0 and are moved to startAddress. For
                    // example, with a startAddress of 0x20, IL_0005 becomes IL_0025.
                    address += startAddress;
                    string formattedAddress = address.ToString("x" + ADDRESS_STRING_LENGTH.ToString());
                    Reassembler.AppendText(input.Substring(startPos, addressPos - startPos));
                    Reassembler.AppendText(formattedAddress);
                    // Copying resumes after the four hex digits that were just rewritten.
                    startPos = addressPos + ADDRESS_STRING_LENGTH;
                }
                Reassembler.AppendText(input.Substring(startPos, input.Length - startPos));
                // The snippet's size is its last address plus that instruction's size. For
                // example, a last instruction at IL_0005 with a size of 5 gives 10.
                addressOffset += lastInstructionSize;
                return addressOffset;
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ReassemblerException(e, input, startPos);
            }
        }

        public int DeleteCode(int position, int length)
        {
            try
            {
                Reassembler.DeleteText(position, length);

                var match = _addressOrBranchForILCombo.Match(Reassembler.InputIL, position, length);
                // A deleted span with no instruction address in it does not change any address.
                if (!match.Success)
                {
                    return 0;
                }
                int deletedStartAddress;
                if (!Int32.TryParse(match.Groups["Address"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out deletedStartAddress))
                {
                    throw new ReassemblerException("Unable to parse IL instruction address \"" + match.Groups["Address"].Value + "\"", this, match.Groups["Address"].Index);
                }

                match = _addressOrBranchOrMethodEndCombo.Match(Reassembler.InputIL, position + length);
                if (!match.Success)
                {
                    throw new ReassemblerException("Unable to find the end of the method", this, position + length);
                }
                // If nothing follows the deleted code in the method, no later address needs
                // shifting.
                if (match.Groups["MethodEndGroup"].Success)
                {
                    //this was the last IL address in the method
                    return 0;
                }

                int nextAddress;
                if (!Int32.TryParse(match.Groups["Address"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nextAddress))
                {
                    throw new ReassemblerException("Unable to parse IL instruction address \"" + match.Groups["Address"].Value + "\"", this, match.Groups["Address"].Index);
                }
                // The result is negative and equals the number of address units removed. For
                // example, if the deleted code starts at 0x10 and the next remaining instruction
                // is at 0x18, the result is -8.
                return deletedStartAddress - nextAddress;
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ReassemblerException(e, this, position);
            }
        }

        public int ReplaceCode(string input, int targetPos, int targetLen, int startAddress, int lastInstructionSize)
        {
            // The offsets add up: the snippet's size plus the negative size of the code it
            // replaces. The snippet is written to the output first, and the replaced text is then
            // skipped.
            return InsertCode(input, startAddress, lastInstructionSize) + DeleteCode(targetPos, targetLen);
        }

        public InsertOperation CreateILInsertionAtMethodStart(string ilSnippet, int maxStack, int lastInstructionSize, bool skipIfEmpty = false)
        {
            _addressOrMethodEndCombo.Reset();
            try
            {
                var match = _addressOrMethodEndCombo.Match(Reassembler.InputIL, ElementStartPos);
                if (!match.Success)
                {
                    //method with empty body, shouldn't exist, but just in case
                    throw new ReassemblerException("Method end is not found", this, ElementStartPos);
                }
                int insertionPos;
                if (match.Groups["MethodEndGroup"].Success)
                {
                    // Returning null means no operation is created for this method.
                    if (skipIfEmpty)
                    {
                        return null;
                    }
                    insertionPos = match.Index; //method with empty body
                }
                else if (MethodName != ".ctor" || ClassElement.IsStruct())
                {
                    insertionPos = match.Index + "\r\n".Length;
                }
                else
                {   //it is .ctor
                    // The base type name is escaped, because type names can contain characters
                    // that have meaning in a regular expression.
                    string baseCtorCallRegex = Wellavan.Afterburner.Reassembler.Properties.Settings.Default.BaseCtorCallRegex.Replace("_BASE_TYPE_PLACEHOLDER_", Regex.Escape(ClassElement.BaseType));
                    string ctorCallRegex = ClassElement.PatchClassReference(Wellavan.Afterburner.Reassembler.Properties.Settings.Default.CtorCallRegex);
                    Regex ctorRegex = new Regex("(?<BaseCtorCallGroup>" + baseCtorCallRegex + ")"
                                                + "|(?<CtorCallGroup>" + ctorCallRegex + ")"
                                                + "|(?<MethodEndGroup>" + Wellavan.Afterburner.Reassembler.Properties.Settings.Default.MethodEndRegex + ")",
                                       RegexOptions.Multiline | RegexOptions.ECMAScript);
                    Match ctorMatch = ctorRegex.Match(Reassembler.InputIL, match.Index);

                    if (ctorMatch.Groups["BaseCtorCallGroup"].Success)
                    {
                        insertionPos = ctorMatch.Index + ctorMatch.Length;
                    }
                    else if (ctorMatch.Groups["CtorCallGroup"].Success)
                    {
                        // A constructor that chains to another constructor of the same class gets
                        // no snippet, because the chained constructor receives it. This keeps the
                        // snippet from running twice.
                        return null; //specified ctor was called instead of base ctor
                    }
                    else
                    {
                        throw new ReassemblerException("Base constructor call not found", this, match.Index);
                    }
                }
                // The setter keeps the largest request, so several insertions into one method
                // reserve the stack space of the largest snippet rather than the sum.
                MaxStackIncrement = maxStack;
                return new InsertOperation(insertionPos, PatchILSnippet(ilSnippet, ClassElement.BaseType), lastInstructionSize, true);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ReassemblerException(e, this, ElementStartPos);
            }
        }

        public InsertOperation CreateILInsertionAtMethodEnd(string ilSnippet, int maxStack, int lastInstructionSize, int hintStartPos, string baseType = null)
        {
            _returnInstructionFastRegex.Reset();
            try
            {
                // The search starts at the caller's hint position, so repeated calls can find
                // successive return instructions.
                var match = _returnInstructionFastRegex.Match(Reassembler.InputIL, hintStartPos);
                if (!match.Success)
                {
                    //likely an extern declaration or method with empty body, shouldn't exist, but just in case
                    throw new ReassemblerException("Method return is not found", this, hintStartPos);
                }
                MaxStackIncrement = maxStack;
                return new InsertOperation(match.Index, PatchILSnippet(ilSnippet, baseType), lastInstructionSize, true);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ReassemblerException(e, this, hintStartPos);
            }
        }

        /// <summary>
        /// Returns method element as string.
        /// </summary>
        /// <returns>Method element as string.</returns>
        public override string ToString()
        {
            return "Element={" + base.ToString()
                   + ";ClassElement=" + ClassElement?.ToString()
                   + ";MethodName=" + MethodName
                   + ";MethodArguments=" + MethodArguments?.ToString()
                   + ";MethodReturnType=" + MethodReturnType
                   + ";MaxStackIncrement=" + MaxStackIncrement.ToString()
                   + "}";
        }

        /// <summary>
        /// This method inserts or modifies the .maxstack instruction.
        /// </summary>
        private void UpdateMaxstackInstruction()
        {
            var match = _methodMaxStackOrMethodEndCombo.Match(Reassembler.InputIL, ElementStartPos);
            if (!match.Success)
            {//should never happen since there must at least be the closing brace
                throw new ReassemblerException("Unable to find the end of method", this, ElementStartPos);
            }
            if (match.Groups["MethodMaxStackGroup"].Success)
            {//has .maxstack
                _afterMaxStackPos = match.Index + match.Length;
                // UNSPECIFIED means no insertion requested extra stack space, so the existing
                // value is left as it is.
                if (MaxStackIncrement == UNSPECIFIED)
                {
                    return;
                }
                int currentMaxStack;
                if (!Int32.TryParse(match.Groups["MaxStack"].Value, out currentMaxStack))
                {
                    throw new ReassemblerException("Unable to parse .maxstack instruction \"" + match.Groups["MaxStack"].Value + "\"",
                                                    this,
                                                    match.Groups["MaxStack"].Index);
                }
                // The new value is the declared value plus the increment. For example, .maxstack 2
                // with an increment of 3 becomes .maxstack 5.
                currentMaxStack += MaxStackIncrement;
                Reassembler.ReplaceText(match.Groups["MaxStack"].Index, match.Groups["MaxStack"].Length, currentMaxStack.ToString());
            }
            else
            {//doesn't have .maxstack
                // With no .maxstack, the position used for inserting .locals is the match position
                // itself, which is the method end.
                _afterMaxStackPos = match.Index;
                if (MaxStackIncrement == UNSPECIFIED)
                {
                    return;
                }
                // A method without .maxstack gets one equal to the increment alone.
                string maxStackInstruction = _methodMaxStackHint + " " + MaxStackIncrement.ToString() + "\r\n";
                Reassembler.InsertText(match.Index, maxStackInstruction);
            }
        }

        /// <summary>
        /// This method parses arguments out of the method arguments string.
        /// </summary>
        /// <param name="methodArguments">This is the method arguments string.</param>
        private void ParseArguments(string methodArguments)
        {
            if (!IsStatic)
            { //Non-static methods has one implicit argument - 'this'... no matter what it says.
                arguments.Add("this");
            }
            // Each match is one declared argument. An empty argument string adds none.
            for (Match match = argumentRegex.Match(methodArguments); match.Success; match = match.NextMatch())
            {
                arguments.Add(match.Groups["Argument"].Value);
            }
        }

        /// <summary>
        /// This method parses local variables out of the method IL blob.
        /// </summary>
        private void ParseLocalVariables()
        {
            var localsMatch = _methodLocalVariablesOrMethodEndCombo.Match(Reassembler.InputIL, ElementStartPos);
            if (!localsMatch.Success)
            {//should never happen if method is valid since there must at least be the closing brace
                throw new ReassemblerException("Unable to find the end of method", this, ElementStartPos);
            }
            if (localsMatch.Groups["MethodLocalVariablesGroup"].Success)
            {
                // The recorded span covers only the variable list inside .locals, so it can be
                // replaced wholesale.
                _localVariablesStartPos = localsMatch.Index + localsMatch.Length;
                _localVariablesEndPos = _localVariablesStartPos;
                for (int pos = _localVariablesEndPos;;)
                {
                    Match match = _methodLocalVariableOrFirstAddressCombo.Match(Reassembler.InputIL, pos);
                    if (!match.Success)
                    {//should never happen if method is valid since there must be at least the first address and the closing brace
                        throw new ReassemblerException("Unable to find the first address", this, _localVariablesEndPos);
                    }
                    if (match.Groups["FirstAddressGroup"].Success)
                    {   //no more local variables
                        break;
                    }
                    _localVariablesEndPos = match.Groups["Variable"].Index + match.Groups["Variable"].Length;
                    _localVariables.Add(match.Groups["Variable"].Value);
                    // A ')' right after a variable closes the .locals list. This catches the last
                    // variable before the first-address pattern would.
                    if (Reassembler.InputIL[_localVariablesEndPos] == ')')
                    {   //no more local variables
                        break;
                    }
                    // The search continues right after the previous variable's match.
                    pos = match.Index + match.Length;
                }
            }
        }

        /// <summary>
        /// This method inserts or modifies the .locals instruction.
        /// </summary>
        private void UpdateLocalVariables()
        {
            // An empty list with no .locals directive means nothing needs writing. An empty list
            // that still has a .locals directive cannot be expressed and is rejected.
            if (LocalVariables.Count == 0)
            {
                if (_localVariablesStartPos != UNSPECIFIED)
                {
                    // Removing every local variable is not supported and is rejected here.
                    throw new NotSupportedException("All locals were deleted");
                }
                else
                {
                    return;
                }
            }

            StringBuilder generatedLocalsText = new StringBuilder(LocalVariables.Count * 200);
            int varIndex = 0;
            foreach (string variable in LocalVariables)
            {
                // Variables are renumbered from 0 in list order. This keeps the indices consistent
                // when entries are added to or removed from LocalVariables.
                generatedLocalsText.Append("[" + varIndex.ToString() + "] " + variable);
                varIndex++;
                if (varIndex < LocalVariables.Count)
                {
                    generatedLocalsText.Append(",\r\n");
                }
            }

            if (_localVariablesStartPos == UNSPECIFIED)
            {   //insert _locals
                //please note that this must be inserted after everything else was, so that the position doesn't
                //screw up. This means that .maxstack must be set beforehand.
                Reassembler.InsertText(_afterMaxStackPos, _methodLocalVariablesHint + " init (" + generatedLocalsText + ")\r\n");
            }
            else
            {   //replace _locals
                Reassembler.ReplaceText(_localVariablesStartPos, _localVariablesEndPos - _localVariablesStartPos, generatedLocalsText.ToString());
            }
        }

        private string PatchILSnippet(string ilSnippet, string baseType)
        {
            string patchedSnippet = ClassElement.PatchClassReference(ilSnippet);
            // Occurrences of the method-name placeholder in a snippet are replaced with this
            // method's name.
            patchedSnippet = patchedSnippet.Replace("_METHOD_NAME_PLACEHOLDER_", MethodName);
            return patchedSnippet;
        }

        /// <summary>
        /// This method inserts the current IL code since last insertion upto the target ='inputEndPos'.
        /// </summary>
        /// <param name="inputEndPos">Input blob end position - 1 to stop when reached.</param>
        /// <param name="addressOffset">Address offset to fix up the IL addresses in the insertion operation if any.</param>
        /// <param name="offsettedAddressToUseForBranchesToFirstInstruction">If this is not UNSPECIFIED, the branch instructions targeting this method 
        /// are redirected to the specified offsetted address.</param>
        private int AcceptCode(int inputEndPos, int addressOffset, int offsettedAddressToUseForBranchesToFirstInstruction)
        {
            int lastOffsettedAddress = UNSPECIFIED;
            bool inputEndPosReached = false;
            int previousUnoffsettedAddress = UNSPECIFIED;
            int firstUnoffsettedAddressInTheRange = UNSPECIFIED; //this is used to determine at which address the range starts
            while (true)
            {
                FastMatch match;
                if (inputEndPos == UNSPECIFIED)
                {
                    match = _addressOrBranchOrMethodEndCombo.Match(Reassembler.InputIL, Reassembler.InputILPos);
                    if (!match.Success)
                    {
                        //should never happen if method is valid since there must at least be ending brace
                        throw new ReassemblerException("Unable to find the end of method", this, Reassembler.InputILPos);
                    }
                    if (match.Groups["MethodEndGroup"].Success)
                    {
                        // At the method end, the returned address is one past the last address
                        // written. If no address was met it goes from -1 to 0.
                        lastOffsettedAddress++;
                        break;
                    }
                }
                else
                {
                    match = _addressOrBranchOrMethodEndCombo.Match(Reassembler.InputIL, Reassembler.InputILPos, inputEndPos - Reassembler.InputILPos);
                    if (match.Success && match.Groups["MethodEndGroup"].Success)
                    {
                        throw new ReassemblerException("Method end was reached before the specified position", this, inputEndPos);
                    }
                    if (!match.Success)
                    {
                        // Once the end position is reached, the scan continues so that the next
                        // instruction's offset address can be learned. That address is not
                        // rewritten, because the operation comes first.
                        Reassembler.AcceptText(inputEndPos);
                        inputEndPosReached = true;
                        inputEndPos = UNSPECIFIED; //no longer search for input end position
                        continue;
                    }
                }

                int address;
                if (!Int32.TryParse(match.Groups["Address"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address))
                {
                    throw new ReassemblerException("Unable to parse IL instruction address \"" + match.Groups["Address"].Value + "\"", this, match.Groups["Address"].Index);
                }

                // A branch operand is a reference, not an instruction start, so it neither ends
                // nor extends the range.
                if (match.Groups["ILBranchGroup"].Success) //this doesn't count for lastOffsettedAddress
                {
                    _branchInstructionsManager.ProcessBranchInstructionTargetAddress(match, address, previousUnoffsettedAddress, addressOffset, offsettedAddressToUseForBranchesToFirstInstruction);
                }
                else
                {
                    int addressPos = match.Groups["Address"].Index;
                    string addressString = match.Groups["Address"].Value;
                    int currentUnoffsettedAddress = address;
                    // The last instruction address seen becomes the range's end, and branches to
                    // it use the range offset.
                    previousUnoffsettedAddress = currentUnoffsettedAddress;
                    int newAddress = currentUnoffsettedAddress + addressOffset;
                    lastOffsettedAddress = newAddress;
                    // The first address after the end position is only read and its offset address
                    // returned. Its text is handled by the next call.
                    if (inputEndPosReached) //the input end position was accepted and this is the first address after it
                    {
                        break;
                    }
                    
                    string formattedAddress = newAddress.ToString("x" + ADDRESS_STRING_LENGTH.ToString());
                    int addressToUseForBranchesToThisInstruction = newAddress;
                    string addressToUseForBranchesToThisInstructionString = formattedAddress;

                    // Only the first instruction of this pass may be redirected to the operation's
                    // address. Later instructions keep their plain offset address.
                    if (firstUnoffsettedAddressInTheRange == UNSPECIFIED) //use this to detect the start of the range
                    {
                        firstUnoffsettedAddressInTheRange = previousUnoffsettedAddress;
                        if (offsettedAddressToUseForBranchesToFirstInstruction != UNSPECIFIED)
                        {
                            addressToUseForBranchesToThisInstruction = offsettedAddressToUseForBranchesToFirstInstruction;
                            addressToUseForBranchesToThisInstructionString = offsettedAddressToUseForBranchesToFirstInstruction.ToString("x" + ADDRESS_STRING_LENGTH.ToString());
                        }
                    }
                    // Forward branches recorded earlier that target this instruction are patched
                    // now that its final address is known.
                    _branchInstructionsManager.UpdateReferencesIfUnoffsettedAddressUsedAsTarget(currentUnoffsettedAddress, addressString, addressToUseForBranchesToThisInstruction, addressToUseForBranchesToThisInstructionString);
                    Reassembler.ReplaceText(addressPos, ADDRESS_STRING_LENGTH, formattedAddress);
                }
            }

            if (firstUnoffsettedAddressInTheRange != UNSPECIFIED)
            {
                // The range covers the addresses copied in this pass with a single offset. Later
                // backward branches resolve their targets through it.
                _branchInstructionsManager.AddTargetAddressesRange(firstUnoffsettedAddressInTheRange, previousUnoffsettedAddress, addressOffset, offsettedAddressToUseForBranchesToFirstInstruction);
            }
            
            return lastOffsettedAddress;
        }

        #region BranchInstructionAddressesManager
        /// <summary>
        /// This class is necessary because branch instructions are sometimes ambiguous (have an address rather then an instruction location). 
        /// It detects a location by matching the target address. References to address ranges are handled by a separate list.
        /// If branch instructions are short type and the address they point to is unavailable, they are replaced with long branch instructions.
        /// </summary>
        private class BranchInstructionAddressesManager
        {
            /// <summary>
            /// These limits are kept below the signed-byte range of short branches, which leaves
            /// margin for text added later.
            /// </summary>
            private const int MAX_FORWARD_OFFSET = 100;
            private const int MAX_BACKWARD_OFFSET = 100;

            private readonly IReassembler _reassembler;

            /// <summary>
            /// The keys here are unoffsetted target addresses.
            /// </summary>
            private readonly Dictionary<int, List<ReferenceInfo>> _referenceInfos = new Dictionary<int, List<ReferenceInfo>>(10);

            private class ReferenceInfo
            {
                public int BranchInstructionOffsettedAddress { get; set; }
                public int ShortBranchInstructionSuffixPos { get; set; }
                public int ReferencePos { get; set; }
            }

            /// <summary>
            /// This class defines an address range, the following conditions must be followed: FirstRangeAddress &lt; FirstAddressAfterRange, 
            /// RangeOffset = FirstInCode - Unoffset, where FirstInCode is address of the new type as it would in the manually created code
            /// and Unoffset is the address of the corresponding type after splitting up.
            /// </summary>
            class AddressRange
            {
                public int FirstRangeAddress { get; set; }
                public int FirstAddressAfterRange { get; set; }
                public int RangeOffset { get; set; }
                public int OffsettedAddressToUseForBranchesToFirstInstruction { get; set; }
            }

            /// <summary>
            /// This list is necessary for problems such as e.g. switch(b == key) { case 1: goto default; }, but only
            /// one IL instruction corresponds to the case 1 and the default: this is the first instruction that follows them. 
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
            /// This method is the only thing that needs to be called to update branch instructions.
            /// It checks whether a branch instruction has happened before or after the branch location (by number), verifies that branch location can indeed be target by this branch instruction
            /// and takes appropriate action: e.g. if branch instruction happened before a target, it adds a reference to the references list, otherwise replaces the address with correct address.
            /// </summary>
            /// <param name="branchInstructionMatch">This is the match resulting from the attempt to combine _addressRegex and _branchRegex - this is where new IL code was inserted. _addressHint and _branchHint are used as prehints for faster matching.</param>
            /// <param name="branchTargetUnoffsettedAddressNumeric">This is the unoffsetted current position of branch target instruction, in numeric terms.</param>
            /// <param name="branchInstructionUnoffsettedAddressNumeric">This is the unoffsetted current position of branch instruction, in numeric terms.</param>
            /// <param name="addressOffset">This is the address offset caused by IL insertions, etc.</param>
            /// <param name="offsettedAddressToUseForBranchesToFirstInstruction">This is set in the special case where a branch points to an operation at a method start. Since operations
            /// reside after the replaced code, it is necessary to specifiy which address to use differently.</param>
            public void ProcessBranchInstructionTargetAddress(FastMatch branchInstructionMatch, int branchTargetUnoffsettedAddressNumeric, int branchInstructionUnoffsettedAddressNumeric, int addressOffset, int offsettedAddressToUseForBranchesToFirstInstruction)
            {
                int addressPos = branchInstructionMatch.Groups["Address"].Index;
                string addressString = branchInstructionMatch.Groups["Address"].Value;
                int shortBranchInstructionSuffixPos;

                // A forward branch points at an address that has not been reached yet, so its
                // final offset is unknown. The old address is written for now, and its output
                // position is recorded so it can be patched once the target is met.
                if (branchInstructionUnoffsettedAddressNumeric < branchTargetUnoffsettedAddressNumeric)
                {                   
                    shortBranchInstructionSuffixPos = UNSPECIFIED;
                    if (branchInstructionMatch.Groups["Short"].Success) 
                    {
                        // Accepting text up to the ".s" group makes the current output position
                        // point at the short-branch suffix. That position lets the suffix be
                        // widened later without searching for it again.
                        _reassembler.AcceptText(branchInstructionMatch.Groups["Short"].Index);
                        shortBranchInstructionSuffixPos = _reassembler.CurrentOutputPosition;
                    }
          
                    _reassembler.ReplaceText(addressPos, ADDRESS_STRING_LENGTH, addressString);
                    // After the ReplaceText call, the address string is the last thing written, so
                    // its output position is the current output position minus the four address
                    // characters. The branch's own address is stored already offset, so the
                    // forward distance can be measured later against the offset target.
                    AddReferenceToUnoffsettedTargetAddress(branchTargetUnoffsettedAddressNumeric, branchInstructionUnoffsettedAddressNumeric + addressOffset, shortBranchInstructionSuffixPos, _reassembler.CurrentOutputPosition - ADDRESS_STRING_LENGTH);
                }
                else
                {
                    // A backward or self branch resolves its target through the address ranges
                    // recorded so far. Any address not covered by them is treated as belonging to
                    // the range still being processed.
                    int targetAddress = GetOffsettedTargetAddress(branchTargetUnoffsettedAddressNumeric, addressOffset, offsettedAddressToUseForBranchesToFirstInstruction); 
                    // A backward target is already known, so the distance can be checked at once.
                    // For example, a branch at offset address 0x200 targeting 0x150 is 0xB0 (176)
                    // back, which is more than 100, so the ".s" is dropped and the branch becomes
                    // long.
                    if (branchInstructionUnoffsettedAddressNumeric + addressOffset - targetAddress > MAX_BACKWARD_OFFSET)
                    {
                        if (branchInstructionMatch.Groups["Short"].Success)
                        {
                            _reassembler.DeleteText(branchInstructionMatch.Groups["Short"].Index, branchInstructionMatch.Groups["Short"].Length);
                        }
                    }
           
                    _reassembler.ReplaceText(addressPos, ADDRESS_STRING_LENGTH, targetAddress.ToString("x" + ADDRESS_STRING_LENGTH.ToString()));
                }    
            }

            /// <summary>
            /// This method adds a reference to an unoffsetted target address.
            /// </summary>
            /// <param name="unoffsettedTargetAddress">Future target address of the branch.</param>
            /// <param name="branchInstructionOffsettedAddress">Address of the branch instruction after offetting.</param>
            /// <param name="shortBranchInstructionSuffixPos">Position of ".s" on the output - used to replace short branches with global branches, set to -1 if the branch is known to be long branch.</param>
            /// <param name="referencePos">Position of the 2-byte reference on the output - to update upon unoffsetted address resolution.</param>
            public void AddReferenceToUnoffsettedTargetAddress(int unoffsettedTargetAddress, int branchInstructionOffsettedAddress, int shortBranchInstructionSuffixPos, int referencePos)
            {
                List<ReferenceInfo> references;
                if (!_referenceInfos.TryGetValue(unoffsettedTargetAddress, out references))
                {
                    _referenceInfos[unoffsettedTargetAddress] = references = new List<ReferenceInfo>(10);
                }
                references.Add(new ReferenceInfo() {  BranchInstructionOffsettedAddress = branchInstructionOffsettedAddress, ReferencePos = referencePos, ShortBranchInstructionSuffixPos = shortBranchInstructionSuffixPos });
            }

            /// <summary>
            /// This method fixes the branch instruction address in case if they were written on the output when the target was unknown.
            /// Call this every time a branch target is written, it performs adequate actions when necessary.
            /// </summary>
            /// <param name="unoffsettedTargetAddressNumeric">Current unoffsetted target address in the input blob.</param>
            /// <param name="unoffsettedTargetAddressString">This is the string that will be written in the output.</param>
            /// <param name="offsettedTargetAddressNumeric">Offsetted target address that is used in the output.</param>
            /// <param name="offsettedTargetAddressString">This string will be used to replace unoffsetted references in the branch instructions already written on the output (if its numeric value matches unoffsettedTargetAddressNumeric).</param>
            public void UpdateReferencesIfUnoffsettedAddressUsedAsTarget(int unoffsettedTargetAddressNumeric, string unoffsettedTargetAddressString, int offsettedTargetAddressNumeric, string offsettedTargetAddressString)
            {            
                List<ReferenceInfo> references;
                if (_referenceInfos.TryGetValue(unoffsettedTargetAddressNumeric, out references))
                {
                    foreach (var reference in references)
                    {
                        // The ".s" suffix is overwritten with two spaces rather than deleted, so
                        // the output keeps its length and every other recorded output position
                        // stays valid. For example, a branch at offset address 0x40 whose target
                        // ends up at 0xB0 is 112 away, which is more than 100, so it becomes a
                        // long branch.
                        if (offsettedTargetAddressNumeric - reference.BranchInstructionOffsettedAddress > MAX_FORWARD_OFFSET && reference.ShortBranchInstructionSuffixPos != UNSPECIFIED)
                        {   //short branch can't fit - replace with long branch
                            _reassembler.ReplaceAtOutputPosition(".s", "  ", reference.ShortBranchInstructionSuffixPos);
                        }
                        _reassembler.ReplaceAtOutputPosition(unoffsettedTargetAddressString, offsettedTargetAddressString, reference.ReferencePos);
                    }
                }
            }

            /// <summary>
            /// This method allows one to declare an address range that is different.
            /// </summary>
            public void AddTargetAddressesRange(int firstRangeAddress, int firstAddressAfterRange, /*the following 2 determine where branches to the first address will go*/ int rangeOffset, int offsetedAddressToUseForBranchesToFirstInstruction) //we should always supply them since this information may be used if a different position starts the same range
            {
                // A final range is only ever left open-ended, with an end of int.MaxValue, by
                // GetOffsettedTargetAddress. When the range being closed is that open one, its
                // bounds are filled in instead of adding a second range that would overlap it.
                if (_addressRanges.Count == 0 || _addressRanges[_addressRanges.Count - 1].FirstAddressAfterRange != int.MaxValue)
                {
                    _addressRanges.Add(new AddressRange() { FirstRangeAddress = firstRangeAddress, FirstAddressAfterRange = firstAddressAfterRange, RangeOffset = rangeOffset, OffsettedAddressToUseForBranchesToFirstInstruction = offsetedAddressToUseForBranchesToFirstInstruction });
                }

                else //this is the case of a single address range that happened when the range started
                {   //but then the address turned out to be the last address
                    _addressRanges[_addressRanges.Count - 1].FirstRangeAddress = firstRangeAddress;
                    _addressRanges[_addressRanges.Count - 1].FirstAddressAfterRange = firstAddressAfterRange;
                }               
            }

            /// <summary>
            /// This method gets the offset adjusted address for an unoffsettedTargetAddress. If the address wasn't processed yet (wasn't met yet) it is supposed to be the last one - so it adds a new range (and sets its end to infinity) that starts at the last
            /// (in this.AddressRanges term) element.
            /// </summary>
            /// <param name="unoffsettedTargetAddress">Unoffsetted target address to fix.</param>
            /// <param name="addressOffset">This parameter is used only in the case of final (not processed) address range when it is necessary to add it..</param>
            /// <param name="offsettedAddressToUseForBranchesToFirstInstruction">This parameter is used only in the case of final (not processed) address range when it is necessary to add it, and only if the range is actually a single address range.</param>
            /// <returns>The offsetted address.</returns>
            public int GetOffsettedTargetAddress(int unoffsettedTargetAddress, int addressOffset, int offsettedAddressToUseForBranchesToFirstInstruction)
            {   
                int targetAddress = UNSPECIFIED;
                // Ranges are appended in ascending address order, so the first range whose end
                // lies above the address is the one that contains it.
                foreach (var addressRange in _addressRanges)
                {
                    // A branch to the very first address of a range goes to the address chosen for
                    // branches to the first instruction, for example the start of a snippet
                    // inserted before it, rather than to its own offset address.
                    if (unoffsettedTargetAddress == addressRange.FirstRangeAddress && addressRange.OffsettedAddressToUseForBranchesToFirstInstruction != UNSPECIFIED)
                    {
                        targetAddress = addressRange.OffsettedAddressToUseForBranchesToFirstInstruction;
                        break;
                    }
                    if (unoffsettedTargetAddress < addressRange.FirstAddressAfterRange)
                    {
                        targetAddress = unoffsettedTargetAddress + addressRange.RangeOffset;
                        break;
                    }
                }
                if (targetAddress == UNSPECIFIED) //the above loop didn't succeed - the address was not met yet - so it must be the last one
                {           
                    // An address not yet covered by any range belongs to the range now in
                    // progress. That range starts where the previous one ended, or at 0 when there
                    // is none, and stays open until AddTargetAddressesRange closes it.
                    AddressRange addressRange = new AddressRange() { FirstRangeAddress = _addressRanges.Count > 0 ? _addressRanges[_addressRanges.Count - 1].FirstAddressAfterRange : 0, FirstAddressAfterRange = int.MaxValue, RangeOffset = addressOffset, OffsettedAddressToUseForBranchesToFirstInstruction = offsettedAddressToUseForBranchesToFirstInstruction };
                    _addressRanges.Add(addressRange);
                    if (unoffsettedTargetAddress == addressRange.FirstRangeAddress && addressRange.OffsettedAddressToUseForBranchesToFirstInstruction != UNSPECIFIED) //another range may already start with this address, but we do this after all addresses ranges were defined, so it isn't possible in this case
                    {
                        targetAddress = addressRange.OffsettedAddressToUseForBranchesToFirstInstruction;
                    }
                    else  //other address range starts somewhere further, this is the only possible case here, because ranges are defined after branches that refer to them have been treated
                    {
                        targetAddress = unoffsettedTargetAddress + addressRange.RangeOffset;
                    }
                }
              
                return targetAddress;
            }
        }
        #endregion
    }
}
