using UnityEngine;

namespace RoomHop
{
    /// <summary>The bunny icon.</summary>
    internal static class Icon
    {
        /// <summary>16x16, one letter per pixel.</summary>
        public static readonly string[] Pixels =
        {
            "...KKK....KKK...",
            "..KWWWK..KWWWK..",
            "..KWSWK..KWSWK..",
            "..KWSWK..KWSWK..",
            "..KWSWK..KWSWK..",
            ".KKWWWKKKKWWWKK.",
            ".KWWWWWWWWWWWWK.",
            ".KWWKWWWWWWKWWK.",
            ".KWWKWWWWWWKWWK.",
            ".KWSWWWSSWWWSWK.",
            ".KWWWWWWWWWWWWK.",
            "..KWWWWWWWWWWK..",
            "...KKKKKKKKKK...",
            "................",
            "....DDDDDDDD....",
            "................",
        };
    }
}
