/*
 * Unit tests for helpers of the data-access base library: result modifiers, localizers, the
 * configurator options repository, JSON contract resolvers, default-value selection, enum
 * entities, element identifiers and a dispatch proxy. Nested types supply the fixtures: a colour
 * enum with entities over it, a Product subclass carrying its own table name, a node that builds
 * its own translation keys, and a service provider that resolves a single repository. Each test
 * builds its own inputs, so the tests share no state and need no order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using MiveNo.Data.Access.Base;
using MiveNo.Data.Access.Base.GroupRepositories;
using MiveNo.Data.Access.Base.Localization;
using MiveNo.Data.Access.Base.Repositories;
using MiveNo.Data.Access.Tests.Options;
using Newtonsoft.Json;
using Xunit;

namespace MiveNo.Data.Access.Tests.Options
{
    /// <summary>
    /// Services resolves only this interface; the colour interface below gets null, which the
    /// repository test expects to pass straight through.
    /// </summary>
    public interface IProductOptionsRepository : IRepository
    {
    }

    public interface IColourOptionsRepository : IRepository
    {
    }
}

namespace MiveNo.Data.Access.Tests
{
    public class HelperTests
    {
        public enum Colour
        {
            [Description("Bright red")] Red = 1,
            Blue = 2
        }

        /// <summary>
        /// The explicit IValue implementation stores value in name.
        /// </summary>
        public class ColourEntity : RegularSortableEnumEntity<Colour>, IValue
        {
            public ColourEntity(Colour colour) : base(colour)
            {
            }

            string IValue.value
            {
                get => name;
                set => name = value;
            }
        }

        /// <summary>
        /// Building one is expected to throw ArgumentException, because its type argument int is
        /// not an enum.
        /// </summary>
        public class NumberEntity : RegularEnumEntity<int>
        {
        }

        /// <summary>
        /// The localizer test looks this type up under the key variant.product.label.lamp, so the
        /// table name decides the key's first part, and the lamp translates even though its Label
        /// is never set.
        /// </summary>
        [Table("Variant")]
        public class Variant : Product
        {
        }

        public class CustomNode : ITranslatableCustom
        {
            [Translate] public string title { get; set; }

            public string prefix { get; set; } = "custom.";

            /// <summary>
            /// A null prefix gives a null key, and the localizer test expects translating such a
            /// node to throw.
            /// </summary>
            public string GetTranslationKey(string propertyName) => prefix == null ? null : prefix + propertyName;
        }

        public class CustomNodeLocalizer : Localizer<CustomNode>
        {
            public CustomNodeLocalizer(DictionaryLocalizer localizer) : base(localizer)
            {
            }
        }

        public class Resource
        {
            [JsonApiContract(PropertyName = "display-name")]
            public string Name { get; set; }
        }

        private class Options : BaseConfiguratorOptionsRepository
        {
            public Options(IServiceProvider services) : base(services, typeof(Options).Assembly)
            {
            }

            protected override string RepositoryNamespace => ".Options";
        }

        private class Services : IServiceProvider
        {
            /// <summary>
            /// Each call for the product repository gives a new Repository; any other type gives
            /// null.
            /// </summary>
            public object GetService(Type serviceType) =>
                serviceType == typeof(IProductOptionsRepository) ? new Repository() : null;

            private class Repository : IProductOptionsRepository
            {
            }
        }

        [Fact]
        public void ModifiersTurnNullIntoEmptyAndAddTheDefaultOptionOnlyToAnEmptyResult()
        {
            var modifier = new DefaultProductModifier();
            var products = new List<Product> { new() { value = "chair" } };

            // A null result becomes a single product whose value is "none", while a non-empty list
            // comes back as the very same instance.
            Assert.Equal(new[] { "none" }, modifier.ModifyResult(null, null).Select(p => p.value));
            Assert.Same(products, modifier.ModifyResult(products, null));
        }

        [Fact]
        public void LocalizerTranslatesByIdMultiLabelAndCustomKeys()
        {
            var localizer = new DictionaryLocalizer(new()
            {
                ["product.label.chair"] = " Stuhl ",
                ["variant.product.label.lamp"] = "Lampe",
                ["custom.title"] = "Titel"
            });

            var products = new ProductLocalizer(localizer).Translate(new Product[]
            {
                new() { value = "chair", Label = "chair" },
                new() { value = "table", Label = "table" },
                new Variant { value = "lamp" }
            });
            // " Stuhl " comes back trimmed; table has no entry and keeps its own label; the lamp
            // is found through its table-prefixed key.
            Assert.Equal(new[] { "Stuhl", "table", "Lampe" }, products.Select(p => p.Label));
            Assert.Equal("Titel", new CustomNodeLocalizer(localizer).Translate(new[] { new CustomNode() }).Single().title);
            // With an empty dictionary the key custom.title itself becomes the title.
            Assert.Equal("custom.title", new CustomNodeLocalizer(new DictionaryLocalizer(new())).Translate(new[] { new CustomNode() }).Single().title);
            Assert.Throws<Exception>(() => new CustomNodeLocalizer(localizer).Translate(new[] { new CustomNode { prefix = null } }));
        }

        [Fact]
        public void ConfiguratorOptionsRepositoryGivesTheRegisteredRepositories()
        {
            var options = new Options(new Services());

            Assert.NotNull(options.Get<IProductOptionsRepository>());
            Assert.Null(options.Get<IColourOptionsRepository>());
        }

        [Fact]
        public void ResolversNameMembersByTheirAttributes()
        {
            var json = JsonConvert.SerializeObject(new Resource { Name = "Chair" },
                new JsonSerializerSettings { ContractResolver = new Neo4jContractResolver() });
            // The lower-case label in the JSON must land in Label, so this resolver maps the name
            // rather than relying on exact matching.
            var graph = JsonConvert.DeserializeObject<Product>("{\"label\":\"x\"}",
                new JsonSerializerSettings { ContractResolver = new Neo4jEntityResolver() });

            Assert.Equal("{\"display-name\":\"Chair\"}", json);
            Assert.Equal("x", graph.Label);
        }

        [Fact]
        public void ValueSelectionHelperKeepsAKnownValueElseTakesTheFirstOption()
        {
            var options = new[] { new Product { value = "3" }, new Product { value = "5" } };

            // With options 3 and 5, a known 5 is kept, an unknown 7 falls back to the first option
            // 3, and with no options at all 7 comes back unchanged.
            Assert.Equal(5, options.GetDefaultParameterById(5));
            Assert.Equal(3, options.GetDefaultParameterById(7));
            Assert.Equal(7, Array.Empty<Product>().GetDefaultParameterById(7));
            // Alongside the known 5 the unknown 9 is kept, but an input of only the unknown 9 is
            // replaced by the first option 3.
            Assert.Equal(new[] { 5, 9 }, options.GetDefaultParameterByIdFromEnumerable(new[] { 5, 9 }));
            Assert.Equal(new[] { 3 }, options.GetDefaultParameterByIdFromEnumerable(new[] { 9 }));
            Assert.Equal("b", new[] { "a", "b" }.GetDefaultPrimitiveParameter("b"));
            Assert.Equal("a", new[] { "a", "b" }.GetDefaultPrimitiveParameter("c"));
        }

        [Fact]
        public void EntitiesAndStringHelpers()
        {
            var red = new ColourEntity(Colour.Red);
            // Both name and Id take the enum member's name, and sortOrder takes its numeric value
            // 1.
            Assert.Equal(("Red", 1, "Red"), (red.name, red.sortOrder, red.Id));
            Assert.Throws<ArgumentException>(() => new NumberEntity());

            // Red gives its Description text, while Blue has no attribute and falls back to its
            // member name.
            Assert.Equal("Bright red", EnumExtensions.GetEnumDescription(Colour.Red));
            Assert.Equal("Blue", EnumExtensions.GetEnumDescription(Colour.Blue));

            // Marking with 3 turns Red into Red__3, and removing the identifier restores the plain
            // name.
            var marked = new[] { red }.AddElementIdentifier(3).Single();
            Assert.Equal("Red__3", marked.name);
            Assert.Equal("Red", marked.name.RemoveElementIdentifier());
        }

        [Fact]
        public void DispatchProxyRunsItsHooksAndRethrows()
        {
            var calls = new List<string>();
            // The hooks run before each call, after one that succeeds, and after one that throws.
            var list = DispatchProxy<IList<int>>.Create(new List<int>(),
                (method, _) => calls.Add("before " + method.Name),
                (method, _, _) => calls.Add("after " + method.Name),
                (method, _, _) => calls.Add("failed " + method.Name));

            list.Add(1);
            // Index 5 on a one-item list throws, so the failure hook runs instead of the after
            // hook, and the exception still reaches the caller.
            Assert.ThrowsAny<Exception>(() => list[5]);
            Assert.Equal(new[] { "before Add", "after Add", "before get_Item", "failed get_Item" }, calls);
        }
    }
}
