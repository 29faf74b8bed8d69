/*
 * The launcher's two languages. Every text is written in place as a Turkish and an English pair,
 * and T returns the one that matches Lang. MainWindow sets Lang from the saved or picked language.
 */
using System;

namespace FenbeTec
{
    internal static class L
    {
        /// <summary>
        /// "tr" or "en". Any value other than "en" reads as Turkish.
        /// </summary>
        public static string Lang { get; set; } = "tr";

        public static bool IsEn { get { return string.Equals(Lang, "en", StringComparison.OrdinalIgnoreCase); } }

        public static string T(string tr, string en) { return IsEn ? en : tr; }
    }
}
