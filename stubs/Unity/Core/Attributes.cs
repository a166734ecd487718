// Stand-in for UnityEngine's script attributes.
using System;

namespace UnityEngine
{
    // Behaviours with a lower order get their messages first each frame.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
