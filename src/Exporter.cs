/*
 * Exports parts from Inventor to STEP, DXF or DWG flat patterns, flat-pattern STEP and drawing
 * PDF, one row per Export call. Export opens or generates the model, runs each requested format
 * through a local wrapper, and turns every failure into a Problems entry instead of stopping.
 * Target builds the output paths: it fills in the name templates, keeps paths unique among those
 * already handed out, and applies the Overwrite setting to files already on disk. Documents are
 * opened through Open, which records those that were not open when the constructor ran, so
 * CloseOpened and Dispose close only those. The constructor turns SilentOperation on and Dispose
 * restores the earlier value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using Inventor;
using Point = Inventor.Point;
using TextBox = Inventor.TextBox;

namespace InvExport
{
    /// <summary>
    /// Does the actual exporting.
    ///
    /// Everything is wrapped: a problem on one format or one part never stops the batch.
    ///
    /// Documents that Inventor had to open because of us are closed again in Dispose();
    /// the ones the user already had open are left alone. Text sketches added here are
    /// deleted again and the document's dirty flag restored.
    /// </summary>
    public class Exporter : IDisposable
    {
        // Add-in ids fixed by Autodesk (STEP and PDF translators).
        private const string StepId = "{90AF7F40-0C01-11D5-8E83-0010B541CD80}";
        private const string PdfId = "{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}";

        private readonly Inventor.Application _app;
        private readonly Settings _s;
        private readonly string _out;
        /// <summary>
        /// Full file names of the documents that were open when the constructor ran; Open uses this
        /// set to decide which documents it must close later. Paths are compared
        /// case-insensitively.
        /// </summary>
        private readonly HashSet<string> _openBefore = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every path that Target has handed out during this exporter's life. It is the source of
        /// the _2, _3 suffixes that keep two rows from writing to the same file.
        /// </summary>
        private readonly HashSet<string> _written = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Documents opened by Open that were not open before, keyed by path. Open returns an entry
        /// from here instead of opening the file again, and CloseOpened closes and empties it.
        /// </summary>
        private readonly Dictionary<string, Document> _openedByUs = new(StringComparer.OrdinalIgnoreCase);
        private readonly bool _silentBefore;
        /// <summary>
        /// Reset at the start of each Export. It counts DXF text and iProperty failures, which show
        /// up as "⚠" but do not mark the row failed.
        /// </summary>
        private int warnings;

        /// <summary>
        /// Problems collected during this export: part, what failed, the message, how to fix it.
        /// One entry per failure.
        /// </summary>
        public List<(PartRow Row, string What, string Message, string Hint)> Problems { get; } = new();

        public Exporter(Inventor.Application app, Settings s, string outFolder)
        {
            _app = app;
            _s = s;
            _out = outFolder;
            Documents docs = app.Documents;
            // The Inventor Documents collection is indexed from 1, not 0.
            for (int i = 1; i <= docs.Count; i++)
            {
                // A document whose name cannot be read is skipped and is not recorded as open
                // before.
                try { _openBefore.Add(docs.Item[i].FullFileName); } catch { }
            }
            _silentBefore = app.SilentOperation;
            // Stays on until Dispose puts the previous value back.
            app.SilentOperation = true;
        }

        // ------------------------------------------------------------------

        public string Export(PartRow r, Formats f)
        {
            var done = new List<string>();
            int errors = 0;
            warnings = 0;
            // Both output collections are cleared so the row lists only the files from this run.
            r.OutputFiles.Clear();
            r.OutFiles.Clear();
            Document? model = null;

            // The model is opened only for formats that need it. A PDF-only export never touches
            // the model.
            if (f.Step || f.Dxf || f.Flat)
            {
                try
                {
                    model = GetModel(r);
                }
                catch (Exception ex)
                {
                    Report(r, "Model", ex, "Make sure the file exists and opens in Inventor without errors.");
                    r.Failed = true;
                    // When the model cannot be opened, the row ends here and no format is tried,
                    // PDF included.
                    return "✖ model could not be opened";
                }
            }

            if (f.Step && model != null)
                RunFormat("STEP",
                     "Open the model, rebuild it (Ctrl+Shift+Q), save and export again.",
                     () => SaveStep(model, Target(_s.NameStep, r, ".stp")));

            if (f.Dxf && model != null)
                RunFormat(_s.FlatAsDwg ? "DWG" : "DXF",
                     "Open the part, check the flat pattern on the Flat Pattern tab, save and export again.",
                     () => SaveDxf((PartDocument)model, Target(_s.NameDxf, r,
                                   _s.FlatAsDwg ? ".dwg" : ".dxf"), r));

            if (f.Flat && model != null)
                RunFormat("Flat STEP",
                     "Open the part, check the flat pattern on the Flat Pattern tab, save and export again.",
                     () => SaveFlatStep((PartDocument)model, Target(_s.NameFlatStep, r, ".stp")));

            if (f.Pdf)
                RunFormat("PDF",
                     "Open the drawing, make sure all views are up to date, save it and export again.",
                     () => SavePdf(r.DrawingPath, Target(_s.NamePdf, r, ".pdf")));

            // Only runs when the setting is on, the row allows DXF and the model is a part. A
            // failure here counts as a warning, not an error.
            if (_s.WriteFlatIProps && r.CanDxf && model is PartDocument flatPart)
            {
                try { WriteFlatProps(flatPart, r); }
                catch (Exception ex)
                {
                    warnings++;
                    Report(r, "iProperties", ex,
                        "Flat size could not be saved into the part. If it is checked in to Vault, check it out first.");
                }
            }

            r.Failed = errors > 0;
            // For example, STEP and DXF succeed and the DXF text fails: the result is "⚠ STEP, DXF
            // (1 warning)".
            if (errors == 0 && warnings > 0) return "⚠ " + string.Join(", ", done) + $" ({warnings} warning)";
            if (errors == 0) return "✔ " + string.Join(", ", done);
            // For example, STEP succeeds and PDF fails: done is ["STEP"] and errors is 1, so the
            // result is "⚠ STEP ok, 1 failed (click for details)". With nothing done it is "✖ 1
            // failed (click for details)".
            return (done.Count > 0 ? "⚠ " + string.Join(", ", done) + " ok, " : "✖ ")
                   + errors + " failed (click for details)";

            // Runs one format, records the file, logs the failure with a hint and keeps going.
            void RunFormat(string what, string hint, Func<string> run)
            {
                try
                {
                    // run calls Target, so a path or existing-file problem is counted as a failure
                    // of this format, just like a translator error.
                    string path = run();
                    r.OutputFiles.Add(path);
                    // Keyed by the format label, for example "DWG" or "Flat STEP", so a later
                    // write under the same label replaces the earlier path.
                    r.OutFiles[what] = path;
                    done.Add(what);
                }
                catch (Exception ex)
                {
                    errors++;
                    Report(r, what, ex, hint);
                }
            }
        }

        /// <summary>
        /// One problem: the part, what failed, the message and a concrete thing to try.
        /// </summary>
        private void Report(PartRow r, string what, Exception ex, string defaultHint)
        {
            string message = ex.Message;
            string hint = defaultHint;

            FriendlyException? own = ex as FriendlyException;
            // A FriendlyException keeps its own message and supplies its own hint in place of the
            // format's default hint.
            if (own != null)
            {
                hint = own.Hint;
            }
            else if (ex is IOException)
            {
                message = "The target file is in use.";
                hint = "Close it in the other program (AutoCAD, Acrobat, a viewer...) and export again.";
            }
            else if (ex is UnauthorizedAccessException)
            {
                message = "No permission to write to the export folder.";
                hint = "Choose another export folder, or ask IT for write access.";
            }
            else if (ex is System.Runtime.InteropServices.COMException)
            {
                // The format's default hint is kept; only Inventor's text is wrapped in a readable
                // sentence.
                message = "Inventor reported an error (" + ex.Message.Trim() + ").";
            }

            Problems.Add((r, what, message, hint));
        }

        // ------------------------------------------------------------------ paths

        /// <summary>folder that the filename template is evaluated in</summary>
        private string BaseFolder(PartRow r)
        {
            // With NextToModel on, files go beside the model. The export folder is used when the
            // model path has no directory part.
            string dir = _s.NextToModel
                ? (Path.GetDirectoryName(r.ModelPath) ?? _out)
                : _out;
            // The subfolder is added only when it is enabled and not blank, and it is trimmed
            // first. For example, a model in Parts with SubFolder " DXF " gives Parts\DXF.
            if (_s.UseSubFolder && !string.IsNullOrWhiteSpace(_s.SubFolder))
                dir = Path.Combine(dir, _s.SubFolder.Trim());
            return dir;
        }

        private string Target(string template, PartRow r, string ext)
        {
            string name = Naming.Build(template, r);
            string dir = BaseFolder(r);
            string path = Path.Combine(dir, name + ext);

            // Uniqueness applies only among paths handed out by this exporter, not against files
            // on disk. For example, three rows that all give "A" with ".stp" get A.stp, then
            // A_2.stp, then A_3.stp.
            if (_written.Contains(path))
            {
                int n = 2;
                string head = Path.Combine(dir, name);
                while (_written.Contains(path = $"{head}_{n}{ext}")) n++;
            }
            _written.Add(path);

            // Creates the base folder and any subfolder if they do not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (File.Exists(path))
            {
                // Without Overwrite, an existing file stops this format. With it, the read-only
                // attribute is cleared first so the delete can succeed.
                if (!_s.Overwrite)
                    throw new FriendlyException("File already exists: " + Path.GetFileName(path),
                        "Turn on 'Overwrite existing files' in Settings, or delete the old file.");
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            return path;
        }

        private Document Open(string path)
        {
            // A document this exporter already opened is reused. A document that was open before
            // is fetched through Documents.Open each time and is never tracked.
            if (_openedByUs.TryGetValue(path, out Document? already)) return already;
            if (!File.Exists(path))
                throw new FriendlyException("File not found: " + path,
                    "The file was moved or renamed. Press Refresh (F5) to reload the list.");
            // The second argument opens the document invisibly.
            Document doc = _app.Documents.Open(path, false);
            if (!_openBefore.Contains(path)) _openedByUs[path] = doc;
            return doc;
        }

        // ------------------------------------------------------------------ models

        /// <summary>Active iPart member = member document; table fallback = generate the member.</summary>
        private Document GetModel(PartRow r)
        {
            // Plain parts, and any row that is not an iPart factory row, open the model file
            // directly.
            if (r.Kind != RowKind.FactoryRow)
                return Open(r.ModelPath);

            PartDocument factory = (PartDocument)Open(r.ModelPath);
            iPartFactory fac = factory.ComponentDefinition.iPartFactory;
            // The factory row picks its member by FactoryRowIndex in the iPart table.
            iPartTableRow tr = fac.TableRows[r.FactoryRowIndex];

            string? path = null;
            // CreateMember can throw for a row. The error is swallowed and path stays null, which
            // leads to the cache lookup below.
            try { path = fac.CreateMember(tr)?.ReferencedDocumentDescriptor?.FullDocumentName; }
            catch { /* not valid for this row */ }

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                // Not valid right now — reuse the member Inventor already generated, if any.
                string cache = fac.MemberCacheDir;
                // Looks for the member in the factory's member cache, trying MemberName first and
                // then PartName. For example, a member named Bolt-M8 gives <cache>\Bolt-M8.ipt. A
                // null PartName is skipped by the check below.
                foreach (string name in new[] { tr.MemberName, SafePartName(tr) })
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    string p = Path.Combine(cache, name + ".ipt");
                    if (File.Exists(p)) { path = p; break; }
                }
            }

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new FriendlyException(
                    "iPart member '" + r.MemberName + "' could not be generated.",
                    "Open the iPart factory, right-click the member in the Table and choose "
                    + "'Generate Files', then export again.");

            // Opened through Open, so the member is closed in CloseOpened unless it was already
            // open.
            return Open(path);
        }

        private static string? SafePartName(iPartTableRow tr)
        {
            // A row whose PartName cannot be read returns null, which the caller skips.
            try { return tr.PartName; } catch { return null; }
        }

        // ------------------------------------------------------------------ STEP

        private string SaveStep(Document doc, string path)
        {
            // The protocol setting is applied only if the STEP translator reports that it has
            // options; see Translate.
            Translate(StepId, doc, path, o => o.Value["ApplicationProtocolType"] = _s.StepProtocol);
            return path;
        }

        // ------------------------------------------------------------------ DXF / flat pattern

        private string SaveDxf(PartDocument pd, string path, PartRow r)
        {
            // Runs first, so a part that is not sheet metal, or one that cannot be unfolded, fails
            // the DXF/DWG format before any file is written.
            SheetMetalComponentDefinition sm = EnsureFlat(pd);

            PlanarSketch? txt = null;
            // The dirty state is captured before the text sketch is added, so the finally block
            // can tell whether the part was already modified.
            bool wasDirty = pd.Dirty;
            try
            {
                // Text is added only when DxfAddText is on and DxfCustom is blank.
                if (_s.DxfAddText && string.IsNullOrWhiteSpace(_s.DxfCustom))
                {
                    // A text failure is counted as a warning, and the flat pattern is still
                    // written without the text.
                    try { txt = AddFlatText(sm, Naming.Text(_s.DxfTextTemplate, r)); }
                    catch (Exception ex)
                    {
                        warnings++;
                        Report(r, "DXF text", ex,
                            "The file was exported without the text. Check that the flat pattern has a flat top face.");
                    }
                }
                // The writer options are built from the settings and the row's Bend value.
                sm.DataIO.WriteDataToFile(_s.BuildDxfOptions(r.Bend), path);
            }
            finally
            {
                // The finally block removes the sketch even if the write threw. Dirty is reset
                // only when the part was clean before, so the added-and-removed sketch does not
                // leave it marked as modified.
                if (txt != null)
                {
                    try { txt.Delete(); } catch { }
                    try { if (!wasDirty) pd.Dirty = false; } catch { }
                }
            }

            if (!File.Exists(path)) throw new Exception("flat pattern file not written");
            return path;
        }

        /// <summary>Text sketch on the flat pattern's top face, centred on the body.</summary>
        private PlanarSketch? AddFlatText(SheetMetalComponentDefinition sm, string text)
        {
            // Blank text adds nothing and returns null, so SaveDxf has no sketch to delete.
            if (string.IsNullOrWhiteSpace(text)) return null;

            FlatPattern fp = sm.FlatPattern;
            PlanarSketch sk = fp.Sketches.Add(fp.TopFace, false);

            TransientGeometry g = _app.TransientGeometry;
            // The text is centred on the flat pattern's range box in X and Y and placed at its top
            // Z, then mapped into sketch coordinates.
            Box rb = fp.RangeBox;
            Point mc = g.CreatePoint(
                (rb.MinPoint.X + rb.MaxPoint.X) / 2,
                (rb.MinPoint.Y + rb.MaxPoint.Y) / 2,
                rb.MaxPoint.Z);
            Point2d sp = sk.ModelToSketchSpace(mc);

            // The text is escaped because it is also placed inside the StyleOverride markup below.
            TextBox tb = sk.TextBoxes.AddFitted(sp, SecurityElement.Escape(text));
            tb.HorizontalJustification = HorizontalTextAlignmentEnum.kAlignTextCenter;
            tb.VerticalJustification = VerticalTextAlignmentEnum.kAlignTextMiddle;

            // Inventor works in centimetres. For example, 3 mm gives 0.3. Any value below 0.5 mm
            // is raised to 0.5 mm, which gives 0.05.
            double h = Math.Max(0.5, _s.DxfTextHeightMm) / 10.0; // Inventor works in cm
            // Invariant culture keeps the decimal point a period, so "0.3" does not become "0,3"
            // in the markup.
            string hs = h.ToString(CultureInfo.InvariantCulture);
            tb.FormattedText =
                $"<StyleOverride FontSize='{hs}'>{SecurityElement.Escape(text)}</StyleOverride>";
            return sk;
        }

        private void WriteFlatProps(PartDocument pd, PartRow r)
        {
            SheetMetalComponentDefinition sm = EnsureFlat(pd);
            // Fills r.Props with the flat-pattern values; the lines below then read them back
            // through r.Get.
            Collector.FlatProps(pd, sm.FlatPattern, r.Props);
            r.HasFlat = true;

            string unit = r.Get("FlatUnit");
            // Appends the unit when one is present. For example, "250" with unit "mm" gives "250
            // mm"; with an empty unit it stays "250".
            string Fmt(string v) => v + (unit != "" ? " " + unit : "");
            PropertySet set = pd.PropertySets["Inventor User Defined Properties"];
            bool changed = SetProp(set, _s.FlatLengthProp, Fmt(r.Get("FlatLength")));
            // |= makes sure both properties are written even when the first one did not change.
            changed |= SetProp(set, _s.FlatWidthProp, Fmt(r.Get("FlatWidth")));
            // Saves when a property changed or when the part was already modified.
            if (changed || pd.Dirty) pd.Save2();
        }

        private static bool SetProp(PropertySet set, string name, string value)
        {
            // A blank property name in Settings turns off writing that property.
            if (string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                // The indexer throws when the property does not exist; the catch then creates it.
                Property p = set[name];
                // Values are compared as strings, so an unchanged value is not written and reports
                // no change.
                if (Convert.ToString(p.Value) == value) return false;
                p.Value = value;
            }
            catch
            {
                set.Add(value, name);
            }
            return true;
        }

        // ------------------------------------------------------------------ flat pattern STEP

        private string SaveFlatStep(PartDocument pd, string path)
        {
            SurfaceBody? body = EnsureFlat(pd).FlatPattern.Body;
            if (body == null)
                throw new FriendlyException("Flat pattern has no solid body.",
                    "Open the flat pattern and check it for errors.");

            // The flat body is copied into a transient body before it is handed to the new
            // document's base feature.
            SurfaceBody bodyCopy = _app.TransientBRep.Copy(body);
            // Creates an invisible, unsaved part from the metric part template to hold the copied
            // body.
            PartDocument tmp = (PartDocument)_app.Documents.Add(
                DocumentTypeEnum.kPartDocumentObject,
                _app.FileManager.GetTemplateFile(
                    DocumentTypeEnum.kPartDocumentObject,
                    SystemOfMeasureEnum.kMetricSystemOfMeasure,
                    DraftingStandardEnum.kDefault_DraftingStandard),
                false);
            try
            {
                NonParametricBaseFeatures features = tmp.ComponentDefinition
                    .Features.NonParametricBaseFeatures;
                NonParametricBaseFeatureDefinition def = features.CreateDefinition();
                ObjectCollection bodies = _app.TransientObjects.CreateObjectCollection();
                bodies.Add(bodyCopy);
                def.BRepEntities = bodies;
                // The body is added as a solid base feature so the STEP export contains a solid.
                def.OutputType = BaseFeatureOutputTypeEnum.kSolidOutputType;
                features.AddByDefinition(def);

                // put the part's number into the temp part, so the STEP gets named nicely
                try
                {
                    PropertySet src = pd.PropertySets["Design Tracking Properties"];
                    PropertySet dst = tmp.PropertySets["Design Tracking Properties"];
                    // Copies Part Number and Description into the temporary part. A failure here
                    // is ignored and the STEP is still written.
                    dst["Part Number"].Value = src["Part Number"].Value;
                    dst["Description"].Value = src["Description"].Value;
                }
                catch { /* not critical */ }

                SaveStep(tmp, path);
            }
            finally
            {
                // The temporary part is always closed without saving. It is not in _openedByUs, so
                // this is the only place it gets closed.
                try { tmp.Close(SkipSave: true); } catch { }
            }
            return path;
        }

        // ------------------------------------------------------------------ PDF

        private string SavePdf(string? drawingPath, string path)
        {
            if (string.IsNullOrEmpty(drawingPath))
                throw new FriendlyException("No drawing found for this part.",
                    "Right-click the row → 'Choose drawing...' or add the drawing folder in Settings.");

            Document doc = Open(drawingPath);
            // A file picked as the drawing can be something other than an Inventor drawing, for
            // example a .dwg saved by another program; that case is rejected here.
            if (doc.DocumentType != DocumentTypeEnum.kDrawingDocumentObject)
                throw new FriendlyException("The selected drawing is not an Inventor drawing.",
                    "Pick an .idw or Inventor .dwg via right-click → 'Choose drawing...'.");

            Translate(PdfId, doc, path, o =>
            {
                o.Value["All_Color_AS_Black"] = _s.PdfAllBlack ? 1 : 0;
                o.Value["Remove_Line_Weights"] = 0;
                o.Value["Vector_Resolution"] = _s.PdfResolution;
                // Exports every sheet and keeps the line weights. Only the colour and resolution
                // come from Settings.
                o.Value["Sheet_Range"] = PrintRangeEnum.kPrintAllSheets;
            });
            return path;
        }

        // ------------------------------------------------------------------ shared

        private void Translate(string addinId, object doc, string path,
                               Action<NameValueMap> setOptions)
        {
            TranslatorAddIn tr = (TranslatorAddIn)_app.ApplicationAddIns.get_ItemById(addinId);
            // A translator add-in that is not active is activated before it is used.
            if (!tr.Activated) tr.Activate();

            TransientObjects to = _app.TransientObjects;
            TranslationContext ctx = to.CreateTranslationContext();
            ctx.Type = IOMechanismEnum.kFileBrowseIOMechanism;
            NameValueMap o = to.CreateNameValueMap();
            // setOptions runs only when the translator reports that it has options for this
            // document; otherwise its defaults are used.
            if (tr.get_HasSaveCopyAsOptions(doc, ctx, o)) setOptions(o);

            DataMedium dm = to.CreateDataMedium();
            dm.FileName = path;
            tr.SaveCopyAs(doc, ctx, o, dm);

            // If the file is missing after SaveCopyAs, the format is treated as failed even though
            // no exception was thrown.
            if (!File.Exists(path))
                throw new Exception("translator produced no file");
        }

        /// <summary>
        /// Flat pattern of a sheet metal part. A missing flat pattern is created with
        /// Unfold (just its ExitEdit() would otherwise fail with 'Parameter is not valid'
        /// and leave the flat pattern open).
        /// </summary>
        private static SheetMetalComponentDefinition EnsureFlat(PartDocument pd)
        {
            // A part that is not sheet metal fails both the DXF and the flat STEP formats with a
            // hint to untick them.
            if (pd.ComponentDefinition is not SheetMetalComponentDefinition sm)
                throw new FriendlyException("This is not a sheet metal part.",
                    "Convert the part to sheet metal, or untick DXF / Flat STEP for it.");

            if (!sm.HasFlatPattern)
            {
                try
                {
                    sm.Unfold();
                    try { sm.FlatPattern.ExitEdit(); } catch { }
                }
                catch (Exception ex)
                {
                    // The original Inventor exception is kept as the inner exception, while the
                    // user sees the readable message and hint.
                    throw new FriendlyException("Inventor could not unfold this part.",
                        "Open the part and create the flat pattern manually "
                        + "(Sheet Metal tab → Create Flat Pattern). Usually an A-side or unfold "
                        + "problem (e.g. a non-unfoldable feature) — fix it, save, export again.", ex);
                }
            }

            // Checked again because Unfold can complete without leaving a flat pattern behind.
            if (!sm.HasFlatPattern)
                throw new FriendlyException("Flat pattern could not be created.",
                    "Open the part and create the flat pattern manually, then save.");

            return sm;
        }

        public void CloseOpened()
        {
            // drawings and assemblies reference their parts, close them first
            var list = new List<Document>(_openedByUs.Values);
            // Sorted ascending by Rank, so drawings are closed first, then assemblies, then parts.
            // A document whose type cannot be read is closed last.
            list.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
            foreach (Document d in list)
                try { d.Close(SkipSave: true); } catch { }
            // After this, nothing is tracked, and a later Open opens a fresh document.
            _openedByUs.Clear();
        }

        private static int Rank(Document d)
        {
            try
            {
                if (d.DocumentType == DocumentTypeEnum.kDrawingDocumentObject) return 0;
                if (d.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject) return 1;
                return 2;
            }
            catch { return 3; }
        }

        public void Dispose()
        {
            // Closes our documents first, then restores SilentOperation. A failure while restoring
            // it is ignored.
            CloseOpened();
            try { _app.SilentOperation = _silentBefore; } catch { }
        }
    }
}
