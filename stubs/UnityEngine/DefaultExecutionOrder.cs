// Stand-in for Unity's UnityEngine.DefaultExecutionOrder: plain, for running the parts outside the game
// (the stand-in player loop does not order by it).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; private set; }
    }
}
