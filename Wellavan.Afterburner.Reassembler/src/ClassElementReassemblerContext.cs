/*
 * Holds the per-class state for one class on the reassembler's nesting stack: which features chose
 * to process the class, and whether its fields were already handled.
 */
namespace Wellavan.Afterburner.Reassembler
{
    using System.Collections.Generic;
    using Wellavan.Afterburner.Reassembler.Elements;
    using Wellavan.Afterburner.Reassembler.Features;

    internal class ClassElementReassemblerContext
    {
        public readonly List<FeatureBase> InterestedFeatures = new List<FeatureBase>();

        public readonly ClassElement ClassElement;

        /// <summary>
        /// A class that no feature claimed is skipped, and only its nested classes and its end are
        /// searched for.
        /// </summary>
        public bool SkipClass { get { return InterestedFeatures.Count == 0; } }

        public bool SkipFields { get; private set; }

        public ClassElementReassemblerContext(ClassElement classElement)
        {
            ClassElement = classElement;
            SkipFields = false;
        }

        public void AddInterestedFeature(FeatureBase feature)
        {
            InterestedFeatures.Add(feature);
        }

        public void SetSkipFields()
        {
            SkipFields = true;
        }
    }
}
