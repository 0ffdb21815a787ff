/*
 * Holds one conversion's output: two strings, a count table keyed by stat name, and free-text
 * notes, with Summary turning the counts into one line. Stats and Notes are readonly references to
 * mutable collections, so callers fill them after construction.
 */
using System;
using System.Collections.Generic;

namespace VALVINOR.MeltaVik.Editor
{
    /// <summary>The result of an IPHX conversion.</summary>
    public class IphxResult
    {
        public string Glb;
        public string Sim3d;

        /// <summary>Counts: items, meshes, instances, triangles, physics, components, ports, rails,
        /// chains, scripts_left_out, suppressed, skipped, ...</summary>
        public readonly Dictionary<string, int> Stats = new Dictionary<string, int>();
        public readonly List<string> Notes = new List<string>();

        /// <summary>A one-line summary of what was converted.</summary>
        public string Summary
        {
            get
            {
                // A missing key reads as zero, so Summary never throws for an absent count.
                Func<string, int> S = k => Stats.ContainsKey(k) ? Stats[k] : 0;
                // The first six counts always appear, even at zero; the last five appear only when
                // above zero and use the singular at exactly one, e.g. rails=1 adds ", 1 rail".
                return $"{S("items")} items, {S("meshes")} meshes ({S("instances")} instances, {S("triangles")} triangles), " +
                       $"{S("physics")} physics entries, {S("components")} components, {S("ports")} PLC signals" +
                       (S("rails") > 0 ? ", " + S("rails") + (S("rails") == 1 ? " rail" : " rails") : "") +
                       (S("chains") > 0 ? ", " + S("chains") + (S("chains") == 1 ? " chain" : " chains") : "") +
                       (S("scripts_left_out") > 0 ? ", " + S("scripts_left_out") + " scripts left out" : "") +
                       (S("suppressed") > 0 ? ", " + S("suppressed") +
                            (S("suppressed") == 1 ? " suppressed item left out" : " suppressed items left out") : "") +
                       (S("skipped") > 0 ? ", " + S("skipped") +
                            (S("skipped") == 1 ? " shape without geometry" : " shapes without geometry") : "");
            }
        }
    }
}
