using System;
using System.Collections.Generic;

namespace SyteNex
{
    /// <summary>
    /// What a QUADATRA type can be built as. Each category is built as one of the kinds the builder makes
    /// (BuildAs): a pile is made as a reinforced footing, a raft drop or pit as raft, a sunk slab as slab, an
    /// inverted beam as beam, an RC wall as wall. "skip" builds nothing; "opening" (offered apart) is cut from
    /// the element it is in.
    /// </summary>
    internal static class Categories
    {
        /// <summary>The categories the mapping form offers, in its order; "skip" last.</summary>
        public static readonly IList<string> All = new List<string>
        {
            "pc_footing", "rc_footing", "pile", "pc_strip", "raft", "raft_drop", "raft_pit",
            "tie_beam", "column", "rc_wall", "wall", "beam", "inverted_beam", "slab", "sunk_slab", "skip",
        }.AsReadOnly();

        /// <summary>The kind a category is built as; "skip" for a category it does not know.</summary>
        public static string BuildAs(string category)
        {
            // Anything not listed falls to "skip", including null and "skip" itself. "opening"
            // maps to itself even though All does not offer it.
            switch (category)
            {
                // A pile has no kind of its own and is built as an RC footing, so the builder
                // treats it like one.
                case "pile": return "rc_footing";
                case "raft_drop": case "raft_pit": return "raft";
                case "sunk_slab": return "slab";
                case "inverted_beam": return "beam";
                case "rc_wall": return "wall";
                case "pc_footing": case "rc_footing": case "pc_strip": case "raft": case "tie_beam":
                case "column": case "wall": case "beam": case "slab": case "opening":
                    return category;
                default: return "skip";
            }
        }

        /// <summary>The category's name as the user reads it (in the mapping form, the counts and the reports).</summary>
        public static string Title(string category)
        {
            // Every value in All, plus "opening", needs a case here. Otherwise the user reads the
            // raw key.
            switch (category)
            {
                case "pc_footing": return "Plain concrete footing (PC)";
                case "rc_footing": return "Reinforced concrete footing (RC)";
                case "pile": return "Pile";
                case "pc_strip": return "Plain concrete strip (PC)";
                case "raft": return "Raft";
                case "raft_drop": return "Raft drop";
                case "raft_pit": return "Raft pit";
                case "tie_beam": return "Tie beam";
                case "column": return "Column";
                case "rc_wall": return "RC wall";
                case "wall": return "Wall (masonry)";
                case "beam": return "Beam";
                case "inverted_beam": return "Inverted beam";
                case "slab": return "Slab";
                case "sunk_slab": return "Sunk slab";
                case "opening": return "Opening";
                case "skip": return "Skip (not built)";
                // An unknown category is shown as it stands, and null is shown as an empty string,
                // so the form never shows null.
                default: return category ?? "";
            }
        }
    }
}
