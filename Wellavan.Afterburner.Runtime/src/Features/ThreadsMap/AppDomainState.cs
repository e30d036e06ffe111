/*
 * Holds an application domain's name and returns that same name as its lookup key.
 */
namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    public class AppDomainState
    {
        public AppDomainState(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        public object Key
        {
            get { return Name; }
        }
    }
}
