/*
 * Chooses the regex that the reassembler uses to find its next element in the IL, based on the
 * stack of enclosing class contexts. Outside any class, only class starts are searched for. Inside
 * a class, a combined regex looks for nested class starts and for this class's end. It also looks
 * for method starts unless the class is skipped, and for field starts unless the class's fields
 * were already handled. A combined regex is returned again while the kind and the innermost class
 * name stay the same, so repeated calls inside one class do not build a new FastComboRegex.
 */
namespace Wellavan.Afterburner.Reassembler
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using Wellavan.Afterburner.Common.FastRegex;
    using Wellavan.Afterburner.Reassembler.Properties;

    /// <summary>This class manages selection of the next element regular expression.
    /// Some regex are selected based on the hints which speed searching greatly.
    /// </summary>
    internal class ElementsRegexManager
    {
        /// <summary>
        /// Literal hints are paired by position with the regexes below, so each hint list must keep
        /// the same order as its regex list.
        /// </summary>
        private const string _classStartHint = ".class";
        private const string _methodStartHint = ".method";
        private const string _fieldStartHint = ".field";
        private const string _classEndHint = "} // end of class";

        /// <summary>
        /// Each element regex wraps the configured pattern in a named group, so a match of a
        /// combined regex tells which element kind was found.
        /// </summary>
        private static readonly Regex _classStartRegex =
            new Regex("(?<ClassStartGroup>" + Settings.Default.ClassStartRegex + ")",
                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        private static readonly Regex _methodStartRegex =
            new Regex("(?<MethodStartGroup>" + Settings.Default.MethodStartRegex + ")",
                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        private static readonly Regex _fieldStartRegex =
            new Regex("(?<FieldStartGroup>" + Settings.Default.FieldStartRegex + ")",
                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        private readonly FastRegex _classStartFastRegex = new FastRegex(_classStartRegex, _classStartHint);

        /// <summary>Contains information about the last regex kind that GetNextElementRegex created</summary>
        private string _lastUsedClassName;
        /// <summary>
        /// Together with _lastUsedClassName, this records which combined regex _lastUsedRegex
        /// holds, so that regex is reused only for the same kind in the same class. The default
        /// None matches no nested kind, so the first nested lookup builds a new regex.
        /// </summary>
        private ElementRegexKind _lastUsedElementRegexKind;
        private IFastRegex _lastUsedRegex;

        public ElementsRegexManager()
        {
        }

        /// <summary>Gets the next element start regex.</summary>
        /// <param name="nestedClassesContexts">List of context of the current nested classes</param>
        /// <returns>The regex, which starts searching in the Reassembler.InputILPos point</returns>
        public IFastRegex GetNextElementRegex(List<ClassElementReassemblerContext> nestedClassesContexts)
        {
            IFastRegex useRegex;

            if (nestedClassesContexts.Count == 0)
            {
                _lastUsedElementRegexKind = ElementRegexKind.Class;
                _lastUsedClassName = string.Empty;
                useRegex = _classStartFastRegex;
            }
            else
            {
                // The innermost class's name is escaped and put into the configured end pattern,
                // so the end regex is tied to that class's name.
                string className = nestedClassesContexts[nestedClassesContexts.Count - 1].ClassElement.ClassNameWithNamespaceForOutermost;
                // Magic number (10) is an approximation of maximum distance to the first significant for matching difference
                // Magic number (2500) is a maximum priority queue size before it will be trancated only with
                // the biggest elements kept. Tempirically is not much dependand on the actual distance, code size,
                // options, etc
                string classEndRegexText = Settings.Default.ClassEndRegex.Replace("_CLASS_NAME_PLACEHOLDER_", Regex.Escape(className));
                var classEndRegex =
                    new Regex("(?<ClassEndGroup>" + classEndRegexText + ")",
                        RegexOptions.Multiline | RegexOptions.ECMAScript);

                // No feature claimed this class, so fields and methods are passed over as plain
                // text and only nested classes and the class end are sought.
                if (nestedClassesContexts[nestedClassesContexts.Count - 1].SkipClass)
                {
                    if (_lastUsedElementRegexKind == ElementRegexKind.NestedClass && _lastUsedClassName == className)
                    {
                        useRegex = _lastUsedRegex;
                    }
                    else
                    {
                        _lastUsedElementRegexKind = ElementRegexKind.NestedClass;
                        useRegex = new FastComboRegex(
                            new List<Regex> { _classStartRegex, classEndRegex },
                            new List<string> { _classStartHint, _classEndHint }, 10, 2500);
                    }
                }
                else if (nestedClassesContexts[nestedClassesContexts.Count - 1].SkipFields)
                {
                    // Fields were already handled once for this class, so field starts are no
                    // longer searched for.
                    if (_lastUsedElementRegexKind == ElementRegexKind.NestedClassOrMethod && _lastUsedClassName == className)
                    {
                        useRegex = _lastUsedRegex;
                    }
                    else
                    {
                        _lastUsedElementRegexKind = ElementRegexKind.NestedClassOrMethod;
                        useRegex = new FastComboRegex(
                            new List<Regex> { _classStartRegex, _methodStartRegex, classEndRegex },
                            new List<string> { _classStartHint, _methodStartHint, _classEndHint }, 10, 2500);
                    }
                }
                else if (_lastUsedElementRegexKind == ElementRegexKind.NestedClassOrFieldsOrMethod && _lastUsedClassName == className)
                {
                    useRegex = _lastUsedRegex;
                }
                else
                {
                    // This is the default case, with all four element kinds. Example: inside class
                    // A, the first call builds this regex, and later calls in A reuse it until A's
                    // fields are handled, after which the three-way regex is built. After a nested
                    // class B ends, the name goes back to A, which differs from B, so a fresh
                    // regex is built.
                    _lastUsedElementRegexKind = ElementRegexKind.NestedClassOrFieldsOrMethod;
                    useRegex = new FastComboRegex(
                        new List<Regex> { _classStartRegex, _fieldStartRegex, _methodStartRegex, classEndRegex },
                        new List<string> { _classStartHint, _fieldStartHint, _methodStartHint, _classEndHint }, 10, 2500);
                }

                // The name is recorded for every nested lookup, cached or not, so the next call
                // can compare names.
                _lastUsedClassName = className;
            }

            _lastUsedRegex = useRegex;
            return useRegex;
        }

        private enum ElementRegexKind
        {
            None,
            Class,
            NestedClass,
            NestedClassOrMethod,
            NestedClassOrFieldsOrMethod
        }
    }
}
