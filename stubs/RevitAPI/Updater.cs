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
        Annotations
    }

    public class ChangeType
    {
        internal ChangeType()
        {
        }
    }

    public partial class Element
    {
        public static ChangeType GetChangeTypeAny()
        {
            return new ChangeType();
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
        readonly ICollection<ElementId> modified;

        internal UpdaterData(Document document, ICollection<ElementId> modified)
        {
            this.document = document;
            this.modified = modified;
        }

        public Document GetDocument()
        {
            return document;
        }

        public ICollection<ElementId> GetModifiedElementIds()
        {
            return modified.ToList();
        }
    }

    public static class UpdaterRegistry
    {
        static readonly Dictionary<UpdaterId, IUpdater> updaters = new Dictionary<UpdaterId, IUpdater>();
        static readonly Dictionary<UpdaterId, List<ElementFilter>> triggers = new Dictionary<UpdaterId, List<ElementFilter>>();

        public static void RegisterUpdater(IUpdater updater)
        {
            var id = updater.GetUpdaterId();
            if (updaters.ContainsKey(id))
            {
                throw new InvalidOperationException("The updater is already registered.");
            }
            updaters[id] = updater;
            triggers[id] = new List<ElementFilter>();
        }

        public static bool IsUpdaterRegistered(UpdaterId id)
        {
            return updaters.ContainsKey(id);
        }

        /// <summary>
        /// The change type is ignored in this stub, so any modification of a matching element runs
        /// the updater, unlike Revit, which fires only on the kind of change given.
        /// </summary>
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            if (!updaters.ContainsKey(id))
            {
                throw new ArgumentException("The updater is not registered.");
            }
            triggers[id].Add(filter);
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            updaters.Remove(id);
            triggers.Remove(id);
        }

        /// <summary>
        /// Called by Transaction.Commit: each updater whose trigger passes a modified element runs
        /// once with the elements it matched.
        /// </summary>
        internal static void Run(Document document, List<ElementId> modified)
        {
            foreach (var pair in updaters.ToList())
            {
                var matched = modified.Where(id => document.GetElement(id) is Element e && triggers[pair.Key].Any(t => t.PassesFilter(e))).ToList();
                if (matched.Any())
                {
                    pair.Value.Execute(new UpdaterData(document, matched));
                }
            }
        }
    }
}
