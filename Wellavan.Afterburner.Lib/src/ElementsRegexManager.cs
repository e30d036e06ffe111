/*
 * Chooses the regular expression that finds the next element while scanning IL, based on the
 * innermost open class. With no open class it returns one shared compiled regex for class starts
 * only. Inside a class it builds an alternation of named groups: class start, optionally field
 * start and method start, and that class's own end. The SkipClass and SkipFields flags of the
 * context decide which alternatives are left out. The last kind, class name and regex are kept
 * between calls, so consecutive calls for the same class and kind reuse one Regex instead of
 * building it again.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Wellavan.Afterburner.Lib.Properties;

namespace Wellavan.Afterburner.Lib
{
    internal class ElementsRegexManager
    {
        private String _lastUsedClassName;
        private ElementRegexKind _lastUsedElementRegexKind;
        private Regex _lastUsedRegex;

        /// <summary>
        /// Shared by every instance; the named group lets callers test which alternative matched
        /// the same way as with the nested patterns.
        /// </summary>
        private static readonly Regex _classStartRegex = new Regex("(?<ClassStartGroup>" + Settings.Default.ClassStartRegex + ")",
            RegexOptions.Multiline | RegexOptions.ECMAScript | RegexOptions.Compiled);

        /// <summary>
        /// Records which pattern shape was built last and, together with the class name, serves as
        /// the reuse key.
        /// </summary>
        private enum ElementRegexKind
        {
            None,
            Class,
            NestedClass,
            NestedClassOrMethod,
            NestedClassOrFieldsOrMethod
        }

        public Regex GetNextElementRegex(List<ClassElementReassemblerContext> nestedClassesContexts)
        {
            Regex result;

            // An empty list means the scan is outside any class, so only a class start can come
            // next.
            if (nestedClassesContexts.Count == 0)
            {
                _lastUsedElementRegexKind = ElementRegexKind.Class;
                _lastUsedClassName = String.Empty;
                result = _classStartRegex;
            }
            else
            {
                // The last list entry is the innermost class being scanned. Its name is escaped so
                // characters such as dots match literally in the end pattern.
                String className = nestedClassesContexts[nestedClassesContexts.Count - 1].ClassElement.ClassName;
                String classEndRegex = Settings.Default.ClassEndRegex.Replace("_CLASS_REFERENCE_PLACEHOLDER_",
                    Regex.Escape(className));

                // For a skipped class only nested class starts and its own end are searched for,
                // so its fields and methods are passed over.
                if (nestedClassesContexts[nestedClassesContexts.Count - 1].SkipClass)
                {
                    if (this._lastUsedElementRegexKind == ElementRegexKind.NestedClass && this._lastUsedClassName == className)
                    {
                        result = this._lastUsedRegex;
                    }
                    else
                    {
                        this._lastUsedElementRegexKind = ElementRegexKind.NestedClass;
                        result = new Regex("(?<ClassStartGroup>" + Settings.Default.ClassStartRegex + ")|(?<ClassEndGroup>" + classEndRegex + ")",
                            RegexOptions.Multiline | RegexOptions.ECMAScript);
                    }
                }
                else if (nestedClassesContexts[nestedClassesContexts.Count - 1].SkipFields)
                {
                    // A class whose fields are skipped still has its methods and nested classes
                    // found.
                    if (this._lastUsedElementRegexKind == ElementRegexKind.NestedClassOrMethod && this._lastUsedClassName == className)
                    {
                        result = this._lastUsedRegex;
                    }
                    else
                    {
                        this._lastUsedElementRegexKind = ElementRegexKind.NestedClassOrMethod;
                        result = new Regex("(?<ClassStartGroup>" + Settings.Default.ClassStartRegex + ")|" +
                            "(?<MethodStartGroup>" + Settings.Default.MethodStartRegex + ")|" +
                            "(?<ClassEndGroup>" + classEndRegex + ")",
                            RegexOptions.Multiline | RegexOptions.ECMAScript);
                    }
                }
                else
                {
                    if (this._lastUsedElementRegexKind == ElementRegexKind.NestedClassOrFieldsOrMethod && this._lastUsedClassName == className)
                    {
                        result = this._lastUsedRegex;
                    }
                    else
                    {
                        this._lastUsedElementRegexKind = ElementRegexKind.NestedClassOrFieldsOrMethod;
                        // At any one position the alternatives are tried left to right, so if
                        // several could match there the class start is taken first.
                        result = new Regex("(?<ClassStartGroup>" + Settings.Default.ClassStartRegex + ")|" +
                            "(?<FieldStartGroup>" + Settings.Default.FieldStartRegex + ")|" +
                            "(?<MethodStartGroup>" + Settings.Default.MethodStartRegex + ")|" +
                            "(?<ClassEndGroup>" + classEndRegex + ")",
                            RegexOptions.Multiline | RegexOptions.ECMAScript);
                    }
                }

                // Stored after the choice so the next call compares against the class just served.
                this._lastUsedClassName = className;
            }

            // Also set on the top-level path, but the Class kind has no reuse check, so that
            // cached value is never returned from there.
            this._lastUsedRegex = result;

            return result;
        }
    }
}
