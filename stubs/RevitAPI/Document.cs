// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        readonly SortedDictionary<int, Element> elements = new SortedDictionary<int, Element>();
        int nextId = 1000;
        internal Transaction openTransaction;
        internal TransactionGroup openGroup;
        internal readonly List<ElementId> selection = new List<ElementId>();

        public Document()
        {
            Application = new Application { ActiveDocument = this };
            Create = new Creation.Document(this);
        }

        public Application Application { get; }

        public Creation.Document Create { get; }

        public View ActiveView { get; set; }

        internal IEnumerable<Element> Elements => elements.Values.ToList();

        public Element GetElement(ElementId id)
        {
            return id != null && elements.TryGetValue(id.IntegerValue, out var e) ? e : null;
        }

        public Element GetElement(Reference reference)
        {
            return reference == null ? null : GetElement(reference.ElementId);
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            var e = GetElement(id);
            if (e == null)
            {
                throw new ArgumentException("The element does not exist in the document.");
            }
            Record(e, () => elements[id.IntegerValue] = e);
            elements.Remove(id.IntegerValue);
            // Only the given id is returned. Revit's Delete also removes the elements that depend
            // on this one and returns all of the deleted ids.
            return new List<ElementId> { id };
        }

        internal void Add(Element e)
        {
            e.Id = new ElementId(nextId++);
            elements[e.Id.IntegerValue] = e;
            if (openTransaction != null)
            {
                openTransaction.Record(e.Id, () => elements.Remove(e.Id.IntegerValue), true);
            }
        }

        internal void CheckModifiable()
        {
            if (openTransaction == null)
            {
                throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
            }
        }

        /// <summary>
        /// Notes a change of the element in the open transaction, with how to undo it.
        /// </summary>
        internal void Record(Element e, Action undo)
        {
            CheckModifiable();
            openTransaction.Record(e.Id, undo, false);
        }

        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            CheckModifiable();
            family = null;
            if (!File.Exists(filename))
            {
                return false;
            }
            family = FindOrLoadFamily(filename, familyLoadOptions);
            if (!family.GetFamilySymbolIds().Any())
            {
                new FamilySymbol(family, family.Name);
            }
            return true;
        }

        public bool LoadFamilySymbol(string filename, string name, IFamilyLoadOptions familyLoadOptions, out FamilySymbol symbol)
        {
            CheckModifiable();
            symbol = null;
            if (!File.Exists(filename))
            {
                return false;
            }
            var family = FindOrLoadFamily(filename, familyLoadOptions);
            symbol = family.GetFamilySymbolIds().Select(GetElement).Cast<FamilySymbol>().FirstOrDefault(s => s.Name == name)
                ?? new FamilySymbol(family, name);
            return true;
        }

        /// <summary>
        /// The stand-in cannot read an .rfa: the family is named after the file.
        /// </summary>
        Family FindOrLoadFamily(string filename, IFamilyLoadOptions familyLoadOptions)
        {
            var name = Path.GetFileNameWithoutExtension(filename);
            var family = Elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (family != null)
            {
                // Here the family is always reported as not in use, and the overwrite answer is
                // ignored: the loaded family is returned unchanged. Revit tells the handler
                // whether the family is in use and reloads the family when the answer is to
                // overwrite.
                familyLoadOptions.OnFamilyFound(false, out bool overwrite);
                return family;
            }
            return new Family(this, name, BuiltInCategory.OST_GenericModel);
        }

        /// <summary>
        /// The stand-in renders nothing: each view is written as a blank image where Revit would
        /// write it.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            var folder = Path.GetDirectoryName(options.FilePath);
            var prefix = Path.GetFileNameWithoutExtension(options.FilePath);
            foreach (var id in options.GetViewsAndSheets())
            {
                using (var bitmap = new System.Drawing.Bitmap(options.PixelSize, options.PixelSize))
                {
                    bitmap.Save(Path.Combine(folder, prefix + ImageExportOptions.GetFileName(this, id) + ".jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
        }
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed
    }

    public class Transaction : IDisposable
    {
        readonly Document document;
        readonly List<Action> undo = new List<Action>();
        readonly HashSet<ElementId> modified = new HashSet<ElementId>();
        readonly HashSet<ElementId> added = new HashSet<ElementId>();
        TransactionStatus status = TransactionStatus.Uninitialized;

        /// <summary>
        /// The name is ignored in this stub. Revit shows it as the transaction's entry in the undo
        /// list.
        /// </summary>
        public Transaction(Document document, string name)
        {
            this.document = document;
        }

        public TransactionStatus Start()
        {
            if (document.openTransaction != null)
            {
                throw new InvalidOperationException("Starting a new transaction is not permitted while another transaction is open.");
            }
            if (status != TransactionStatus.Uninitialized)
            {
                throw new InvalidOperationException("The transaction has already been started.");
            }
            document.openTransaction = this;
            status = TransactionStatus.Started;
            return status;
        }

        internal void Record(ElementId id, Action undoAction, bool isAddition)
        {
            undo.Add(undoAction);
            if (isAddition)
            {
                added.Add(id);
            }
            else if (!added.Contains(id))
            {
                modified.Add(id);
            }
        }

        /// <summary>
        /// Runs the updaters whose triggers match what changed, while the transaction is still
        /// open, then closes it.
        /// </summary>
        public TransactionStatus Commit()
        {
            CheckStarted();
            // Ids of elements added in this transaction are never passed on, and deleted ids
            // arrive mixed with the changed ones. Revit's updaters learn about additions,
            // deletions and changes separately.
            UpdaterRegistry.Run(document, modified.ToList());
            document.openTransaction = null;
            if (document.openGroup != null)
            {
                document.openGroup.undo.AddRange(undo);
            }
            status = TransactionStatus.Committed;
            return status;
        }

        public TransactionStatus RollBack()
        {
            CheckStarted();
            Undo(undo);
            document.openTransaction = null;
            status = TransactionStatus.RolledBack;
            return status;
        }

        internal static void Undo(List<Action> actions)
        {
            for (int i = actions.Count - 1; i >= 0; i--)
            {
                actions[i]();
            }
            actions.Clear();
        }

        void CheckStarted()
        {
            if (status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }

    public class TransactionGroup : IDisposable
    {
        readonly Document document;
        internal readonly List<Action> undo = new List<Action>();
        TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document, string name)
        {
            this.document = document;
        }

        /// <summary>
        /// Unlike Revit, nothing is checked here. Revit refuses to start a group while a
        /// transaction is open, and it nests groups, while this stub replaces any open group with
        /// the new one.
        /// </summary>
        public TransactionStatus Start()
        {
            document.openGroup = this;
            status = TransactionStatus.Started;
            return status;
        }

        /// <summary>
        /// Here the group is only closed. Revit also merges the group's committed transactions into
        /// a single undo entry.
        /// </summary>
        public TransactionStatus Assimilate()
        {
            document.openGroup = null;
            status = TransactionStatus.Committed;
            return status;
        }

        public TransactionStatus RollBack()
        {
            Transaction.Undo(undo);
            document.openGroup = null;
            status = TransactionStatus.RolledBack;
            return status;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        readonly DB.Document document;

        internal Document(DB.Document document)
        {
            this.document = document;
        }

        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane)
        {
            document.CheckModifiable();
            // The sketch plane is ignored here. Revit places the curve on that plane and rejects a
            // curve that does not lie in it.
            return curve is Line ? new ModelLine(document, curve) : new ModelCurve(document, curve);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public double ShortCurveTolerance => 0.00256;

        /// <summary>
        /// The document the stand-in's user interface works on.
        /// </summary>
        public Document ActiveDocument { get; set; }
    }

    public class ControlledApplication
    {
        /// <summary>
        /// The journal is printed to standard output.
        /// </summary>
        public void WriteJournalComment(string comment, bool timeStamp)
        {
            Console.WriteLine("' " + (timeStamp ? DateTime.Now.ToString("HH:mm:ss ") : "") + comment);
        }
    }
}
