/*
 * Models one type of the IL being reassembled and produces the text used to refer to it from
 * inserted IL. The constructor builds the nested name from the enclosing contexts. For generic
 * types it also turns the declared type parameter list into a reference list such as <!T,!U>.
 * PatchClassReference then fills two placeholders in an IL snippet with these values, adding a
 * valuetype or class prefix only when the type is generic.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Wellavan.Afterburner.Lib.Elements
{
    /// <summary>
    /// Represents a single .NET class element (class, enum, interface, struct)
    /// </summary>
    internal class ClassElement : ElementBase
    {
        /// <summary>
        /// Base type text that IsStruct compares against to treat the type as a value type.
        /// </summary>
        private const string STRUCT = "[mscorlib]System.ValueType";

        /// <summary>
        /// Full class name with namespaces
        /// </summary>
        public readonly string FullClassName;
        public readonly string ClassName;
        public readonly string GenericTypeArgsRefs;
        private readonly List<string> _fields = new List<string>(10);

        public ClassElement(IReassembler reassembler, int elementStartPos, IEnumerable<ClassElementReassemblerContext> ancestorClasses, string className, string genericTypeArgs)
            :
            base(reassembler, elementStartPos)
        {
            StringBuilder fullClassNameBuilder = new StringBuilder(200);

            foreach (ClassElementReassemblerContext ctx in ancestorClasses)
            {
                // Enclosing types are joined with '/' in enumeration order, so ancestors Outer
                // then Mid and class Inner give Outer/Mid/Inner.
                fullClassNameBuilder.Append(ctx.ClassElement.ClassName).Append("/");
            }

            FullClassName = fullClassNameBuilder + className;
            ClassName = className;
            // Empty for non-generic types, which also makes PatchClassReference use the bare name.
            GenericTypeArgsRefs = !string.IsNullOrEmpty(genericTypeArgs) ? GetGenericTypeArgsRefs(genericTypeArgs) : string.Empty;
        }

        public List<string> Fields
        {
            get { return _fields; }
        }

        /// <summary>
        /// Reads fields of the class
        /// </summary>
        public void ReadFields()
        {
        }

        /// <summary>
        /// Updates fields of the class
        /// </summary>
        public void UpdateFields()
        {
        }

        public string PatchClassReference(string ilSnippet, string baseType)
        {
            string reference;

            // Non-generic types are referenced by bare name; generic ones need the valuetype or
            // class keyword, chosen from the base type.
            if (string.IsNullOrEmpty(GenericTypeArgsRefs))
            {
                reference = FullClassName;
            }
            else if (IsStruct(baseType))
            {
                reference = "valuetype " + FullClassName;
            }
            else
            {
                reference = "class " + FullClassName;
            }

            string newInstructions = ilSnippet.Replace("_CLASS_REFERENCE_PLACEHOLDER_", reference);

            // For non-generic types this simply removes the placeholder, since GenericTypeArgsRefs
            // is empty.
            newInstructions = newInstructions.Replace("_GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_", GenericTypeArgsRefs);

            return newInstructions;
        }

        public static bool IsStruct(string baseType)
        {
            return baseType == STRUCT;
        }

        public override string ToString()
        {
            return "ClassElement={" + base.ToString() + ";" +
                "FullClassName=" + FullClassName +
                ";GenericTypeArgsRefs=" + GenericTypeArgsRefs +
                "}";
        }

        private enum GenericTypeArgsState
        {
            TypeArgName,
            Parentheses,
            Skip
        }

        /// <summary>
        /// Walks the list backwards from the last character before '&gt;'. It collects each name
        /// (letters and digits only) in reverse, skips parenthesised constraint text, and emits
        /// "!," at each comma, then reverses the builder. Example "&lt;T,U&gt;": reads U, hits ','
        /// and appends "!,", reads T, giving "&gt;U!,T", then "&gt;U!,T!&lt;", reversed to
        /// "&lt;!T,!U&gt;".
        /// </summary>
        private static string GetGenericTypeArgsRefs(string genericTypeArgs)
        {
            GenericTypeArgsState state = GenericTypeArgsState.TypeArgName;
            int parentheses = 0;
            StringBuilder sb = new StringBuilder(">");

            // The list must start with '<' and end with '>', or the type is rejected.
            if (genericTypeArgs[0] != '<' || genericTypeArgs[genericTypeArgs.Length - 1] != '>')
            {
                throw new ReassemblerException("Badly formatted generic type arguments", genericTypeArgs, 0);
            }

            int n = genericTypeArgs.Length - 2;

            // Index 0 holds the '<' and is never read.
            while (n > 0)
            {
                switch (state)
                {
                    case GenericTypeArgsState.TypeArgName:
                        if (char.IsLetterOrDigit(genericTypeArgs[n]))
                        {
                            sb.Append(genericTypeArgs[n]);
                        }
                        else
                        {
                            state = GenericTypeArgsState.Skip;
                            // The index is not decremented, so the character that ended the name
                            // is examined again in the Skip state, where a comma or ')' still
                            // takes effect.
                            continue; // special case - we'll eat our own tail
                        }

                        break;
                    case GenericTypeArgsState.Parentheses:
                        // Reading backwards, ')' opens a group and '(' closes it; the counter lets
                        // nested groups be skipped as one, returning to Skip when it reaches zero.
                        if (genericTypeArgs[n] == ')')
                        {
                            ++parentheses;
                        }
                        else if (genericTypeArgs[n] == '(')
                        {
                            --parentheses;

                            if (parentheses == 0)
                            {
                                state = GenericTypeArgsState.Skip;
                            }
                        }

                        break;

                    case GenericTypeArgsState.Skip:
                        // Other characters, such as spaces, are passed over until a comma (the end
                        // of the previous name) or a ')' (the end of a constraint).
                        if (genericTypeArgs[n] == ',')
                        {
                            sb.Append("!,");
                            state = GenericTypeArgsState.TypeArgName;
                        }
                        else if (genericTypeArgs[n] == ')')
                        {
                            state = GenericTypeArgsState.Parentheses;
                            ++parentheses;
                        }

                        break;
                }

                --n;
            }

            // Before reversal the builder ends with the first name, so the "!<" appended here
            // becomes "<!" at the front.
            sb.Append("!<");

            // reverse sb
            for (int i = 0, m = sb.Length / 2; i < m; ++i)
            {
                // Swaps characters from both ends toward the middle; with an odd length the middle
                // character stays put.
                char c = sb[i];
                sb[i] = sb[sb.Length - 1 - i];
                sb[sb.Length - 1 - i] = c;
            }

            return sb.ToString();
        }
    }
}
