/*
 * Adds framework assembly references to the IL text by queuing insert operations rather than
 * editing the text directly. InsertFrameworkAssemblyReference first filters out names already
 * handled by this instance. It then searches the IL from this element's start for either an
 * existing reference to that assembly or the assembly definition. When the definition comes first,
 * it queues a copy of the mscorlib reference block's body under a new reference header, placed
 * right after that block.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Wellavan.Afterburner.Lib.Operations;

namespace Wellavan.Afterburner.Lib.Elements
{
    /// <summary>
    /// Responsible for modification of assembly references
    /// </summary>
    internal class AssemblyReferencesElement : ElementBase
    {
        /// <summary>
        /// Names already handled by this element; only the keys are used, as a set.
        /// </summary>
        private readonly Dictionary<string, bool> _addedAssemblies = new Dictionary<string, bool>(10);

        public AssemblyReferencesElement(IReassembler reassembler, int elementStartPos)
            :
                base(reassembler, elementStartPos)
        {
        }

        /// <summary>
        /// Inserts a new framework assembly reference
        /// </summary>
        /// <param name="frameworkAssemblyName">name of the framework assembly for reference</param>
        /// <param name="operations">A list to add inserts operations for required .NET assemblies</param>
        public void InsertFrameworkAssemblyReference(string frameworkAssemblyName, List<OperationBase> operations)
        {
            // The name is recorded before the search, so a repeat call returns here even if the
            // earlier call threw.
            if (!AddFrameworkAssemblyRef(frameworkAssemblyName))
            {
                return;
            }

            string refRegex = Properties.Settings.Default.FrameworkAssemblyReferenceRegex.Replace("_ASSEMBLY_NAME_PLACEHOLDER_", frameworkAssemblyName);
            // Whichever alternative matches first from the element start decides the case; a
            // framework reference match means the assembly is already referenced, and nothing is
            // queued.
            Regex combinedRegex = new Regex("(?<FrameworkAssemblyGroup>" + refRegex + ")|(?<AssemblyDefinitionGroup>" + 
                Properties.Settings.Default.AssemblyDefinitionRegex + ")", RegexOptions.Multiline | RegexOptions.ECMAScript);
            Match m = combinedRegex.Match(Reassembler.InputIL, ElementStartPos);
            
            if (!m.Success)
            {
                throw new ReassemblerException("No assembly definition was found while inserting reference to " + frameworkAssemblyName, this, ElementStartPos);
            }

            // Add our assembly after the mscorlib reference
            if (!m.Groups["FrameworkAssemblyGroup"].Success)
            {
                // The new reference goes after the mscorlib reference block, found as the first
                // marker from the element start and the first block end after it.
                int pos = Reassembler.InputIL.IndexOf(Properties.Settings.Default.MscorlibAssemblyRefMarker, ElementStartPos);
                
                if (pos == -1)
                {
                    throw new ReassemblerException("No reference to mscorlib was found while inserting reference to " + frameworkAssemblyName, this, ElementStartPos);
                }

                pos += Properties.Settings.Default.MscorlibAssemblyRefMarker.Length;

                int end = Reassembler.InputIL.IndexOf(Properties.Settings.Default.BlockEndMarker, pos);
                
                if (end == -1)
                {
                    throw new ReassemblerException("No end of reference to mscorlib was found while inserting reference to " + frameworkAssemblyName, this, pos);
                }

                end += Properties.Settings.Default.BlockEndMarker.Length;

                // The inserted text is the filled-in reference header, a line break, then the
                // mscorlib block from just after its marker through its end marker, so the new
                // reference reuses that block's body.
                InsertOperation op = new InsertOperation(end, Properties.Settings.Default.FrameworkAssemblyReferenceIL.Replace("_ASSEMBLY_NAME_PLACEHOLDER_", frameworkAssemblyName) + "\r\n" + Reassembler.InputIL.Substring(pos, end - pos));
				
                operations.Add(op);
            }
        }

        public override string ToString()
        {
            return "AssemblyReferencesElement={" + base.ToString() + ";" +
                "_addedAssemblies=" + string.Join(", ", _addedAssemblies.Keys) + "}";
        }

        private bool AddFrameworkAssemblyRef(string frameworkAssemblyName)
        {
            if (_addedAssemblies.ContainsKey(frameworkAssemblyName))
            {
                return false;
            }

            _addedAssemblies.Add(frameworkAssemblyName, true);

            return true;
        }
    }
}
