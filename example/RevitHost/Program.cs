using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Elmebex.CameraView;
using VCExtensibleStorageExtension.ElementExtensions;

namespace RevitHost
{
    /// <summary>
    /// What Revit does with the add-in: reads its manifest, starts its application, opens the
    /// sample model and runs one ribbon button on it.
    /// Usage: RevitHost.exe [button] [--select id,id]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var addIn = XDocument.Load(Path.Combine(folder, "Elmebex.addin")).Root.Element("AddIn");
            var assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
            var app = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
            var application = new UIControlledApplication(new AddInId(new Guid(addIn.Element("AddInId").Value)));
            Console.WriteLine(addIn.Element("Name").Value + " OnStartup: " + app.OnStartup(application));
            try
            {
                return Run(application, args);
            }
            finally
            {
                Console.WriteLine(addIn.Element("Name").Value + " OnShutdown: " + app.OnShutdown(application));
            }
        }

        static int Run(UIControlledApplication application, string[] args)
        {
            var doc = SampleModel.Create();
            Console.WriteLine("Sample model:");
            foreach (var e in new FilteredElementCollector(doc))
            {
                Console.WriteLine("  " + e.Id + " " + e.Name + " (" + e.GetType().Name + ")");
            }

            var buttons = application.GetRibbonTabNames()
                .SelectMany(tab => application.GetRibbonPanels(tab).SelectMany(panel => panel.GetItems().OfType<PushButton>()
                    .Select(button => new { tab, panel, button })))
                .ToList();
            var chosen = buttons.FirstOrDefault(b => args.Length > 0 && b.button.Name == args[0]);
            if (chosen == null)
            {
                if (args.Length > 0)
                {
                    Console.WriteLine("No button named " + args[0] + ".");
                }
                Console.WriteLine("Ribbon buttons (tab / panel / button: text, class):");
                foreach (var b in buttons)
                {
                    Console.WriteLine("  " + b.tab + " / " + b.panel.Name + " / " + b.button.Name + ": " + b.button.ItemText + ", " + b.button.ClassName);
                }
                return args.Length > 0 ? 1 : 0;
            }

            var uiApp = new UIApplication(doc.Application);
            int select = Array.IndexOf(args, "--select");
            if (select > 0 && select + 1 < args.Length)
            {
                uiApp.ActiveUIDocument.Selection.SetElementIds(args[select + 1].Split(',').Select(id => new ElementId(int.Parse(id))).ToList());
            }
            var before = Parameters(doc);
            var families = new FilteredElementCollector(doc).OfClass(typeof(Family)).Select(e => e.Id).ToList();

            Report(chosen.button.Name, () =>
            {
                var command = Assembly.LoadFrom(chosen.button.AssemblyName).CreateInstance(chosen.button.ClassName) as IExternalCommand;
                if (command == null)
                {
                    throw new InvalidOperationException(chosen.button.ClassName + " is not an external command.");
                }
                string message = "";
                var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                Console.WriteLine("Result: " + result + (string.IsNullOrEmpty(message) ? "" : ", message: " + message));
            });
            Report("External events", () => ExternalEvent.RunRaised(uiApp));

            Console.WriteLine("The model afterwards:");
            foreach (var view in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>())
            {
                var entity = view.GetEntity<CameraViewUtils.ViewEntity>();
                var o = view.GetOrientation();
                Console.WriteLine("  View " + view.Id + " " + view.Name + ": camera " + (entity == null ? "none" : entity.cameraId + " lens " + entity.lensName)
                    + ", " + view.DetailLevel + ", " + view.DisplayStyle + ", eye " + o.EyePosition + " forward " + o.ForwardDirection);
            }
            foreach (var region in new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>())
            {
                Console.WriteLine("  Filled region " + region.Id + " " + doc.GetElement(region.GetTypeId()).Name + ":");
                foreach (var loop in region.GetBoundaries())
                {
                    Console.WriteLine("    " + string.Join(" ", loop.Select(c => c.GetEndPoint(0))));
                }
            }
            foreach (var change in Parameters(doc).Where(p => before.ContainsKey(p.Key) && before[p.Key] != p.Value))
            {
                Console.WriteLine("  Parameter " + change.Key + ": " + before[change.Key] + " -> " + change.Value);
            }
            foreach (var family in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Where(f => !families.Contains(f.Id)))
            {
                Console.WriteLine("  Family loaded " + family.Id + " " + family.Name + ": "
                    + string.Join(", ", family.GetFamilySymbolIds().Select(id => doc.GetElement(id).Name)));
            }
            return 0;
        }

        /// <summary>
        /// Runs the add-in's code; what it throws is reported, as Revit does, instead of ending the host.
        /// </summary>
        static void Report(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[" + name + " failed] " + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        static Dictionary<string, string> Parameters(Document doc)
        {
            var values = new Dictionary<string, string>();
            foreach (var e in new FilteredElementCollector(doc))
            {
                foreach (var p in e.GetOrderedParameters())
                {
                    values[e.Id + " " + p.Definition.Name] = p.AsValueString();
                }
            }
            return values;
        }
    }
}
