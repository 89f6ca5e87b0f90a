using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Clouds
{
    /// <summary>
    /// What a revision is, as the planner needs it: its id, and whether it is issued -- because the
    /// model does not allow to add a cloud to an issued one.
    /// </summary>
    public sealed record RevisionFacts(string Uid, bool Issued);

    /// <summary>
    /// One piece a mark should exist as: its place in the sheet's list, and what the mark says it is.
    /// </summary>
    public sealed record PlannedPrim(int Part, Prim Prim);

    /// <summary>
    /// How a mark is applied to the sheet: which parts it has, whether one of them fills the mark's
    /// outline in as a revision cloud, and, when it can't be that, why.
    /// </summary>
    public sealed record CloudPlan(
        IReadOnlyList<Pt>? Polygon,
        string? RevisionUid,
        IReadOnlyList<PlannedPrim> Prims,
        string? Why)
    {
        /// <summary>The part that becomes the revision cloud: always first.</summary>
        public const int CloudPart = 0;

        /// <summary>Whether the mark's outline becomes the revision cloud.</summary>
        public bool UsesRevisionCloud => Polygon != null;
    }

    /// <summary>
    /// Decides the form a mark takes from its outline and the revision it belongs to.
    /// </summary>
    public static class CloudPlanner
    {
        /// <param name="chosenRevisionUid">
        /// The revision the clouds are added to, or null when none was chosen.
        /// </param>
        /// <param name="found">
        /// What the chosen revision is, as the model has it now; null when the model doesn't have it.
        /// </param>
        public static CloudPlan Plan(Mark mark, string? chosenRevisionUid, RevisionFacts? found)
        {
            if (mark.Cloud == null)
            {
                return Arcs(mark, null);
            }

            if (string.IsNullOrWhiteSpace(chosenRevisionUid))
            {
                // No revision was asked for: the arcs are what the mark means still.
                return Arcs(mark, null);
            }

            if (found == null)
            {
                return Arcs(mark, "the revision chosen for clouds is no longer in the model");
            }

            if (found.Issued)
            {
                // The model's own rule (DB.Revision.Issued): a revision that has been issued takes no
                // new clouds, whatever was picked for them.
                return Arcs(mark, "the revision chosen for clouds is issued, and Revit takes no new clouds on it");
            }

            IReadOnlyList<Pt>? polygon = CloudPolygon.Prepare(mark.Cloud, out string problem);
            if (polygon == null)
            {
                // Its arcs are still there and say all of what the mark means.
                return Arcs(mark, "the cloud's outline can't be a revision cloud: " + problem);
            }

            List<PlannedPrim> prims = new();
            for (int i = 0; i < mark.Prims.Count; i++)
            {
                // The revision cloud takes the place of the arcs; the other parts follow it.
                if (mark.Prims[i] is ArcPrim)
                {
                    continue;
                }
                prims.Add(new PlannedPrim(i + 1, mark.Prims[i]));
            }

            return new CloudPlan(polygon, found.Uid, prims, null);
        }

        /// <summary>
        /// The form a mark has without a revision cloud: its lines and texts as they are.
        /// </summary>
        /// <param name="why">
        /// Why this was the form taken -- null when no cloud was asked for.
        /// </param>
        public static CloudPlan Arcs(Mark mark, string? why = null)
        {
            List<PlannedPrim> prims = new();
            for (int i = 0; i < mark.Prims.Count; i++)
            {
                prims.Add(new PlannedPrim(i, mark.Prims[i]));
            }

            return new CloudPlan(null, null, prims, why);
        }
    }

    /// <summary>
    /// An outline a revision cloud can be drawn on: a ring of corners, clockwise on the sheet.
    /// </summary>
    public static class CloudPolygon
    {
        /// <summary>
        /// The ring cleaned and turned clockwise. Null when the ring can have no revision cloud, with the
        /// reason in <paramref name="problem"/>.
        /// </summary>
        public static IReadOnlyList<Pt>? Prepare(IReadOnlyList<Pt> points, out string problem)
        {
            IReadOnlyList<Pt>? ring = PrimCheck.CleanLoop(points, 1000);
            if (ring == null)
            {
                problem = "it has fewer than three corners or no area once points closer than Revit's minimum are merged";
                return null;
            }

            if (Crosses(ring))
            {
                problem = "it crosses itself";
                return null;
            }

            problem = string.Empty;
            // A ring that runs the other way is reversed.
            if (PrimCheck.Area(ring) <= 0)
            {
                return ring;
            }

            List<Pt> flipped = new(ring);
            flipped.Reverse();
            return flipped;
        }

        /// <summary>
        /// Whether any segment meets another. Adjacent segments share a corner and don't.
        /// </summary>
        public static bool Crosses(IReadOnlyList<Pt> ring)
        {
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                Pt a = ring[i];
                Pt b = ring[(i + 1) % n];
                for (int j = i + 1; j < n; j++)
                {
                    // Consecutive segments meet at a corner, and the last one wraps over the first.
                    if (j == i + 1 || (i == 0 && j == n - 1))
                    {
                        continue;
                    }

                    if (SidesCross(a, b, ring[j], ring[(j + 1) % n]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool SidesCross(Pt a, Pt b, Pt c, Pt d)
        {
            double side1 = Side(c, d, a);
            double side2 = Side(c, d, b);
            double side3 = Side(a, b, c);
            double side4 = Side(a, b, d);
            return side1 * side2 < 0 && side3 * side4 < 0;
        }

        /// <summary>Twice the signed area of the triangle the three form.</summary>
        private static double Side(Pt a, Pt b, Pt p)
        {
            return (b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U);
        }
    }

    /// <summary>
    /// One revision a cloud might be added to.
    /// </summary>
    public sealed record RevisionOption(string Uid, int Sequence, string Date, string Description, bool Issued)
    {
        /// <summary>Whether it is a choice at all: an issued one takes no new clouds.</summary>
        public bool Enabled => !Issued;

        /// <summary>How it is shown: its <c>Sequence</c>, its date, and what it says it is.</summary>
        public string Label =>
            Sequence + @"  " + (Date.Length > 0 ? Date + @"  " : string.Empty)
            + (Description.Length > 0 ? Description : L.T("(no description)"))
            + (Issued ? @"  " + L.T("(issued)") : string.Empty);
    }
}
