/*
 * Builds minimal XSL-FO documents as strings for the tests to render, plus one document that does
 * not parse.
 */
namespace XF.Tests
{
    /// <summary>Sample XSL-FO documents the tests render.</summary>
    static class Documents
    {
        /// <summary>
        /// Each argument becomes its own page sequence holding one block, all on the single A4
        /// master, so Fo("A", "B") gives two sequences. The text is inserted unescaped.
        /// </summary>
        public static string Fo(params string[] pageTexts)
        {
            string sequences = "";
            foreach (string text in pageTexts)
                sequences += "<fo:page-sequence master-reference='A4'><fo:flow flow-name='xsl-region-body'><fo:block>" + text + "</fo:block></fo:flow></fo:page-sequence>";
            return "<fo:root xmlns:fo='http://www.w3.org/1999/XSL/Format'><fo:layout-master-set>"
                + "<fo:simple-page-master master-name='A4' page-width='210mm' page-height='297mm'><fo:region-body/></fo:simple-page-master>"
                + "</fo:layout-master-set>" + sequences + "</fo:root>";
        }

        /// <summary>
        /// Neither the block nor the root is ever closed, so the XML cannot be parsed.
        /// </summary>
        public const string Malformed = "<fo:root xmlns:fo='http://www.w3.org/1999/XSL/Format'><fo:block>";
    }
}
