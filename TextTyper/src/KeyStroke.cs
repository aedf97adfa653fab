using System.Windows.Forms;

namespace TextTyper;

/// <summary>Ein Tastenanschlag am Zielsystem-Layout: Scancode + Grossschrift + AltGr-Ebene.</summary>
readonly record struct KeyStroke(ushort Scan, bool Shift, bool AltGr);
