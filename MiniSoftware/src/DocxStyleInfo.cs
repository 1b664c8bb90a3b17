/*
 * Holds one set of formatting settings (font, spacing, alignment and indents) as an immutable
 * record whose parameters each have a default.
 */
using System.Collections.Immutable;
using System.Xml.XPath;

namespace MiniSoftware;

/// <summary>
/// As a positional record it compares by value, and a with expression yields a copy with only the
/// named settings changed.
/// </summary>
internal sealed record DocxStyleInfo(
    float FontSize = 11f,
    bool Bold = false,
    bool Italic = false,
    PdfColor? Color = null,
    string Alignment = "",
    float SpacingBefore = 0f,
    float SpacingAfter = -1f,
    bool Caps = false,
    float LineSpacing = 0f,
    bool LineSpacingAbsolute = false,
    bool LineSpacingExact = false,
    bool ContextualSpacing = false,
    string? FontName = null,
    float CharSpacing = 0f,
    bool KeepNext = false,
    string? VerticalAlign = null,
    float IndentLeft = 0f,
    float IndentRight = 0f,
    float IndentFirstLine = 0f,
    bool HasIndentLeft = false,
    bool HasIndentRight = false,
    bool HasIndentFirstLine = false);
