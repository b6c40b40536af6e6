using System.Collections.Generic;

namespace YoutubeExplode
{
    /// <summary>
    /// The variable scopes seen by the interpreter, innermost first.
    /// </summary>
    public class LocalNameSpace
    {
        public List<IDictionary<string, object>> Stacks { get; }

        public LocalNameSpace(IDictionary<string, object>[] stacks)
        {
            Stacks = new List<IDictionary<string, object>>(stacks);
        }

        /// <summary>
        /// Puts the given scope first, so that lookups and writes go to it.
        /// </summary>
        public void UpdateStack(IDictionary<string, object> stack)
        {
            Stacks.Insert(0, stack);
        }
    }
}
