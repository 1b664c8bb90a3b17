/*
 * Immutable positional record holding one numbering level's settings, compared by value.
 */
namespace MiniSoftware;

/// <summary>
/// Only the first four values are required; the rest take the defaults shown.
/// </summary>
internal sealed record DocxNumberingLevelDef(
	int Ilvl,
	string NumFmt,
	string LvlText,
	int Start,
	float IndentLeft = 0f,
	float Hanging = 0f,
	string? FontName = null,
	bool Bold = false,
	string Suff = "tab"
);
