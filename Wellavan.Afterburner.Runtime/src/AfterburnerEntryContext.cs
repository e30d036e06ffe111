namespace Wellavan.Afterburner.Runtime
{
    /// <summary>
    /// Where an instrumented call was made: the reassembler's IL passes a context string to every
    /// entry; constructors of named primitives add the object's name.
    /// </summary>
    public class AfterburnerEntryContext
    {
        public AfterburnerEntryContext(string context)
        {
            Context = context;
        }

        public string Context { get; private set; }

        public string NamedObjectName { get; set; }
    }
}
