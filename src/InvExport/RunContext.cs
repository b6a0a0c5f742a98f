namespace InvExport;

using Inventor;

/// <summary>One manifest row: a part, sheet-metal part, assembly, or factory config row.</summary>
public enum RowKind { Part, SheetMetal, Assembly, FactoryRow }
