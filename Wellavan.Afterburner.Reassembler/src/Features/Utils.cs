/*
 * Helpers that rewrite matched IL method calls into calls to the runtime's SyncPrimitiveEntries
 * methods. GetSyncPrimitiveEntryMethodCallIL builds a call template that first loads a context
 * string and an options field. ProcessMethodCall fills that template with the original call's
 * arguments, an escaped context string and the options namespace, then queues a ReplaceOperation
 * over the matched text. When asked, ComputeContext builds the context string by walking backwards
 * from the call through earlier instructions. It tracks stack depth with a per-opcode table until
 * it reaches the instructions that pushed one chosen argument, and writes them out as a short
 * source-like expression.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Wellavan.Afterburner.Common.FastRegex;
using Wellavan.Afterburner.Reassembler.Elements;
using Wellavan.Afterburner.Reassembler.Operations;

namespace Wellavan.Afterburner.Reassembler.Features
{
    internal class Utils
    {
        #region Private Constansts

        /// <summary>
        /// Matches the start of an instruction line: indentation, a label made of IL_ and four hex
        /// digits, a colon and two spaces.
        /// </summary>
        private const string REGEX_PREFIX = @"^\s+IL_[\dABCDEFabcdef]{4}:  ";
        /// <summary>
        /// Captures a call's parameter list, up to the first ')', as Arguments and then requires a
        /// CRLF, so the match runs to the end of the line.
        /// </summary>
        private const string REGEX_POSTFIX = @"\((?<Arguments>[^\)]*)\)\r\n";

        /// <summary>
        /// Instructions placed ahead of the runtime call: a string literal for the context, an
        /// AfterburnerEntryContext built from it, and the AfterburnerOptions static field of the
        /// type whose namespace fills _NAMESPACE_PLACEHOLDER_. The text ends at 'call ', so the
        /// return type comes next.
        /// </summary>
        private const string METHOD_CALL_IL_PREFIX =
        @"      IL_0000:  ldstr      ""_CONTEXT_PLACEHOLDER_""
      IL_0005:  newobj     instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerEntryContext::.ctor(string)
      IL_000a:  ldsfld class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_AfterburnerOptions::AfterburnerOptions
      IL_000f:  call ";
        /// <summary>
        /// Sits between the return type and the method name in the generated call.
        /// </summary>
        private const string METHOD_CALL_IL_INFIX = " [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.SyncPrimitiveEntries::";

        /// <summary>
        /// Starts with the arguments placeholder and closes the parameter list with the context and
        /// options types, matching the two values the prefix pushes last. No '(' appears in these
        /// templates, so it must come with the method name passed in.
        /// </summary>
        private const string METHOD_CALL_IL_SUFFIX =
        @"_ARGS_PLACEHOLDER_                      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerEntryContext,
                      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions)
";

        /// <summary>
        /// A comma, a line break and indentation that lines up with the parameter lines of the
        /// suffix.
        /// </summary>
        private const string METHOD_CALL_IL_DELIMITER = @",
                      ";

        /// <summary>
        /// Used with Match(input, beginning, length), where \Z anchors at the end of the searched
        /// range, so it picks the instruction that ends just before that point, with an optional
        /// ldtoken line in front. Call and newobj lines yield the namespace, class, method,
        /// arguments, return type and an instance flag. Other lines yield the opcode's first part,
        /// the text after its first dot as Modifier, and the rest as Operands, so 'ldc.i4.s 10'
        /// gives OpCode ldc, Modifier i4.s and Operands holding 10.
        /// </summary>
        private static readonly Regex contextRegex =
            new Regex(@"(?:IL_[\dABCDEFabcdef]{4}:  ldtoken\s+(?<TokenNamespace>[^\s]+)\.(?<Token>[^\s]+)\s+)?IL_[\dABCDEFabcdef]{4}:  (?:(?:(?<OpCode>call|newobj).+\s+(?<Scope>instance)?\s+(?<Return>[^\s\<]+)(?:\<.+\>)?\s+(?:class\s+)?(?:\[(?<Assembly>[^\]]+)\])?(?<Namespace>[^\s]+)\.(?<Class>[^:]+)::(?<Method>[^\(]+)\((?<Arguments>[^\)]*)\))|(?<OpCode>[^\.\s]+)(?:\.(?<Modifier>[^\s]+))?(?<Operands>.*))\s+\Z"
                      , RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Splits a field operand. The greedy namespace runs to the last dot before '::', so 'int32
        /// NS.Sub.Foo::count' gives namespace NS.Sub, class Foo and field count.
        /// </summary>
        private static readonly Regex fieldRegex =
            new Regex(@".+\s+(?:\[(?<Assembly>[^\]]+)\])?(?<Namespace>[^\s]+)\.(?<Class>[^:]+)::(?<Field>[^\s]+)"
                      , RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Takes the last token that contains no spaces or commas, so a declaration such as '[0]
        /// int32 V_0' gives V_0.
        /// </summary>
        private static readonly Regex localRegex =
            new Regex(@".+\s+(?<Local>[^\s,]+)"
                      , RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Net change in evaluation stack depth for each opcode, keyed by the part before the first
        /// dot; ComputeContext subtracts it while walking backwards. Calls and newobj are listed as
        /// 0 because, when skipped, their counts are adjusted there from the signature. Any opcode
        /// missing from the table ends the walk.
        /// </summary>
        private static readonly Dictionary<string, int> stackTransition = new Dictionary<string, int>
                                                                              {
                                                                                  {"add", -1},
                                                                                  {"and", -1},
                                                                                  {"beq", -2},
                                                                                  {"bge", -2},
                                                                                  {"bgt", -2},
                                                                                  {"ble", -2},
                                                                                  {"blt", -2},
                                                                                  {"bne", -2},
                                                                                  {"box", 0},
                                                                                  {"break", 0},
                                                                                  {"brfalse", -1},
                                                                                  {"brtrue", -1},
                                                                                  {"call", 0},
                                                                                  {"calli", 0},
                                                                                  {"callvirt", 0},
                                                                                  {"castclass", 0},
                                                                                  {"ceq", -1},
                                                                                  {"cgt", -1},
                                                                                  {"ckfinite", 0},
                                                                                  {"clt", -1},
                                                                                  {"constrained", 0},
                                                                                  {"conv", 0},
                                                                                  {"cpblk", -3},
                                                                                  {"cpobj", -2},
                                                                                  {"div", -1},
                                                                                  {"dup", 1},
                                                                                  {"initblk", -3},
                                                                                  {"initobj", -1},
                                                                                  {"isinst", 0},
                                                                                  {"ldarg", 1},
                                                                                  {"ldarga", 1},
                                                                                  {"ldc", 1},
                                                                                  {"ldelem", -1},
                                                                                  {"ldelema", -1},
                                                                                  {"ldfld", 0},
                                                                                  {"ldflda", 0},
                                                                                  {"ldftn", 1},
                                                                                  {"ldind", 0},
                                                                                  {"ldlen", 0},
                                                                                  {"ldloc", 1},
                                                                                  {"ldloca", 1},
                                                                                  {"ldnull", 1},
                                                                                  {"ldobj", 0},
                                                                                  {"ldsfld", 1},
                                                                                  {"ldsflda", 1},
                                                                                  {"ldstr", 1},
                                                                                  {"ldtoken", 1},
                                                                                  {"ldvirtfn", 0},
                                                                                  {"localloc", 0},
                                                                                  {"mkrefany", 0},
                                                                                  {"mul", -1},
                                                                                  {"neg", 0},
                                                                                  {"newarr", 0},
                                                                                  {"newobj", 0},
                                                                                  {"nop", 0},
                                                                                  {"not", 0},
                                                                                  {"or", -1},
                                                                                  {"pop", -1},
                                                                                  {"readonly", 0},
                                                                                  {"refanytype", 0},
                                                                                  {"refanyval", 0},
                                                                                  {"rem", -1},
                                                                                  {"shl", -1},
                                                                                  {"shr", -1},
                                                                                  {"sizeof", 1},
                                                                                  {"starg", -1},
                                                                                  {"stelem", -3},
                                                                                  {"stfld", -2},
                                                                                  {"stind", -2},
                                                                                  {"stloc", -1},
                                                                                  {"stobj", -2},
                                                                                  {"stsfld", -1},
                                                                                  {"sub", -1},
                                                                                  {"unaligned", 0},
                                                                                  {"unbox", 0},
                                                                                  {"volatile", 0},
                                                                                  {"xor", -1}
                                                                              };
        #endregion

        /// <summary>
        /// Only concatenates the pieces; the context, namespace and argument placeholders stay in
        /// the text for ProcessMethodCall to fill.
        /// </summary>
        public static string GetSyncPrimitiveEntryMethodCallIL(string returnType, string methodName)
        {
            return METHOD_CALL_IL_PREFIX + returnType + METHOD_CALL_IL_INFIX + methodName + METHOD_CALL_IL_SUFFIX;
        }

        /// <summary>
        /// Wraps the pattern for a call target so the regex matches a whole instruction line and
        /// captures its Arguments.
        /// </summary>
        public static string GetRegexText(string call)
        {
            return REGEX_PREFIX + call + REGEX_POSTFIX;
        }

        /// <summary>
        /// Replaces a call without computing a context, so the ldstr loads an empty string.
        /// </summary>
        public static int ProcessMethodCall(MethodElement methodElement, FastMatch combinedMatch, Group replaceGroup
                                            , string methodCallIL, int lastInstructionSize
                                            , string afterburnerOptionsNamespace
                                            , bool prepandDelimiter, bool appendDelimiter
                                            , OperationsList newOperations)
        {
            return ProcessMethodCall(methodElement, combinedMatch, replaceGroup
                                     , methodCallIL, lastInstructionSize
                                     , afterburnerOptionsNamespace
                                     , prepandDelimiter, appendDelimiter
                                     , newOperations, false, -1, 0);
        }

        /// <summary>
        /// An argumentsCount of 0 means the count is read from the matched signature alone.
        /// </summary>
        public static int ProcessMethodCall(MethodElement methodElement, FastMatch combinedMatch, Group replaceGroup
                                            , string methodCallIL, int lastInstructionSize
                                            , string afterburnerOptionsNamespace
                                            , bool prepandDelimiter, bool appendDelimiter
                                            , OperationsList newOperations
                                            , bool computeContext, int targetArgumentIndex)
        {
            return ProcessMethodCall(methodElement, combinedMatch, replaceGroup
                                     , methodCallIL, lastInstructionSize
                                     , afterburnerOptionsNamespace
                                     , prepandDelimiter, appendDelimiter
                                     , newOperations, computeContext, targetArgumentIndex, 0);
        }

        /// <summary>
        /// Replaces the text of replaceGroup with the filled call template and returns the end
        /// offset of combinedMatch, where the caller can resume scanning.
        /// </summary>
        public static int ProcessMethodCall(MethodElement methodElement, FastMatch combinedMatch, Group replaceGroup
                                            , string methodCallIL, int lastInstructionSize
                                            , string afterburnerOptionsNamespace
                                            , bool prepandDelimiter, bool appendDelimiter
                                            , OperationsList newOperations
                                            , bool computeContext, int targetArgumentIndex, int argumentsCount)
        {
            // Without an Arguments group the call cannot be rebuilt, so this throws with the match
            // position.
            if (!combinedMatch.Groups["Arguments"].Success)
            {
                throw new ReassemblerException("Cannot find arguments", methodElement, combinedMatch.Index);
            }

            string context = null;
            // A context is computed only when one is asked for and the target index is not
            // negative; otherwise it stays null.
            if (computeContext && targetArgumentIndex >= 0)
            {
                // A positive argumentsCount is used as given. Zero or a negative value is negated
                // and added to the count parsed from the signature, so -1 with 'int32, string'
                // gives 1 + 2 = 3.
                if (argumentsCount <= 0)
                {
                    argumentsCount = -argumentsCount;
                    argumentsCount += GetArgumentsCount(combinedMatch.Groups["Arguments"].Value);
                }
                context = ComputeContext(argumentsCount, targetArgumentIndex, methodElement, combinedMatch.Index);
            }

            // Without a context the literal is empty; otherwise the context is escaped so quotes
            // and line breaks stay inside the IL string.
            string call = methodCallIL.Replace("_CONTEXT_PLACEHOLDER_", context == null ? "" : escapeIlString(context));

            string args;
            // The original arguments are copied with an optional delimiter on either side.
            // Example: 'int32' with only appendDelimiter set gives 'int32' followed by a
            // delimiter, so the context type comes next on its own line.
            if (combinedMatch.Groups["Arguments"].Length > 0)
            {
                args = prepandDelimiter ? METHOD_CALL_IL_DELIMITER : "";
                args += combinedMatch.Groups["Arguments"].Value;
                if (appendDelimiter)
                {
                    args += METHOD_CALL_IL_DELIMITER;
                }
            }
            else if (prepandDelimiter & appendDelimiter)
            {
                // With no original arguments, a single delimiter is kept only when both flags are
                // set, and none otherwise.
                args = METHOD_CALL_IL_DELIMITER;
            }
            else
            {
                args = "";
            }
            call = call.Replace("_ARGS_PLACEHOLDER_", args);

            // With a null namespace the placeholder is left in the text.
            if (afterburnerOptionsNamespace != null)
            {
                call = call.Replace("_NAMESPACE_PLACEHOLDER_", afterburnerOptionsNamespace);
            }

            // Only the range of replaceGroup is replaced, and it can be smaller than
            // combinedMatch.
            newOperations.Add(new ReplaceOperation(replaceGroup.Index, replaceGroup.Length, call, lastInstructionSize, false));

            return combinedMatch.Index + combinedMatch.Length;
        }

        /// <summary>
        /// Counts top-level commas plus one. An empty list gives 0, and "int32, string" gives 2.
        /// Commas nested inside generic types are not counted.
        /// </summary>
        public static int GetArgumentsCount(string arguments)
        {
            int count = 0;
            int genericDepth = 0;

            foreach (char c in arguments)
            {
                if (c == '<')
                {
                    genericDepth++;
                }
                else if (c == '>')
                {
                    genericDepth--;
                }
                else if (c == ',' && genericDepth == 0)
                {
                    count++;
                }
            }

            // A whitespace-only string still counts as one argument, since only an empty string
            // gives 0.
            if (arguments.Length > 0)
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Describes the expression that produced one argument of the call at offset end, in the
        /// form 'MethodName(): expression'. index is the stack depth still to unwind: it starts at
        /// argumentsCount and changes with each earlier instruction's stack effect, and the walk
        /// stops once it reaches targetArgumentIndex.
        /// </summary>
        public static string ComputeContext(int argumentsCount, int targetArgumentIndex, MethodElement methodElement, int end)
        {
            var str = new StringBuilder();

            int index = argumentsCount;
            // True while the walk is still passing the instructions that produced arguments after
            // the target; their effect on depth is counted, but no text is written for them.
            bool onlyReturnValueFromArgs = argumentsCount > targetArgumentIndex;
            int start = end;
            // Set after an ldelem, so that a '[' is placed once the index expression in front of
            // it has been written.
            bool arrayBracketPending = false;

            while (index > targetArgumentIndex)
            {
                // Searches InputIL from the method start up to start, so each pass takes the
                // instruction just before the one from the previous pass.
                Match match = contextRegex.Match(methodElement.Reassembler.InputIL, methodElement.ElementStartPos, start - methodElement.ElementStartPos);
                // Throws when no recognisable instruction is found before start.
                if (!match.Success || !match.Groups["OpCode"].Success)
                {
                    throw new ReassemblerException("Something is fishy", methodElement, methodElement.ElementStartPos);
                }

                int stackDelta;
                // An opcode not in the table ends the walk and keeps whatever text has been built.
                if (!stackTransition.TryGetValue(match.Groups["OpCode"].Value, out stackDelta))
                {
                    break;
                }

                // Checked against index before this instruction's change is applied. Instructions
                // belong to the target argument only once index is down to targetArgumentIndex +
                // 1, and the flag never turns back to true.
                if (onlyReturnValueFromArgs)
                {
                    onlyReturnValueFromArgs = index > targetArgumentIndex + 1;
                }

                // Walking backwards reverses an instruction's effect: a push (+1) lowers index and
                // a pop raises it.
                index -= stackDelta;
                start = match.Index;

                string grouping = null;

                switch (match.Groups["OpCode"].Value)
                {
                    case "call":
                    case "calli":
                    case "callvirt":

                        // A call that directly follows ldtoken is described by the token's name
                        // alone, and this ends the walk.
                        if (match.Groups["Token"].Success)
                        {
                            grouping = match.Groups["Token"].Value;
                            index = targetArgumentIndex;
                        }
                        else if (onlyReturnValueFromArgs)
                        {
                            // A skipped call consumed its parameters, plus one when Scope is
                            // instance and one more for calli or callvirt, and pushed one value
                            // unless it returns void; index grows by the difference. Example: a
                            // static call with parameters 'int32, int32' returning int32 adds 1.
                            int argc = GetArgumentsCount(match.Groups["Arguments"].Value);
                            if (match.Groups["Scope"].Value == "instance")
                            {
                                argc++;
                            }
                            if (match.Groups["OpCode"].Value == "calli" || match.Groups["OpCode"].Value == "callvirt")
                            {
                                argc++;
                            }

                            index += argc;

                            if (match.Groups["Return"].Value != "void")
                            {
                                index--;
                            }
                        }
                        else
                        {
                            // Within the target argument, a call is written as Type.Method(...),
                            // with the type left out when it is the method's own class. The call
                            // ends the walk, so its inputs are not shown.
                            grouping = "";

                            var typeRef = match.Groups["Namespace"].Value + "." + match.Groups["Class"].Value;
                            if (typeRef != methodElement.ClassElement.NamespaceAndNestedClassName)
                            {
                                grouping += typeRef + ".";
                            }
                            grouping += match.Groups["Method"].Value + "(...)";
                            index = targetArgumentIndex;
                            break;
                        }
                        break;
                    case "newobj":
                        // A skipped constructor call consumed its parameters and pushed one
                        // object.
                        if (onlyReturnValueFromArgs)
                        {
                            int argc = GetArgumentsCount(match.Groups["Arguments"].Value);
                            index += argc;
                            index--;
                        }
                        else
                        {
                            // Written as 'new Type', wrapped in parentheses when text already
                            // follows, and it ends the walk; for the method's own class only the
                            // class name is used.
                            grouping = "";
                            if (str.Length > 0)
                            {
                                grouping += "(";
                            }

                            grouping += "new ";

                            var typeRef = match.Groups["Namespace"].Value + "." + match.Groups["Class"].Value;
                            if (typeRef != methodElement.ClassElement.NamespaceAndNestedClassName)
                            {
                                grouping += typeRef;
                            }
                            else
                            {
                                grouping += match.Groups["Class"].Value;
                            }
                            if (str.Length > 0)
                            {
                                grouping += ")";
                            }
                            index = targetArgumentIndex;
                            break;
                        }
                        break;
                    case "ldsfld":
                    case "ldsflda":
                        if (onlyReturnValueFromArgs)
                        {
                            break;
                        }
                        else
                        {
                            // A static field is written as Type.Field, with the type left out when
                            // it is the method's own class.
                            Match m = fieldRegex.Match(match.Groups["Operands"].Value);
                            grouping = "";
                            var typeRef = m.Groups["Namespace"].Value + "." + m.Groups["Class"].Value;
                            if (typeRef != methodElement.ClassElement.NamespaceAndNestedClassName)
                            {
                                grouping += typeRef + ".";
                            }
                            grouping += m.Groups["Field"].Value;
                        }
                        break;
                    case "ldfld":
                    case "ldflda":
                        if (onlyReturnValueFromArgs)
                        {
                            break;
                        }
                        else
                        {
                            // An instance field writes only '.Field'; the object it is read from
                            // comes from earlier instructions, whose text is put in front on later
                            // passes.
                            Match m = fieldRegex.Match(match.Groups["Operands"].Value);
                            grouping = "." + m.Groups["Field"].Value;
                        }
                        break;
                    case "ldarg":
                    case "ldarga":
                        if (onlyReturnValueFromArgs)
                        {
                            break;
                        }
                        else
                        {
                            // The argument number comes from a one-digit suffix, as in ldarg.1, or
                            // otherwise from the operands, as in ldarg.s 3.
                            var arg = match.Groups["Modifier"].Value.Length == 1 && Char.IsDigit(match.Groups["Modifier"].Value[0])
                                          ? match.Groups["Modifier"].Value
                                          : match.Groups["Operands"].Value;
                            string argStr;
                            try
                            {
                                // The number indexes MethodArguments; if parsing or indexing
                                // fails, the raw trimmed text is used instead.
                                argStr = methodElement.MethodArguments[int.Parse(arg)];
                            }
                            catch (Exception)
                            {
                                argStr = arg.Trim();
                            }
                            grouping = "";
                            // 'this' is prefixed with the declaring type when
                            // Afterburner.Common.Utils.GetAncesstorIfCompilerGeneratedNestedClass
                            // maps that type to a different name.
                            if (argStr == "this")
                            {
                                var declaringTypeRef = methodElement.ClassElement.NamespaceAndNestedClassName;
                                var ancestorTypeRef = Afterburner.Common.Utils.GetAncesstorIfCompilerGeneratedNestedClass(declaringTypeRef);
                                if (declaringTypeRef != ancestorTypeRef)
                                {
                                    grouping += declaringTypeRef + ".";
                                }
                                grouping += "this";
                            }
                            else
                            {
                                if (str.Length > 0)
                                {
                                    grouping += "(";
                                }

                                grouping += "argument " + argStr;

                                if (str.Length > 0)
                                {
                                    grouping += ")";
                                }
                            }
                        }
                        break;
                    case "ldelem":
                    case "ldelema":
                        if (onlyReturnValueFromArgs)
                        {
                            break;
                        }
                        else
                        {
                            // An array access is built right to left: ']' first, with the matching
                            // '[' added later.
                            grouping = "]";
                            arrayBracketPending = true;
                        }
                        break;
                    case "ldloc":
                    case "ldloca":
                        if (onlyReturnValueFromArgs)
                        {
                            break;
                        }
                        else
                        {
                            // The local number comes from a one-digit suffix or from the operands.
                            // Its name is read from LocalVariables through localRegex, and the raw
                            // trimmed text is used on any failure.
                            var local = match.Groups["Modifier"].Value.Length == 1 && Char.IsDigit(match.Groups["Modifier"].Value[0])
                                            ? match.Groups["Modifier"].Value
                                            : match.Groups["Operands"].Value;
                            string localStr;
                            try
                            {
                                Match m = localRegex.Match(methodElement.LocalVariables[int.Parse(local)]);
                                localStr = m.Groups["Local"].Value;
                            }
                            catch (Exception)
                            {
                                localStr = local.Trim();
                            }
                            grouping = "";
                            if (str.Length > 0)
                            {
                                grouping += "(";
                            }

                            grouping += "local " + localStr;

                            if (str.Length > 0)
                            {
                                grouping += ")";
                            }
                        }
                        break;
                    case "ldstr":
                        if (onlyReturnValueFromArgs)
                        {
                            break;
                        }
                        else
                        {
                            // The literal is written as it appears in the IL text.
                            grouping = match.Groups["Operands"].Value.Trim();
                        }
                        break;
                    case "ldc":
                        if (onlyReturnValueFromArgs)
                        {
                            break;
                        }
                        else
                        {
                            // The value is the operand if there is one, -1 for an m1 suffix, and
                            // otherwise the last character of the suffix, so ldc.i4.5 gives 5.
                            String operand = match.Groups["Operands"].Value.Trim();
                            if (!string.IsNullOrEmpty(operand))
                            {
                                grouping = operand;
                            }
                            else if (match.Groups["Modifier"].Value.EndsWith("m1"))
                            {
                                grouping = "-1";
                            }
                            else
                            {
                                grouping = match.Groups["Modifier"].Value[match.Groups["Modifier"].Length - 1].ToString();
                            }
                        }
                        break;
                }

                // Each piece is put in front of the text built so far, since instructions are
                // visited from last to first.
                if (grouping != null && !onlyReturnValueFromArgs)
                {
                    str.Insert(0, grouping);

                    if (arrayBracketPending)
                    {
                        // The '[' goes in once a push instruction has been written or the target
                        // depth is reached. Trace for a[i], with locals a and i: ldelem writes
                        // ']', ldloc i gives '(local i)]' and then '[(local i)]', and ldloc a
                        // completes '(local a)[(local i)]'.
                        if (stackDelta == 1 || index == targetArgumentIndex)
                        {
                            str.Insert(0, "[");
                            arrayBracketPending = false;
                        }
                    }
                }
            }

            // The method name and '(): ' are put in front last, giving for example 'M(): (local
            // a)[(local i)]'.
            str.Insert(0, "(): ");
            str.Insert(0, methodElement.MethodName);

            return str.ToString();
        }

        /// <summary>
        /// Example: a text holding a double quote and a CRLF comes out with \" and the four
        /// characters \r\n.
        /// </summary>
        public static string escapeIlString(string text)
        {
            //Ad hoc...
            // Backslashes are escaped first, so those already in the text do not combine with the
            // escaped carriage returns, line feeds and double quotes.
            return new StringBuilder(text).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\"", "\\\"").ToString();
        }
    }
}
