using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace Sanity
{
    ///<summary>Recent events for the debug window</summary>
    ///<remarks>
    ///  The game log already has all of this, but reading it means a file and a tail. This keeps
    ///  the last events where a test can watch them: what's firing now, what fired recently, and
    ///  why something wasn't allowed.
    /// </remarks>
    internal static class DebugLog
    {
        const int Max = 80;
        static readonly List<Entry> Entries = new List<Entry>(Max);

        internal struct Entry
        {
            internal float At;
            // A short tag the window filters by.
            internal string Kind;
            internal string Text;
            // One mark: > played, + armed, -> chained follow-up, x failed and dropped, ! problem
            internal string Mark;
        }

        internal static IReadOnlyList<Entry> All => Entries;

        internal static void Clear() => Entries.Clear();

        ///<summary>Record an event the window shows; other events are ignored</summary>
        internal static void Note(string name, string detail)
        {
            string kind;
            string mark = ".";
            // Mark defaults to "." (detail) for every case that doesn't set it.
            switch (name)
            {
                case "SYMPTOM":           // a symptom actually played
                    // A played symptom that came from a chain is filed as a chain, so the Chains
                    // filter shows it. The Symptoms filter still includes chains.
                    kind = detail.Contains("(chain from") ? "chain" : "symptom";
                    mark = kind == "chain" ? "->" : ">";
                    break;
                case "SYMPTOM_ARMED":    kind = "symptom"; mark = "+"; break;
                case "SYMPTOM_DROPPED":
                case "SYMPTOM_FAILED":
                case "SYMPTOM_REJECTED":
                    kind = "symptom"; mark = "x"; break;
                case "CHAIN":
                    kind = "chain";
                    // Checked in order: a detail ending in "played" wins over one that also says
                    // "didn't play".
                    mark = detail.EndsWith("played") ? "->" : detail.Contains("didn't play") ? "x" : ".";
                    break;
                case "PRESENCE_EVENT":
                case "PRESENCE":
                case "PRESENCE_END":
                    kind = "presence";
                    // Only the presence actually appearing counts as played; its other events are
                    // details.
                    mark = name == "PRESENCE" ? ">" : ".";
                    break;
                case "REVIVED":
                case "TEAMMATE_DIED":
                case "RELAX":
                case "RELIEF":
                case "BOUNCE":
                case "DAMAGE":
                case "MOOD":
                case "ECHO":
                case "FEAR_JUMP":
                case "TEAMMATE_DIED_NEARBY":
                case "TEAMMATE_DIED_SHIP":
                    kind = "meter"; break;
                case "PROMPT_MISSING":
                case "SANITY_ERROR":
                    kind = "problem"; mark = "!"; break;
                case "FLICKER":
                case "FAKE_DOOR_END":
                case "PHANTOM_SOUND":
                case "PHANTOM_STEPS":
                case "LOST_TIME_END":
                case "FAKE_DOOR_AFTER":
                case "PHANTOM_HIT_END":
                case "PHANTOM_WALKIE":
                case "VANISH":
                case "FAKE_DOOR":
                case "LOST_TIME":
                case "PHANTOM_WALKIE_REPLY":
                case "PHANTOM_HIT_HEALED":
                case "PHANTOM_WALKIE_END":
                case "VANISH_END":
                case "PHANTOM_HIT":
                case "PHANTOM_STEPS_END":
                    kind = "symptom"; break;
                default:
                    // Unlisted names are not recorded at all, so a new event name must be added
                    // here to show in the window.
                    return;
            }
            // Oldest first: dropping index 0 keeps only the latest 80 entries, and the list never
            // grows past its starting capacity.
            if (Entries.Count >= Max)
                Entries.RemoveAt(0);
            Entries.Add(new Entry { At = UnityEngine.Time.time, Kind = kind, Mark = mark, Text = Label(name) + detail });
        }

        static string Label(string name)
        {
            switch (name)
            {
                case "SYMPTOM": case "SYMPTOM_ARMED": case "CHAIN": case "PRESENCE_EVENT":
                    // Played and chain events carry no prefix, so the detail reads on its own.
                    // Armed is marked in the text as well as by the mark.
                    return name == "SYMPTOM_ARMED" ? "armed " : "";
                case "SYMPTOM_DROPPED": return "dropped ";
                case "SYMPTOM_FAILED": return "failed ";
                case "SYMPTOM_REJECTED": return "";
                // For example, TEAMMATE_DIED_SHIP becomes "teammate died ship: ".
                default: return name.ToLowerInvariant().Replace('_', ' ') + ": ";
            }
        }
    }
}
