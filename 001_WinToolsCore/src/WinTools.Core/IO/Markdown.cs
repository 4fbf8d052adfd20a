namespace WinTools.Core;
/// <summary>Block AST of blocks and inlines.</summary>
public record MdHeading(int Level, List<MdInline> Inlines) : MdBlock;
public record MdParagraph(List<MdInline> Inlines) : MdBlock;
public record MdCode(string Lang, string Text, bool Open) : MdBlock;
public record MdQuote(List<MdBlock> Blocks) : MdBlock;
public record MdRule : MdBlock;
public record MdListItem(List<MdBlock> Blocks, bool? Checked);
public record MdList(bool Ordered, int Start, List<MdListItem> Items) : MdBlock;
public record MdTable(List<List<MdInline>> Header, List<List<List<MdInline>>> Rows,
                      List<string> Align) : MdBlock;
public record MdInline(MdStyle Style, string Text, string? Url = null);
