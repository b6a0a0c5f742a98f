namespace InvExport;

/// <summary>The export features a licence can unlock.</summary>
internal enum Feature { BatchPdf, IPart, ManyFiles }
