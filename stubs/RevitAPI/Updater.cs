// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        readonly Guid guid;

        public AddInId(Guid guid)
        {
            this.guid = guid;
        }

        public Guid GetGUID()
        {
            return guid;
        }
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid guid)
        {
            AddInId = addInId;
            Guid = guid;
        }

        public AddInId AddInId { get; }

        public Guid Guid { get; }

        public override bool Equals(object obj)
        {
            return obj is UpdaterId other && other.Guid == Guid && other.AddInId.GetGUID() == AddInId.GetGUID();
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }
    }

    public enum ChangePriority
    {
        FloorsRoofsStructuralWalls,
        DoorsOpeningsWindows,
        Annotations,
        Views
    }

    public class ChangeType
    {
        internal ChangeType(bool onAddition, bool onModification)
        {
            OnAddition = onAddition;
            OnModification = onModification;
        }

        internal bool OnAddition { get; }

        internal bool OnModification { get; }
    }

    public partial class Element
    {
        public static ChangeType GetChangeTypeAny()
        {
            return new ChangeType(true, true);
        }

        public static ChangeType GetChangeTypeElementAddition()
        {
            return new ChangeType(true, false);
        }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);

        string GetAdditionalInformation();

        ChangePriority GetChangePriority();

        UpdaterId GetUpdaterId();

        string GetUpdaterName();
    }

    public class UpdaterData
    {
        readonly Document document;
        readonly ICollection<ElementId> added;
        readonly ICollection<ElementId> modified;

        internal UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> modified)
        {
            this.document = document;
            this.added = added;
            this.modified = modified;
        }

        public Document GetDocument()
        {
            return document;
        }

        public ICollection<ElementId> GetAddedElementIds()
        {
            return added.ToList();
        }

        public ICollection<ElementId> GetModifiedElementIds()
        {
            return modified.ToList();
        }
    }

    public static class UpdaterRegistry
    {
        class Trigger
        {
            public ElementFilter Filter;
            public ChangeType Change;
        }

        static readonly Dictionary<UpdaterId, IUpdater> updaters = new Dictionary<UpdaterId, IUpdater>();
        static readonly Dictionary<UpdaterId, List<Trigger>> triggers = new Dictionary<UpdaterId, List<Trigger>>();

        public static void RegisterUpdater(IUpdater updater)
        {
            var id = updater.GetUpdaterId();
            if (updaters.ContainsKey(id))
            {
                throw new InvalidOperationException("The updater is already registered.");
            }
            updaters[id] = updater;
            triggers[id] = new List<Trigger>();
        }

        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            RegisterUpdater(updater);
        }

        public static bool IsUpdaterRegistered(UpdaterId id)
        {
            return updaters.ContainsKey(id);
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            if (!updaters.ContainsKey(id))
            {
                throw new ArgumentException("The updater is not registered.");
            }
            triggers[id].Add(new Trigger { Filter = filter, Change = change });
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            updaters.Remove(id);
            triggers.Remove(id);
        }

        /// <summary>
        /// Called by Transaction.Commit: each updater whose trigger passes a changed element runs
        /// once with the elements it matched.
        /// </summary>
        internal static void Run(Document document, List<ElementId> added, List<ElementId> modified)
        {
            foreach (var pair in updaters.ToList())
            {
                var ts = triggers[pair.Key];
                Func<ElementId, bool, bool> matches = (id, addition) => ts.Any(t =>
                    (addition ? t.Change.OnAddition : t.Change.OnModification)
                    && document.GetElement(id) is Element e && t.Filter.PassesFilter(e));
                var a = added.Where(id => matches(id, true)).ToList();
                var m = modified.Where(id => matches(id, false)).ToList();
                if (a.Any() || m.Any())
                {
                    pair.Value.Execute(new UpdaterData(document, a, m));
                }
            }
        }
    }
}
