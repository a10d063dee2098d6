/*
 * Predicts which nodes of a support graph fail when one node is removed. Each node has a support
 * ceiling, a minimum and incoming edges from other nodes. Solve lowers every node's support value
 * pass by pass, marking collapsible nodes that fall below their minimum as removed. It yields each
 * node index as it is visited, so enumeration can pause between nodes. Removed holds the outcome,
 * and Complete becomes true only when a pass changes nothing.
 */
using System;
using System.Collections.Generic;

namespace ValheimBuildCamera
{
internal sealed class CollapseForecast
{
    internal readonly List<Node> Nodes = new List<Node>();
    internal bool Complete;
    internal bool[] Removed;

    /// <summary>
    /// Each pass computes next only from the previous pass's values and then swaps the arrays. A
    /// negative selected removes nothing, and selected must be below Nodes.Count. If 2048 passes
    /// run without settling, Complete stays false.
    /// </summary>
    internal IEnumerable<int> Solve(int selected)
    {
        Complete = false;
        int n = Nodes.Count;
        Removed = new bool[n];
        var values = new float[n];
        var next = new float[n];
        // Start at the ceiling: values only fall, because each pass caps a node at its previous
        // value.
        for (int i = 0; i < n; i++) values[i] = Nodes[i].Fixed ? Nodes[i].FixedSupport : Nodes[i].Maximum;
        if (selected >= 0) Removed[selected] = true;
        for (int pass = 0; pass < 2048; pass++)
        {
            bool changed = false, collapsed = false;
            for (int i = 0; i < n; i++)
            {
                Node node = Nodes[i];
                float v = 0f;
                if (!Removed[i])
                {
                    if (node.Fixed) v = node.FixedSupport;
                    else if (node.Grounded) v = node.Maximum;
                    else
                    {
                        // A single edge passes on a scaled share, e.g. a source at 10 with Factor
                        // 0.8 offers 8.
                        foreach (Edge e in node.Edges)
                            if (!Removed[e.Source]) v = Math.Max(v, values[e.Source] * e.Factor);
                        // A pair averages the vertical parts of two live sources. Sources at 10
                        // and 6 with Vertical 1 and 0.5 offer (10 + 3) * 0.5 = 6.5.
                        foreach (Pair p in node.Pairs)
                        {
                            Edge a = node.Edges[p.A], b = node.Edges[p.B];
                            if (!Removed[a.Source] && !Removed[b.Source])
                                v = Math.Max(v, (values[a.Source] * a.Vertical + values[b.Source] * b.Vertical) * 0.5f);
                        }
                        v = Math.Min(v, node.Maximum);
                    }
                    v = Math.Min(v, values[i]);
                }
                next[i] = v;
                if (v != values[i]) changed = true;
                yield return i;
            }
            var t = values; values = next; next = t;
            // The check uses the new values. Fixed and grounded nodes can also collapse when
            // CanCollapse is set and their value is under Minimum. Zeroing a collapsed node makes
            // its dependents lose that support in the next pass.
            for (int i = 0; i < n; i++)
                if (!Removed[i] && Nodes[i].CanCollapse && values[i] < Nodes[i].Minimum)
                {
                    Removed[i] = true;
                    values[i] = 0f;
                    collapsed = true;
                }
            if (!changed && !collapsed)
            {
                Complete = true;
                yield break;
            }
        }
    }

    /// <summary>
    /// Edges hold Source indices into Nodes; each Pair holds two indices into the node's own Edges
    /// list, not into Nodes. Fixed nodes stay at FixedSupport, grounded ones at Maximum.
    /// </summary>
    internal sealed class Node
    {
        internal float Maximum;
        internal float Minimum;
        internal float FixedSupport;
        internal bool Fixed;
        internal bool Grounded;
        internal bool CanCollapse = true;
        internal readonly List<Edge> Edges = new List<Edge>();
        internal readonly List<Pair> Pairs = new List<Pair>();
    }

    internal sealed class Edge
    {
        internal int Source;
        internal float Factor;
        internal float Vertical;
    }

    internal sealed class Pair
    {
        internal int A;
        internal int B;
    }
}
}
