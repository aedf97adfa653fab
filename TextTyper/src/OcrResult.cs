/*
 * Holds one text-recognition result; Ok is true exactly when Error is null, and Votes optionally
 * lists each reading's text, scale and variant.
 */
using System.Collections.Generic;

namespace TextTyper
{
    /// <summary>
    /// Ergebnis der Texterkennung: erkannter Text, Sprache, Durchlauf und ggf. Fehler.
    /// </summary>
    internal sealed record OcrResult(string Text, string Language, string Pass, string Error = null)
    {
        public List<(string Text, double Scale, string Variant)> Votes { get; init; }

        public bool Ok => Error == null;
    }
}
