/*
 * Takes the zip path stored in the shared Utils.zipfile field and extracts it to a new temp
 * folder. It then deletes the zip, clears the field and collects every RFA in the extracted tree.
 * Up to two task dialogs narrow the RFAs by units and by hosting method, and only the first
 * remaining RFA is loaded. Family type names come from a same-named TXT file, which either gives a
 * single type or lets the user pick several in a form. All loading runs in one transaction, and
 * afterwards Revit is asked to place the last symbol loaded.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elmebex
{
    /// <summary>
    /// Revit external event handler; Revit calls Execute on its API thread when the event is
    /// raised, and GetName supplies the handler's name.
    /// </summary>
    public class ExternalEventUnzip : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>
        /// Every early exit and every exception only writes a journal comment, so a failure leaves
        /// nothing but journal entries.
        /// </summary>
        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            try
            {
                Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " start ExternalEventUnzip", true);

                if (Utils.zipfile == null)
                {
                    Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " Utils.zipfile == null", true);
                    return;
                }

                if (!System.IO.File.Exists(Utils.zipfile))
                {
                    Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " file does not exist: " + Utils.zipfile, true);
                    return;
                }

                var doc = app.ActiveUIDocument.Document;

                // The folder name gets the first five characters of a new GUID, so each run
                // extracts into a fresh folder instead of colliding with earlier extractions.
                var td = System.IO.Path.Combine(Utils.GetRealTempPath(), "Elmebex-" + System.Guid.NewGuid().ToString().Substring(0, 5));
                System.IO.Compression.ZipFile.ExtractToDirectory(Utils.zipfile, td);
                Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " extracted files to: " + td, true);

                // The zip is deleted and the field cleared right after extraction, so raising the
                // event again without a new zip stops at the null check above.
                System.IO.File.Delete(Utils.zipfile);
                Utils.zipfile = null;

                var files = System.IO.Directory.GetFiles(td, "*.rfa", System.IO.SearchOption.AllDirectories).ToList();

                if (!files.Any())
                {
                    Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " no RFAs found", true);
                    return;
                }

                var selectedRfas = files;

                // Units are asked for only when one separator style has both variants, e.g.
                // a_in.rfa with a_mm.rfa gives true, but a_in.rfa with b-mm.rfa gives false and
                // every file stays selected.
                var mustDecideUnits =
                    (files.Where(q => q.EndsWith("_in.rfa")).Any() &&files.Where(q => q.EndsWith("_mm.rfa")).Any()) ||
                    (files.Where(q => q.EndsWith("-in.rfa")).Any() && files.Where(q => q.EndsWith("-mm.rfa")).Any());

                if (mustDecideUnits)
                {
                    var taskDialog = new Autodesk.Revit.UI.TaskDialog("RFA Download")
                    {
                        MainInstruction = "Select units",
                    };

                    taskDialog.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink1, "Imperial");
                    taskDialog.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink2, "Metric");

                    Autodesk.Revit.UI.TaskDialogResult r = taskDialog.Show();

                    if (r == Autodesk.Revit.UI.TaskDialogResult.Cancel)
                    {
                        return;
                    }

                    // CommandLink1 is Imperial and anything else that isn't Cancel counts as
                    // Metric; the underscore suffix is tried first and the hyphen suffix only if
                    // it matched nothing.
                    if (r == Autodesk.Revit.UI.TaskDialogResult.CommandLink1)
                    {
                        // look for RFA selection ending with _in
                        selectedRfas = files.Where(q => q.EndsWith("_in.rfa")).ToList();

                        if (!selectedRfas.Any()) // look for RFA selection ending with -in
                        {
                            selectedRfas = files.Where(q => q.EndsWith("-in.rfa")).ToList();
                        }
                    }
                    else
                    {
                        // look for RFA selection ending with _mm
                        selectedRfas = files.Where(q => q.EndsWith("_mm.rfa")).ToList();

                        if (!selectedRfas.Any()) // look for RFA selection ending with -mm
                        {
                            selectedRfas = files.Where(q => q.EndsWith("-mm.rfa")).ToList();
                        }
                    }
                }

                // The hosting question appears only when the selection mixes names starting with
                // Non_H and names without it; Face Based keeps the latter, Non Hosted the former.
                if (selectedRfas.Where(q => System.IO.Path.GetFileNameWithoutExtension(q).StartsWith("Non_H")).Any() &&
                    selectedRfas.Where(q => !System.IO.Path.GetFileNameWithoutExtension(q).StartsWith("Non_H")).Any())
                {
                    var taskDialog = new Autodesk.Revit.UI.TaskDialog("RFA Download")
                    {
                        MainInstruction = "Select hosting method",
                    };

                    taskDialog.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink1, "Face Based");
                    taskDialog.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink2, "Non Hosted");

                    Autodesk.Revit.UI.TaskDialogResult r = taskDialog.Show();

                    if (r == Autodesk.Revit.UI.TaskDialogResult.Cancel)
                    {
                        return;
                    }

                    if (r == Autodesk.Revit.UI.TaskDialogResult.CommandLink1)
                    {
                        selectedRfas = selectedRfas.Where(q => !System.IO.Path.GetFileNameWithoutExtension(q).StartsWith("Non_H")).ToList();
                    }
                    else
                    {
                        selectedRfas = selectedRfas.Where(q => System.IO.Path.GetFileNameWithoutExtension(q).StartsWith("Non_H")).ToList();
                    }
                }

                // Only one RFA is loaded even if several remain selected; which one is first
                // depends on the order GetFiles returned.
                var rfa = selectedRfas.FirstOrDefault();

                if (rfa == null)
                {
                    Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " rfa is null", true);
                    return;
                }

                // the txt file with the same name as the rfa file
                var txt = System.IO.Directory.GetFiles(td, "*.txt", System.IO.SearchOption.AllDirectories).FirstOrDefault(q => System.IO.Path.GetFileNameWithoutExtension(q) == System.IO.Path.GetFileNameWithoutExtension(rfa));

                Autodesk.Revit.DB.FamilySymbol symbolLastIteration = null;

                // Both load paths run inside this transaction; returning from the form's Cancel
                // leaves the using block without Commit.
                using (var t = new Autodesk.Revit.DB.Transaction(doc, "Family Load"))
                {
                    t.Start();

                    if (txt == null)
                    {
                        Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " no txt file found", true);

                        // Without a TXT the whole family is loaded and the element of its first
                        // symbol id is kept for placement.
                        var loadedWithoutTxt = doc.LoadFamily(rfa, new Utils.FamilyOption(), out var fw);

                        if (loadedWithoutTxt)
                        {
                            symbolLastIteration = doc.GetElement(fw.GetFamilySymbolIds().First()) as Autodesk.Revit.DB.FamilySymbol;
                            Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " first family type found is loaded", true);
                        }
                    }
                    else
                    {
                        var s = "";

                        // get list of what would be family type names
                        var fts = getFamilyTypeNames(txt);

                        // A single listed type is loaded directly, with no prompt.
                        if (fts.Count == 1)
                        {
                            s = fts.FirstOrDefault();

                            symbolLastIteration = LoadFamilySymbol(doc, rfa, s);

                            Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " only 1 type found and has been loaded", true);
                        }
                        else
                        {
                            Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " prompt user to select family type", true);

                            // With several names the user picks types in FormFamilyType, and each
                            // returned name is loaded in turn.
                            using (var ff = new FormFamilyType(fts))
                            {
                                if (ff.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                                {
                                    return;
                                }

                                var typeNames = ff.getTypeName();

                                foreach (var typeName in typeNames)
                                {
                                    // The variable is overwritten on every pass, so for types A
                                    // and B, a failed load of B leaves null and nothing is placed
                                    // even though A loaded.
                                    symbolLastIteration = LoadFamilySymbol(doc, rfa, typeName);
                                    Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " loaded family type " + typeName, true);
                                }
                            }
                        }
                    }

                    t.Commit();
                }

                // The placement request is posted after the commit, and the user places the
                // instance once this handler has returned.
                if (symbolLastIteration != null)
                {
                    Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " " + symbolLastIteration.Name + " loaded. Now prompt user to place an instance", true);
                    app.ActiveUIDocument.PostRequestForElementTypePlacement(symbolLastIteration);
                }
            }
            catch (System.Exception ex)
            {
                // Message and stack trace are logged separately and the exception is not rethrown,
                // so Revit sees a normal return.
                Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " EXCEPTION: " + ex.Message, true);
                Utils.controlledApp.WriteJournalComment(Utils.journalPrefix + " EXCEPTION: " + ex.StackTrace, true);
            }
        }

        /// <summary>
        /// Loads the single named type from the RFA; on failure it shows an error dialog naming the
        /// file and the type and returns null instead of throwing.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol LoadFamilySymbol(Autodesk.Revit.DB.Document doc, string rfa, string s)
        {
            var loaded = doc.LoadFamilySymbol(rfa, s, new Utils.FamilyOption(), out var fs);

            if (loaded)
            {
                return fs;
            }
            else
            {
                var dialog = new Autodesk.Revit.UI.TaskDialog("Error")
                {
                    MainInstruction = "Cannot load family",
                    MainContent = System.IO.Path.GetFileName(rfa) + System.Environment.NewLine + s
                };

                dialog.Show();
                return null;
            }
        }

        /// <summary>
        /// Reads the first comma-separated column of each line after the header as a type name,
        /// e.g. the line "Type A ",10,20 gives "Type A " after the split, then Type A after
        /// dropping the leading quote and one trailing space.
        /// </summary>
        private static List<string> getFamilyTypeNames(string txt)
        {
            var l = new List<string>();

            using (var sr = new System.IO.StreamReader(txt, System.Text.Encoding.Default))
            {
                // The first line is read and discarded because it is a header row, not a type.
                var line = sr.ReadLine(); // skip header

                while (true)
                {
                    line = sr.ReadLine();

                    if (line == null)
                    {
                        break;
                    }

                    var split = line.Split(',');
                    var first = split[0];

                    if (first.StartsWith("\""))
                    {
                        first = first.Substring(1);
                    }

                    // Each run of three double quotes in the field becomes one double quote.
                    first = first.Replace("\"\"\"", "\"");

                    // Only a single trailing space is removed; a second one would stay in the
                    // name.
                    if (first.EndsWith(" "))
                    {
                        first = first.Substring(0, first.Length - 1);
                    }

                    l.Add(first);
                }
            }

            return l;
        }

        /// <summary>
        /// The name Revit uses to identify this handler.
        /// </summary>
        public string GetName()
        {
            return "ExternalEventUnzip";
        }
    }
}
