/*
 * Base for features that react to each kind of element, with one Process overload per element
 * type. Each overload here returns true and adds no operations, so a feature overrides only the
 * overloads for the elements it changes. Which overload runs is chosen at compile time by the
 * static type of the element passed.
 */
using Wellavan.Afterburner.Reassembler.Elements;
using Wellavan.Afterburner.Reassembler.Operations;

namespace Wellavan.Afterburner.Reassembler.Features
{
    internal abstract class FeatureBase
    {
        public virtual bool Process(AssemblyReferencesElement assemblyReferencesElement, OperationsList operations)
        {
            return true;
        }

        public virtual bool Process(ClassElement classElement, OperationsList operations)
        {
            return true;
        }

        public virtual bool Process(FieldsElement fieldsElement, OperationsList operations)
        {
            return true;
        }

        public virtual bool Process(MethodElement methodElement, OperationsList operations)
        {
            return true;
        }

        public virtual bool Process(NewMembersElement newMembersElement, OperationsList operations)
        {
            return true;
        }

        public virtual bool Process(NewClassesElement newClassesElement, OperationsList operations)
        {
            return true;
        }
    }
}
