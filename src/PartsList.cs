using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MiniExcel = MiniExcelLibs.MiniExcel;
using ExcelType = MiniExcelLibs.ExcelType;

namespace InvExport
{
    /// <summary>
    /// The parts list written with an export: one line per row, the columns set in
    /// Settings → Parts list, as xlsx or csv.
    /// </summary>
    public static class PartsList
    {
        /// <summary>
        /// The header row goes in only when ListHeaders is set. The target folder is created, and
        /// an existing file is overwritten.
        /// </summary>
        public static void Write(string path, List<PartRow> rows, Settings s)
        {
            var lines = new List<string[]>();
            if (s.ListHeaders) lines.Add(s.ListColumns.Select(c => c.Header).ToArray());
            lines.AddRange(Lines(rows, s));

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // one dictionary per line, keyed by column position, so headers may repeat or be empty
            var sheet = lines.Select(l => (IDictionary<string, object>)l.Select((v, i) => (k: "C" + i, v))
                                                     .ToDictionary(x => x.k, x => (object)x.v)).ToList();
            // printHeader is false because the header, if any, is already the first line; the C0,
            // C1… keys are never written.
            MiniExcel.SaveAs(path, sheet, printHeader: false,
                excelType: s.ListAsCsv ? ExcelType.CSV : ExcelType.XLSX, overwriteFile: true);
        }

        /// <summary>The first data lines, for the preview in Settings.</summary>
        public static IEnumerable<string[]> Preview(List<PartRow> rows, Settings s, int max) => Lines(rows, s).Take(max);

        private static IEnumerable<string[]> Lines(List<PartRow> rows, Settings s)
        {
            // ListRows: 1 keeps sheet metal only, 2 keeps rows that produced a DXF or DWG, and any
            // other value keeps all rows.
            IEnumerable<PartRow> list = rows.Where(r => s.ListRows switch
            {
                1 => r.IsSheetMetal,
                2 => r.OutFiles.ContainsKey("DXF") || r.OutFiles.ContainsKey("DWG"),
                _ => true,
            });
            if (s.ListPartsOnly) list = list.Where(r => r.Kind != RowKind.Assembly);

            var text = StringComparer.OrdinalIgnoreCase;
            // OrderBy is stable, so rows with equal keys keep scan order. Sort 0 leaves scan order
            // unchanged.
            list = s.ListSort switch
            {
                1 => list.OrderBy(r => r.Get("Material"), text).ThenBy(Thickness).ThenBy(r => r.PartNumber, text),
                2 => list.OrderBy(Thickness).ThenBy(r => r.Get("Material"), text).ThenBy(r => r.PartNumber, text),
                3 => list.OrderBy(r => r.PartNumber, text),
                _ => list,
            };
            return list.Select(r => s.ListColumns.Select(c => Naming.Text(c.Template, r)).ToArray());
        }

        // numeric, from Thickness_mm; parts without a thickness go last
        private static double Thickness(PartRow r)
            => double.TryParse(r.Get("Thickness_mm"), NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : double.MaxValue;
    }
}
