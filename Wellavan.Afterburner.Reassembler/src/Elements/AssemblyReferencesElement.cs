/*
 * Adds, at most once per assembly name, an operation that inserts an IL reference to a framework
 * assembly into the disassembled text held by the reassembler. The first request for a name is
 * recorded in a dictionary, so later requests for the same name on this element return early. A
 * combined regex then searches from the element's start for either an existing reference to that
 * assembly or the assembly definition, whichever comes first. Only when the definition comes first
 * is an InsertOperation queued right after the closing brace of the mscorlib reference, copying
 * that reference's body.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Wellavan.Afterburner.Reassembler.Operations;
using Wellavan.Afterburner.Reassembler.Properties;

namespace Wellavan.Afterburner.Reassembler.Elements
{
    internal class AssemblyReferencesElement : ElementBase
    {
        #region Private properties

        /// <summary>
        /// Keys are the framework assembly names already handled by
        /// InsertFrameworkAssemblyReference; each value is set to true when its key is added, and
        /// ToString lists the keys.
        /// </summary>
        private readonly Dictionary<string, bool> _addedAssemblies = new Dictionary<string, bool>(10);
        #endregion

        public AssemblyReferencesElement(IReassembler reassembler, int elementStartPos)
            : base(reassembler, elementStartPos)
        {
        }
		
		/// <summary>
		/// The name is recorded before any search, so if this call throws, a later call with the
		/// same name returns without trying again.
		/// </summary>
		public void InsertFrameworkAssemblyReference(string frameworkAssemblyName, OperationsList operations)
        {
            if (!AddFrameworkAssemblyRef(frameworkAssemblyName))
            {
                return;
            }

        	// The placeholder in the configured pattern is replaced by the assembly name as given,
        	// so the name becomes part of the pattern text.
        	string frameworkAssemblyReferenceRegex = Settings.Default.FrameworkAssemblyReferenceRegex.Replace("_ASSEMBLY_NAME_PLACEHOLDER_", frameworkAssemblyName);

            // The two alternatives sit in named outer groups, so a single leftmost match shows
            // which comes first in the text: an existing reference or the assembly definition.
            var regex = new System.Text.RegularExpressions.Regex(
				"(?<FrameworkAssemblyGroup>" + frameworkAssemblyReferenceRegex + ")"
				+ "|"
				+ "(?<AssemblyDefinitionGroup>" + Settings.Default.AssemblyDefinitionRegex + ")"
				, RegexOptions.Multiline | RegexOptions.ECMAScript);

            // The search starts at ElementStartPos, so anything earlier in InputIL is ignored.
            Match m = regex.Match(Reassembler.InputIL, ElementStartPos);

            // Neither an existing reference nor an assembly definition follows the element start.
            if (!m.Success)
            {
                throw new ReassemblerException("No assembly definition was found while inserting reference to " + frameworkAssemblyName, this, ElementStartPos);
            }

            //Inserting reference only if it isn't already inserted
            if (!m.Groups["FrameworkAssemblyGroup"].Success)
            {
                // The mscorlib marker is also searched from the element start, and its position is
                // the anchor for the insertion.
                int mscorlibEnd = Reassembler.InputIL.IndexOf(Settings.Default.MscorlibAssemblyRefMarker, ElementStartPos);
                if (mscorlibEnd == -1)
                {
                    throw new ReassemblerException("No reference to mscorlib was found while inserting reference to " + frameworkAssemblyName, this, ElementStartPos);
                }

                // After moving past the marker, the next '}' is taken as the end of the mscorlib
                // reference, and the new text goes just after it. Example: a marker ending at 100
                // and a '}' at 150 give an insertion point of 151.
                mscorlibEnd += Settings.Default.MscorlibAssemblyRefMarker.Length;
                int referenceDefinitionEnd = Reassembler.InputIL.IndexOf("}", mscorlibEnd);
                if (referenceDefinitionEnd == -1)
                {
                    throw new ReassemblerException("No end of reference to mscorlib was found while inserting reference to " + frameworkAssemblyName, this, mscorlibEnd);
                }
                referenceDefinitionEnd += "}".Length;

                // The inserted text is the configured reference IL with the name filled in, then a
                // CRLF, then InputIL from the marker end through the closing brace, so the new
                // reference reuses the body written for mscorlib. The text is only queued here and
                // takes effect when the list is applied.
                var insertOperation = new InsertOperation(referenceDefinitionEnd,
                    Settings.Default.FrameworkAssemblyReferenceIL.Replace("_ASSEMBLY_NAME_PLACEHOLDER_", frameworkAssemblyName)
                     + "\r\n" + Reassembler.InputIL.Substring(mscorlibEnd, referenceDefinitionEnd - mscorlibEnd));
                operations.Add(insertOperation);
            }
        }

        #region ToString

        public override string ToString()
        {
            return "AssemblyReferencesElement={" + base.ToString() + ";_addedAssemblies=" + String.Join(", ", _addedAssemblies.Keys) + "}";
        }
        #endregion

        #region Private methods

        private bool AddFrameworkAssemblyRef(string frameworkAssemblyName)
        {
            if (_addedAssemblies.ContainsKey(frameworkAssemblyName))
            {
                return false;
            }

            _addedAssemblies.Add(frameworkAssemblyName, true);

            return true;
        }

        #endregion
    }
}
