/*
 * Tests the add-in's package import. Each test zips name and content pairs into a temporary file,
 * lets the unzip external event load families from it into an empty model, and then checks which
 * family types were loaded and what was printed. Console input answers the prompts, so an empty
 * string gives no answer. A catalog row names the type; with no catalog the family's first type is
 * used; two unit variants prompt a choice; and a package without families loads nothing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Elmebex.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// Builds a package from name/content pairs, raises the add-in's external event on it as
        /// Revit does and returns what was printed. The extracted folders are removed.
        /// </summary>
        static string Run(Document doc, string input, params string[] entries)
        {
            var zip = Path.Combine(Path.GetTempPath(), "package-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Entries must come in pairs: the entry name at i and its content at i + 1.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    // The content is written in the system's default encoding, which is what the
                    // importer has to read the catalog in.
                    using (var w = new StreamWriter(archive.CreateEntry(entries[i]).Open(), Encoding.Default))
                    {
                        w.Write(entries[i + 1]);
                    }
                }
            }

            var app = new App();
            var uiApp = new UIControlledApplication(new AddInId(new Guid("5C2D7E1A-3B4F-4E6A-9D8C-1F2A3B4C5D6E")));
            var stdin = Console.In;
            var stdout = Console.Out;
            var output = new StringWriter();
            app.OnStartup(uiApp);
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                // The handler reads the package path from Utils, so it is set before the event is
                // raised.
                Utils.zipfile = zip;
                Utils.unzipEvent.Raise();
                // In this host, raising only queues the event; RunRaised runs it with a
                // UIApplication on the test document.
                ExternalEvent.RunRaised(new UIApplication(doc.Application));
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                // Shutting down in finally keeps a failed import from leaving the add-in
                // registered for the next test.
                app.OnShutdown(uiApp);
            }
            // The import deletes the package file once it has been handled.
            Assert.False(File.Exists(zip));
            foreach (var line in output.ToString().Split('\n').Where(q => q.Contains("extracted files to: ")))
            {
                // The folder path is the text after "to: " in each printed extraction line, and
                // the folder is removed with everything in it.
                Directory.Delete(line.Substring(line.IndexOf("to: ") + 4).Trim(), true);
            }
            return output.ToString();
        }

        static string[] Loaded(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Select(q => q.Name).ToArray();
        }

        [Fact]
        public void Catalog_with_one_type_loads_it_and_requests_placement()
        {
            var doc = RevitHost.SampleModel.CreateEmpty();
            // In CSV the quoted field "Door 36""" unescapes to Door 36" with the doubled quote, so
            // one row gives the type name Door 36" with Width 3.
            var output = Run(doc, "", "Door/Door.rfa", "rfa", "Door/Door.txt", ",Width##LENGTH##FEET\n\"Door 36\"\"\",3\n");
            Assert.Equal(new[] { "Door 36\"" }, Loaded(doc));
            Assert.Contains("Placement requested: Door 36\" (", output);
        }

        [Fact]
        public void Package_without_catalog_loads_the_familys_first_type()
        {
            var doc = RevitHost.SampleModel.CreateEmpty();
            var output = Run(doc, "", "Camera.rfa", "rfa");
            Assert.Contains("no txt file found", output);
            Assert.Contains("Placement requested: Camera (", output);
        }

        [Fact]
        public void Units_prompt_picks_the_imperial_family_or_cancels()
        {
            var doc = RevitHost.SampleModel.CreateEmpty();
            // Answering 1 to the units prompt picks the _in family, and only it is loaded.
            var output = Run(doc, "1\n", "Camera_mm.rfa", "rfa", "Camera_in.rfa", "rfa");
            Assert.Contains("Select units", output);
            Assert.Equal(new[] { "Camera_in" }, Loaded(doc));

            doc = RevitHost.SampleModel.CreateEmpty();
            // Empty input leaves the prompt unanswered, so nothing is loaded and no placement is
            // requested.
            output = Run(doc, "", "Camera_mm.rfa", "rfa", "Camera_in.rfa", "rfa");
            Assert.Empty(Loaded(doc));
            Assert.DoesNotContain("Placement requested", output);
        }

        [Fact]
        public void Package_without_rfa_loads_nothing()
        {
            var doc = RevitHost.SampleModel.CreateEmpty();
            var output = Run(doc, "", "readme.txt", "no families");
            Assert.Contains("no RFAs found", output);
            Assert.Empty(Loaded(doc));
        }
    }
}
