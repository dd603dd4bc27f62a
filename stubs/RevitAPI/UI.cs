// A stand-in for Revit's API: Revit is the host and cannot run here. Its user interface is the
// console: dialogs and picks are printed and answered on standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public class ElementSet : List<Element>
    {
    }

    public class Reference
    {
        public Reference(Element element, GeometryObject geometryObject = null)
        {
            ElementId = element.Id;
            GeometryObject = geometryObject;
        }

        public ElementId ElementId { get; }

        internal GeometryObject GeometryObject { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : System.OperationCanceledException
    {
        public OperationCanceledException(string message) : base(message)
        {
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application;
        }

        public Application Application { get; }

        public UIDocument ActiveUIDocument => Application.ActiveDocument == null ? null : new UIDocument(Application.ActiveDocument);

        /// <summary>
        /// This stub never raises the event, so handlers added to it never run, unlike Revit, which
        /// raises it before showing a dialog.
        /// </summary>
        public event EventHandler<Events.DialogBoxShowingEventArgs> DialogBoxShowing;
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }

        public Selection.Selection Selection { get; }

        /// <summary>
        /// Revit would let the user place an instance; the stand-in prints the request.
        /// </summary>
        public void PostRequestForElementTypePlacement(ElementType elementType)
        {
            Console.WriteLine("Placement requested: " + elementType.Name + " (" + elementType.Id + ")");
        }
    }

    public class UIControlledApplication
    {
        readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(AddInId activeAddInId)
        {
            ActiveAddInId = activeAddInId;
        }

        public AddInId ActiveAddInId { get; }

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName))
            {
                throw new ArgumentException("The tab already exists.");
            }
            tabs[tabName] = new List<RibbonPanel>();
        }

        /// <summary>
        /// An unknown tab name throws KeyNotFoundException in this stub, unlike Revit, which throws
        /// ArgumentException; a panel name already used in the tab is also accepted here.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            tabs[tabName].Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            return tabs[tabName].ToList();
        }

        /// <summary>
        /// The stand-in's list of the tabs the add-in made, for the host.
        /// </summary>
        public IList<string> GetRibbonTabNames()
        {
            return tabs.Keys.ToList();
        }
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Only PushButtonData is handled in this stub, and any other item data throws
            // InvalidCastException, unlike Revit, which also adds other kinds of ribbon items.
            var data = (PushButtonData)itemData;
            var button = new PushButton(data);
            items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems()
        {
            return items.ToList();
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; set; }

        public string AssemblyName { get; set; }

        public string ClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name, string text)
        {
            Name = name;
            ItemText = text;
        }

        public string Name { get; }

        public string ItemText { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }

        public string ClassName { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending
    }

    public class ExternalEvent
    {
        static readonly Queue<IExternalEventHandler> raised = new Queue<IExternalEventHandler>();
        readonly IExternalEventHandler handler;

        ExternalEvent(IExternalEventHandler handler)
        {
            this.handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            return new ExternalEvent(handler);
        }

        /// <summary>
        /// Raising an event whose handler is already queued gives Pending here; queued handlers run
        /// only when the host calls RunRaised, not when Revit goes idle.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            if (raised.Contains(handler))
            {
                return ExternalEventRequest.Pending;
            }
            raised.Enqueue(handler);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>
        /// What Revit does when it is idle: the stand-in's host calls it after a command returns.
        /// </summary>
        public static void RunRaised(UIApplication app)
        {
            while (raised.Count > 0)
            {
                raised.Dequeue().Execute(app);
            }
        }
    }

    public enum TaskDialogResult
    {
        Ok = 1,
        Cancel = 2,
        Close = 8,
        CommandLink1 = 1001
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Close = 32
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002
    }

    public class TaskDialog
    {
        readonly SortedDictionary<TaskDialogCommandLinkId, string> links = new SortedDictionary<TaskDialogCommandLinkId, string>();

        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent)
        {
            links[id] = mainContent;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        }

        /// <summary>
        /// Prints the dialog. With choices to make, it reads one line: a command link's number or
        /// a button's name; an empty line or the end of input is Cancel.
        /// </summary>
        public TaskDialogResult Show()
        {
            var buttons = Enum.GetValues(typeof(TaskDialogCommonButtons)).Cast<TaskDialogCommonButtons>()
                .Where(b => b != TaskDialogCommonButtons.None && CommonButtons.HasFlag(b)).ToList();
            Console.WriteLine("[" + Title + "] " + MainInstruction);
            if (!string.IsNullOrEmpty(MainContent))
            {
                Console.WriteLine(MainContent);
            }
            int n = 1;
            foreach (var link in links)
            {
                Console.WriteLine("  " + n++ + ". " + link.Value);
            }
            Console.WriteLine("  [" + string.Join("] [", buttons) + "]");
            if (!links.Any() && buttons.Count < 2)
            {
                return buttons.Any() ? (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), buttons[0].ToString()) : TaskDialogResult.Ok;
            }
            var answer = Console.ReadLine()?.Trim();
            if (int.TryParse(answer, out int i) && i >= 1 && i <= links.Count)
            {
                return (TaskDialogResult)links.Keys.ElementAt(i - 1);
            }
            var button = buttons.FirstOrDefault(b => string.Equals(b.ToString(), answer, StringComparison.OrdinalIgnoreCase));
            return button == TaskDialogCommonButtons.None ? TaskDialogResult.Cancel : (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), button.ToString());
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
    }

    public class Selection
    {
        readonly Document document;

        internal Selection(Document document)
        {
            this.document = document;
        }

        public ICollection<ElementId> GetElementIds()
        {
            return document.selection.ToList();
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            document.selection.Clear();
            document.selection.AddRange(elementIds);
        }

        /// <summary>
        /// Reads an element id from standard input, again until the filter allows it; nothing to
        /// read cancels the pick.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (true)
            {
                Console.WriteLine(statusPrompt + " (element id):");
                var answer = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(answer))
                {
                    throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
                }
                var element = int.TryParse(answer, out int id) ? document.GetElement(new ElementId(id)) : null;
                if (element != null && (selectionFilter == null || selectionFilter.AllowElement(element)))
                {
                    return new Reference(element);
                }
                Console.WriteLine("Not allowed: " + answer);
            }
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        /// <summary>
        /// This stub records nothing and always returns true, unlike Revit, which closes the dialog
        /// with the given result.
        /// </summary>
        public bool OverrideResult(int resultCode)
        {
            return true;
        }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
    }
}
