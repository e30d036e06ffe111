/*
 * Describes one class found in the IL text: its nested name, its base type and the generic
 * parameter references used when other code is patched to refer to it. The constructor builds the
 * full name from the enclosing classes and converts the declared generic parameters into a
 * reference list. It then scans InputIL from the element start for either a base type or the start
 * of the class block, and reads the base type from that match. PatchClassReference fills the class
 * and generic placeholders in IL templates from these values, adding a 'class' or 'valuetype'
 * prefix only for generic types that have a base type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Wellavan.Afterburner.Reassembler.Properties;

namespace Wellavan.Afterburner.Reassembler.Elements
{
    internal class ClassElement : ElementBase
    {
        #region Private Constants

        /// <summary>
        /// IsStruct compares the base type against this text exactly, so any other spelling counts
        /// as a class.
        /// </summary>
        private const string STRUCT = "[mscorlib]System.ValueType";
        #endregion

        #region Private properties

        /// <summary>
        /// Matches whichever comes first after the class header: a base type clause or the opening
        /// of the class block. It is built once and shared, since it depends only on settings.
        /// </summary>
        private static readonly Regex baseTypeOrBlockStartRegex =
            new Regex("(?<BaseTypeGroup>" + Settings.Default.BaseTypeRegex + ")"
                    + "|"
                    + "(?<BlockStartGroup>" + Settings.Default.BlockStartRegex + ")"
                , RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Fields returns this same list, so callers share it and can change it.
        /// </summary>
        private readonly List<string> _fields = new List<string>(10);

        /// <summary>
        /// States of the right-to-left scan in GetGenericTypeArgsRefs: collecting a parameter name,
        /// skipping a parenthesised constraint list, or skipping ahead to the next comma or
        /// constraint.
        /// </summary>
        private enum GenericTypeArgsState
        {
            TypeArgName,
            Parentheses,
            Skip
        }
        #endregion

        public readonly string NamespaceAndNestedClassName;
        public readonly string ClassNameWithNamespaceForOutermost;
    	public readonly string GenericTypeArgsRefs;
        public readonly string BaseType;

        public ClassElement(IReassembler reassembler, int elementStartPos, IEnumerable<ClassElementReassemblerContext> ancestorClasses, string className, string genericTypeArgs)
            : base(reassembler, elementStartPos)
        {
            // The names of ancestorClasses are joined in enumeration order, each followed by '/',
            // and then className is appended. Ancestors named A and B with className C give A/B/C.
            var sb = new StringBuilder();
            foreach (ClassElementReassemblerContext ctx in ancestorClasses)
            {
                sb.Append(ctx.ClassElement.ClassNameWithNamespaceForOutermost).Append("/");
            }
            NamespaceAndNestedClassName = sb + className;
            ClassNameWithNamespaceForOutermost = className;
        	// A null or empty genericTypeArgs leaves GenericTypeArgsRefs empty, and
        	// PatchClassReference then treats the class as non-generic.
        	GenericTypeArgsRefs = !String.IsNullOrEmpty(genericTypeArgs) ? GetGenericTypeArgsRefs(genericTypeArgs) : String.Empty;
			
            // Throws when neither a base type nor a block start follows the element start.
            Match baseTypeOrBlockStartMatch = baseTypeOrBlockStartRegex.Match(Reassembler.InputIL, ElementStartPos);
            if (!baseTypeOrBlockStartMatch.Success)
            {
                throw new ReassemblerException("Beginning of class block is not found", this, ElementStartPos);
            }
            // Reads the group named 'BaseType', not the outer BaseTypeGroup. A group that took no
            // part in the match has an empty Value, so BaseType is empty when the block start
            // matched first.
            BaseType = baseTypeOrBlockStartMatch.Groups["BaseType"].Value;
        }

		public List<string> Fields
        {
            get
            {
                return _fields;
            }
        }

        public void ReadFields()
        {
        }

        public void UpdateFields()
        {
        }

        /// <summary>
        /// A bare name is used when there is no base type or there are no generic arguments;
        /// otherwise it is prefixed by 'valuetype ' for structs or 'class ' for anything else.
        /// Example: a generic class NS.List with refs &lt;!T&gt; puts 'class NS.List' in the class
        /// placeholder and '&lt;!T&gt;' in the generic one.
        /// </summary>
        public string PatchClassReference(string ilSnippet)
        {
            //class or struct references
            var classOrValueType = String.IsNullOrEmpty(BaseType) || String.IsNullOrEmpty(GenericTypeArgsRefs)
				                   	? NamespaceAndNestedClassName
				                   	: (IsStruct() ? "valuetype " + NamespaceAndNestedClassName : "class " + NamespaceAndNestedClassName);
        	var source = ilSnippet.Replace("_CLASS_REFERENCE_PLACEHOLDER_", classOrValueType);
			source = source.Replace("_GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_", GenericTypeArgsRefs);

            return source;
        }

        public bool IsStruct()
        {
            return BaseType == STRUCT;
        }

        #region ToString
        public override string ToString()
        {
            return "ClassElement={" + base.ToString() + ";NamespaceAndNestedClassName=" + NamespaceAndNestedClassName + ";GenericTypeArgsRefs=" + GenericTypeArgsRefs + "}";
        }
        #endregion

        /// <summary>
        /// Converts a declared generic parameter list into its reference form, for example
        /// &lt;T,U&gt; into &lt;!T,!U&gt;. The text is scanned from right to left, so each name is
        /// collected backwards in a builder that starts with '&gt;', and the whole builder is
        /// reversed at the end.
        /// </summary>
        private static string GetGenericTypeArgsRefs(string genericTypeArgs)
        {
            GenericTypeArgsState state = GenericTypeArgsState.TypeArgName;

            int level = 0;
			var genericTypeArgsRefs = new StringBuilder (">");
			
			// The constructor calls this only for non-empty text; any text that does not start
			// with '<' and end with '>' is rejected.
			if (genericTypeArgs [0] != '<' || genericTypeArgs [genericTypeArgs.Length - 1] != '>')
			{
				throw new ReassemblerException ("Badly formatted generic type arguments", genericTypeArgs, 0);
			}
			// Indexes 0 and Length-1 hold the brackets, so the scan covers only the characters
			// between them.
			int i = genericTypeArgs.Length - 2;
			while (i > 0)
			{
				switch (state)
				{
					// Letters and digits are appended in reverse order. The first other character
					// ends the name and is handled again in Skip, because continue skips the
					// decrement.
					case GenericTypeArgsState.TypeArgName:
						if (Char.IsLetterOrDigit (genericTypeArgs [i]))
						{
							genericTypeArgsRefs.Append(genericTypeArgs [i]);
						}
						else
						{
							state = GenericTypeArgsState.Skip;
							continue;
						}
						break;
					// level counts open parentheses while moving leftwards, so nested parentheses
					// in a constraint are skipped whole and commas inside them never split
					// parameters.
					case GenericTypeArgsState.Parentheses:
						if (genericTypeArgs [i] == ')')
						{
							++level;
						}
						else if (genericTypeArgs [i] == '(')
						{
							--level;
							if (level == 0)
							{
								state = GenericTypeArgsState.Skip;
							}
						}
						break;
					// A comma starts the next name to the left and writes '!,', which reads ',!'
					// after the reversal. A ')' begins a constraint list. Other characters, such
					// as spaces or variance signs, are passed over.
					case GenericTypeArgsState.Skip:
						if (genericTypeArgs [i] == ',')
						{
							genericTypeArgsRefs.Append("!,");
							state = GenericTypeArgsState.TypeArgName;
						}
						else if (genericTypeArgs [i] == ')')
						{
							state = GenericTypeArgsState.Parentheses;
							++level;
						}
						break;
				}
				--i;
			}
			// Closes the reversed text with '!<'. Trace for <T,U>: the builder grows to >U, then
			// >U!, and then >U!,T; this line adds !<, and the reversal below yields <!T,!U>. A
			// constraint, as in <(class [mscorlib]System.IComparable) T>, is skipped and gives
			// <!T>.
			genericTypeArgsRefs.Append ("!<");
			// Swaps characters from both ends in place, stopping at the middle; the middle
			// character of an odd length stays where it is.
			for (int k = 0, j = genericTypeArgsRefs.Length / 2; k < j; ++k) 
			{
				char temp = genericTypeArgsRefs [k];
				genericTypeArgsRefs [k] = genericTypeArgsRefs [genericTypeArgsRefs.Length - 1 - k];
				genericTypeArgsRefs [genericTypeArgsRefs.Length - 1 - k] = temp;
			}
            return genericTypeArgsRefs.ToString();
        }
    }
}
