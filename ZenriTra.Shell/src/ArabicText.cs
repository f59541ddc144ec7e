namespace ZenriTra.Shell
{
    /// <summary>
    /// Arabic text detection for layout. A text block does not switch itself to
    /// a right-to-left reading order for Arabic, so a leading digit or number would
    /// be read first and mangle the sentence.
    /// Pure logic, no UI reference, so it is testable.
    /// </summary>
    public static class ArabicText
    {
        /// <summary>
        /// True when the string holds an Arabic-script letter: the Arabic block,
        /// the supplement, or the presentation forms the PDF text comes forward as.
        /// Digits and punctuation alone are not Arabic, so a number-led document in
        /// any other script stays left to right.
        /// </summary>
        public static bool Contains(string s)
        {
            // A null string throws here; an empty string returns false. Each char is one UTF-16
            // unit, so only these four ranges count and any letter outside them is not Arabic.
            foreach (var c in s)
            {
                if ((c >= '\u0600' && c <= '\u06FF') // Arabic
                    || (c >= '\u0750' && c <= '\u077F') // Arabic Supplement
                    || (c >= '\uFB50' && c <= '\uFDFF') // Presentation Forms-A
                    || (c >= '\uFE70' && c <= '\uFEFF')) // Presentation Forms-B
                    return true;
            }
            // Reached only when no char fell in any range, so the first hit ends the scan.
            return false;
        }
    }
}
