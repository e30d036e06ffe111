using System.Collections.Generic;
using Wellavan.Afterburner.Lib.Elements;
using Wellavan.Afterburner.Lib.Features;

namespace Wellavan.Afterburner.Lib
{
    /// <summary>
    /// ClassElementReassemblerContext holds information specific to ClassElement being read at the moment
    /// </summary>
    internal class ClassElementReassemblerContext
    {
        public readonly ClassElement ClassElement;
        public readonly List<FeatureBase> InterestedFeatures = new List<FeatureBase>();

        /// <summary>
        /// Constructs a context for a class
        /// </summary>
        /// <param name="classElement">Class which is being reassembled</param>
        public ClassElementReassemblerContext(ClassElement classElement)
        {
            ClassElement = classElement;
            SkipFields = false;
        }

        /// <summary>
        /// Skips processing of a class if there are no interested plugins
        /// </summary>
        /// <value>True if class processing has to be aborted</value>
        public bool SkipClass
        {
            // A class with no interested features is skipped entirely.
            get { return InterestedFeatures.Count == 0; }
        }

        /// <summary>
        /// Adds a new interested feature to this class element
        /// </summary>
        /// <param name="feature">Interested feature</param>
        public void AddInterestedFeature(FeatureBase feature)
        {
            InterestedFeatures.Add(feature);
        }

        /// <summary>
        /// Skips class fields from processing
        /// </summary>
        public bool SkipFields { get; private set; }

        public void SetSkipFields()
        {
            SkipFields = true;
        }

    }
}
