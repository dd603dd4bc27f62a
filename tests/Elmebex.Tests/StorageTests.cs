/*
 * Checks the VCExtensibleStorageExtension mapping of attributed classes onto extensible storage.
 * Record mixes simple, list, map and nested-entity fields, and the round trip through SetEntity
 * and GetEntity must return each value. Writes and deletes run inside committed transactions, as
 * Revit requires for changing an element. The last test reaches the internal FieldFactory by
 * reflection to show that a HashSet property is refused.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension;
using VCExtensibleStorageExtension.Attributes;
using VCExtensibleStorageExtension.ElementExtensions;
using Xunit;

namespace Elmebex.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Each test class has its own fixed schema GUID, so the schemas never collide within a
        /// run.
        /// </summary>
        [Schema("3B1B2C52-8E0F-4C35-9A55-2B7C0D6E1A01", "noteSchema")]
        public class Note : IRevitEntity
        {
            [Field]
            public string Text { get; set; }
        }

        [Schema("3B1B2C52-8E0F-4C35-9A55-2B7C0D6E1A02", "recordSchema")]
        public class Record : IRevitEntity
        {
            [Field(Documentation = "a count")]
            public int Count { get; set; }

            [Field]
            public List<string> Tags { get; set; }

            [Field]
            public Dictionary<string, int> Scores { get; set; }

            /// <summary>
            /// A property whose type is itself an entity is stored as a nested entity under its own
            /// schema.
            /// </summary>
            [Field]
            public Note Note { get; set; }

            /// <summary>
            /// Both the interface types and the concrete List and Dictionary are accepted as field
            /// types.
            /// </summary>
            [Field]
            public IList<int> Ids { get; set; }

            [Field]
            public IDictionary<int, string> Names { get; set; }
        }

        [Schema("3B1B2C52-8E0F-4C35-9A55-2B7C0D6E1A03", "setSchema")]
        public class WithSet : IRevitEntity
        {
            [Field]
            public HashSet<int> Ids { get; set; }
        }

        static Element Stored(Document doc, IRevitEntity entity)
        {
            // A bare element with no schema data, used only to hold the entity.
            var element = new Element(doc, "holder");
            using (var t = new Transaction(doc, "store"))
            {
                t.Start();
                element.SetEntity(entity);
                t.Commit();
            }
            return element;
        }

        [Fact]
        public void SetEntity_then_GetEntity_reads_back_simple_list_map_and_nested_values()
        {
            var doc = new Document();
            var element = Stored(doc, new Record
            {
                Count = 7,
                Tags = new List<string> { "a", "b" },
                Scores = new Dictionary<string, int> { { "x", 1 }, { "y", 2 } },
                Note = new Note { Text = "hello" },
                Ids = new List<int> { 3, 4 },
                Names = new Dictionary<int, string> { { 5, "e" } },
            });

            var back = element.GetEntity<Record>();

            Assert.Equal(7, back.Count);
            Assert.Equal(new[] { "a", "b" }, back.Tags);
            Assert.Equal(2, back.Scores["y"]);
            Assert.Equal("hello", back.Note.Text);
            Assert.Equal(new[] { 3, 4 }, back.Ids);
            Assert.Equal("e", back.Names[5]);
        }

        [Fact]
        public void GetEntity_is_null_on_an_element_without_one_and_DeleteEntity_removes_it()
        {
            var doc = new Document();
            var element = Stored(doc, new Note { Text = "kept" });
            var other = new Element(doc, "empty");

            // An element that never had this entity reads back as null rather than throwing.
            Assert.Null(other.GetEntity<Note>());
            using (var t = new Transaction(doc, "delete"))
            {
                t.Start();
                // DeleteEntity reports true because an entity was there to remove.
                Assert.True(element.DeleteEntity<Note>());
                t.Commit();
            }
            Assert.Null(element.GetEntity<Note>());
        }

        [Fact]
        public void FieldFactory_refuses_a_generic_type_that_is_neither_list_nor_map()
        {
            // FieldFactory is not public, so it is created by reflection with nonPublic set to
            // true.
            var factory = (IFieldFactory)Activator.CreateInstance(typeof(IFieldFactory).Assembly.GetType("VCExtensibleStorageExtension.FieldFactory"), true);
            var builder = new SchemaBuilder(Guid.NewGuid());

            // HashSet is generic but is neither a list nor a map, so no field can be built for it.
            Assert.Throws<NotSupportedException>(() => factory.CreateField(builder, typeof(WithSet).GetProperty("Ids")));
        }
    }
}
