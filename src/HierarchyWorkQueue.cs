/*
 * Walks a tree depth first without recursion, one small step per Step call, so a large hierarchy
 * can be spread over many calls. The value visit returns is handed to each child as its starting
 * context.
 */
namespace ArenaPvP;

using System;
using System.Collections.Generic;
using RoR2;

internal sealed class HierarchyWorkQueue<T> {
    readonly List<Frame> stack = new List<Frame>();
    internal bool Pending { get { return stack.Count > 0; } }

    internal void Begin(T root) { Clear(); stack.Add(new Frame { Node = root, NextChild = -1 }); }
    internal void Clear() { stack.Clear(); }

    /// <summary>
    /// Each call does exactly one thing to the top frame: visit it, pop it once its children are
    /// done, or push its next child. Frames are structs, so the advanced copy must be written back
    /// into the list.
    /// </summary>
    internal void Step(Func<T, int, int> visit, Func<T, int> childCount, Func<T, int, T> child) {
        if (!Pending) return;
        int index = stack.Count - 1;
        Frame frame = stack[index];
        if (frame.NextChild < 0) {
            // The return value becomes this subtree's context; a negative value skips the subtree.
            frame.Context = visit(frame.Node, frame.Context);
            if (frame.Context < 0) {
                stack.RemoveAt(index);
                return;
            }
            frame.NextChild = 0;
            stack[index] = frame;
            return;
        }
        if (frame.NextChild >= childCount(frame.Node)) {
            stack.RemoveAt(index);
            return;
        }
        T nextChild = child(frame.Node, frame.NextChild++);
        stack[index] = frame;
        stack.Add(new Frame { Node = nextChild, Context = frame.Context, NextChild = -1 });
    }

    struct Frame {
        internal T Node;
        internal int Context;
        internal int NextChild;
    }
}
