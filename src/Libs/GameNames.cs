/*
 * Turns the raw class and server integers into display names, with a numbered fallback label for
 * any ID the tables lack.
 */
using System.Collections.Generic;

namespace Quavilia.Libs
{
    /// <summary>Friendly names for the class and server IDs stored as raw integers.</summary>
    internal static class GameNames
    {
        /// <summary>
        /// Class IDs are sparse: 13, 14, 18 and 22 have no entry, so Class returns "Class 13" and
        /// so on for them.
        /// </summary>
        public static readonly Dictionary<int, string> Classes = new Dictionary<int, string>
        {
            { 0, "Warrior" }, { 1, "Hashashin" }, { 2, "Sage" },    { 3, "Wukong" },
            { 4, "Ranger" },  { 5, "Guardian" },  { 6, "Scholar" }, { 7, "Drakania" },
            { 8, "Sorceress" }, { 9, "Nova" },  { 10, "Corsair" },  { 11, "Lahn" },
            { 12, "Berserker" }, { 15, "Maegu" }, { 16, "Tamer" },  { 17, "Shai" },
            { 19, "Striker" },  { 20, "Musa" },  { 21, "Maehwa" },  { 23, "Mystic" },
            { 24, "Valkyrie" }, { 25, "Kunoichi" }, { 26, "Ninja" }, { 27, "Dark Knight" },
            { 28, "Wizard" },   { 29, "Archer" },  { 30, "Woosa" },  { 31, "Witch" },
            { 32, "Seraph" },   { 33, "Dosa" },    { 34, "Deadeye" }, { 35, "Agent" }
        };

        /// <summary>
        /// Only two server IDs are listed; any other ID reaches the fallback in Server.
        /// </summary>
        public static readonly Dictionary<int, string> Servers = new Dictionary<int, string>
        {
            { 10, "World" },
            { 11, "Marni" }
        };

        /// <summary>
        /// Lookup never throws for an unknown ID; for example Class(99) returns "Class 99" and
        /// Server(3) returns "Server 3".
        /// </summary>
        public static string Class(int id)
            => Classes.TryGetValue(id, out var name) ? name : "Class " + id;

        public static string Server(int id)
            => Servers.TryGetValue(id, out var name) ? name : "Server " + id;
    }
}
