/*
 * The kinds of status card that Toast shows; each picks the badge colour and glyph.
 */
namespace TextTyper;

internal enum ToastKind { Ok, Warn, Error, Info }
