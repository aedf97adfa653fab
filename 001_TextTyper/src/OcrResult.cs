/*
 * Holds one text-recognition result; Ok is true exactly when Error is null, and Votes optionally
 * lists each pass's confidence and text.
 */
using System.Collections.Generic;

namespace TextTyper
{
    /// <summary>
    /// Ergebnis der Texterkennung: erkannter Text, Sprache, Durchlauf und ggf. Fehler.
    /// </summary>
    internal sealed record OcrResult(string Text, string Language, string Pass, string Error = null)
    {
        public List<(string Pass, double Confidence, string Text)> Votes { get; init; }

        public bool Ok => Error == null;
    }
}
