/*
 * Defines one overridable handler per element kind, each given the element and the operation list
 * to append edits to. Every default adds nothing and returns true, so a feature overrides only the
 * kinds it acts on.
 */
using System;
using System.Collections.Generic;

using Wellavan.Afterburner.Lib.Elements;
using Wellavan.Afterburner.Lib.Operations;

namespace Wellavan.Afterburner.Lib.Features
{
    internal abstract class FeatureBase
    {
        public virtual Boolean Process(AssemblyReferencesElement assemblyReferencesElement,
            List<OperationBase> operations)
        {
            return true;
        }

        /// <summary>
        /// A feature returns false here to signal it does not apply to a class, as
        /// DisposeMonitoringFeature does for classes without a disposable header.
        /// </summary>
        public virtual Boolean Process(ClassElement classElement, List<OperationBase> operations)
        {
            return true;
        }

        public virtual Boolean Process(FieldsElement fieldsElement, List<OperationBase> operations)
        {
            return true;
        }

        public virtual Boolean Process(MethodElement methodElement, List<OperationBase> operations)
        {
            return true;
        }

        public virtual Boolean Process(NewMembersElement newMembersElement, List<OperationBase> operations)
        {
            return true;
        }

        public virtual Boolean Process(NewClassesElement newClassesElement, List<OperationBase> operations)
        {
            return true;
        }
    }
}
