/*
 * xUnit tests for the FlatBuffers serializer of the AceContent model. A content tree holding every
 * payload type, and each type on its own, is written to bytes, read back and compared by
 * reflection over public properties. Further cases feed unwritable input: a null content, a null
 * child list, an unknown payload and a null shortcut list. Others feed bytes that are no buffer.
 * Each must yield null, and any exception fails the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AceContent;
using Xunit;

namespace AceContent.Tests
{
    public class FlatBuffersTests
    {
        /// <summary>
        /// IsDisabled is true exactly when no keys are given, so the payloads cover both of its
        /// values as well as empty and non-empty key lists.
        /// </summary>
        static CommonControlProperties Props(params string[] keys)
        {
            return new CommonControlProperties { IsFocused = true, IsDisabled = keys.Length == 0, shortcutKeys = keys.ToList() };
        }

        // One payload of each of the 30 content types, every field set (some strings empty).
        static List<Any> AllTypes()
        {
            // One SetProperties object is shared by four payloads. Comparison is by value, so the
            // read-back copies need not be one object.
            var set = new SetProperties { Position = 2, Size = 5, Level = 1 };
            // Values include edge cases such as a negative ColumnSpan, a negative fractional
            // slider minimum, a non-ASCII URL, combined Edit state flags and an empty shortcut
            // key.
            return new List<Any> {
                new Annotation { Highlight = "yellow", IsAnnotated = true },
                new Button { Label = "OK", ControlProperties = Props("Alt+O", ""), IsLabelFromAria = true, IsLabelExplicitlyDefined = true, ToggleState = ButtonToggleState.Pressed },
                new Cell { RowHeaders = "Row 1", ColumnHeaders = "", Row = 1, RowSpan = 2, Column = 3, ColumnSpan = -1 },
                new Checkbox { Label = "", ControlProperties = Props(), Type = CheckboxType.ThreeState, State = CheckboxState.Partial },
                new ComboBox { Label = "Font", Value = "Arial", ControlProperties = Props("F4"), ExpandCollapse = ExpandCollapseState.Expanded, IsEditable = true },
                new Caret(),
                new Edit { Label = "Password", ControlProperties = Props("Ctrl+P"), Type = EditType.Password, State = EditState.Invalid | EditState.Required },
                new Equation { MathML = "<math><mi>x</mi></math>" },
                new Grid { Label = "Sales", RowCount = 10, ColumnCount = 4 },
                new Image { Label = "Logo", Src = "logo.png" },
                new Link { Label = "Home", URL = "https://example.org/ä", ControlProperties = Props(), IsLabelFromAria = true, IsVisited = true },
                new List { ItemCount = 3 },
                new Listbox { Label = "Choices", ControlProperties = Props("Down") },
                new ListItem { Label = "First", Set = set },
                new Menu(),
                new MenuItem { Label = "File", ControlProperties = Props("Alt+F") },
                new ProgressBar(),
                new RadioButton { Label = "Yes", ControlProperties = Props(), Set = set, IsChecked = true },
                new Region { Label = "Navigation", Type = RegionType.Navigation },
                new SelectionEnd(),
                new SelectionStart(),
                new Slider { Label = "Volume", ControlProperties = Props(), MinimumValue = -1.5, MaximumValue = 100.25, Value = 42.5, orientation = Orientation.Vertical },
                new Spinner { Label = "Count", ControlProperties = Props("Up") },
                new Style { Type = StyleType.Heading3 },
                new TabList(),
                new Tab { Label = "General", ControlProperties = Props("Ctrl+Tab"), Set = set, IsSelected = true },
                new Text { Str = "Hello, world", Properties = new TextProperties { FontName = "Times", FontSize = 12, FontWeight = FontWeightStyle.Bold, Underline = LineStyle.Double,
                    IsItalic = true, IsSuperscript = true, IsSubscript = true, StrikeThrough = LineStyle.Wavy, Culture = 1033 } },
                new Toolbar(),
                new Tree { Label = "Folders", ControlProperties = Props(), orientation = Orientation.Horizontal },
                new TreeItem { Label = "Documents", ControlProperties = Props("Right"), Set = set, ExpandCollapse = ExpandCollapseState.Collapsed, IsSelected = true },
            };
        }

        // Compares two object graphs property by property, including the runtime type of each payload.
        static void AssertSame(object expected, object actual)
        {
            // Rules apply in turn. A null expected needs a null actual, and runtime types must
            // match exactly. Strings and value types use Equals, and lists must agree in count and
            // element by element. Anything else is compared over each public property,
            // recursively.
            if (expected == null) { Assert.Null(actual); return; }
            Assert.NotNull(actual);
            Assert.Equal(expected.GetType(), actual.GetType());
            if (expected is string || expected.GetType().IsValueType) { Assert.Equal(expected, actual); return; }
            if (expected is IList list)
            {
                var other = (IList)actual;
                Assert.Equal(list.Count, other.Count);
                for (var i = 0; i < list.Count; i++) AssertSame(list[i], other[i]);
                return;
            }
            // Only public properties are read, so state kept in fields is not compared.
            foreach (var p in expected.GetType().GetProperties())
                AssertSame(p.GetValue(expected), p.GetValue(actual));
        }

        [Fact]
        public void ContentTreeWithEveryTypeRoundTrips()
        {
            // The root's ID is 1, and the k-th child (from 0) gets 10 + k. Its own child gets -(11
            // + k), because id has already been incremented when the nested initializer runs; for
            // the first payload that is 10 and -11.
            var root = new Content { ID = 1, Data = new Region { Label = "Main", Type = RegionType.Main } };
            var id = 10;
            foreach (var data in AllTypes())
                // Each child holds a second payload of its type left at defaults: null strings, no sub-tables.
                root.Children.Add(new Content { ID = id++, Data = data, Children = { new Content { ID = -id, Data = (Any)Activator.CreateInstance(data.GetType()) } } });
            // The last child has no payload, so a null Data must also come back as null.
            root.Children.Add(new Content { ID = 0, Data = null });

            var bytes = FlatBuffers.CreateFlatBuffer(root);

            Assert.NotNull(bytes);
            // NotNull comes first so a failed write is told apart from a mismatch in what is read
            // back.
            AssertSame(root, FlatBuffers.CreateContent(bytes));
        }

        public static IEnumerable<object[]> Standalone()
        {
            // Adds the four helper tables to the 30 payloads, 34 cases in all, each wrapped in the
            // one-element array MemberData expects.
            return AllTypes().Cast<object>().Concat(new object[] {
                Props("Ctrl+S"), new SetProperties { Position = 1, Size = 2, Level = 3 },
                new TextProperties { FontName = "", Culture = 7, Underline = LineStyle.Other },
                new SelectorOutput { Text = "picked", Result = SelectorResult.Unselected } }).Select(o => new[] { o });
        }

        [Theory]
        [MemberData(nameof(Standalone))]
        public void EachTypeRoundTripsOnItsOwn(object o)
        {
            var name = o.GetType().Name;
            // The writer overload is chosen by the exact runtime type and the reader by name, so a
            // Button uses CreateFlatBuffer(Button) and CreateButton(byte[]). If either method is
            // absent, GetMethod gives null and the Invoke call fails the test.
            var bytes = (byte[])typeof(FlatBuffers).GetMethod("CreateFlatBuffer", new[] { o.GetType() }).Invoke(null, new[] { o });

            Assert.NotNull(bytes);
            AssertSame(o, typeof(FlatBuffers).GetMethod("Create" + name, new[] { typeof(byte[]) }).Invoke(null, new object[] { bytes }));
        }

        /// <summary>
        /// Derives from Any but is a type the serializer cannot know.
        /// </summary>
        class Unknown : Any
        {
        }

        public static IEnumerable<object[]> Unwritable()
        {
            // Failures at the top, in the child list, in the payload and two tables deep in a
            // Button's shortcut list must all come back as null rather than throw.
            yield return new object[] { null };
            yield return new object[] { new Content { Children = null } };
            yield return new object[] { new Content { Data = new Unknown() } };
            yield return new object[] { new Content { Data = new Button { ControlProperties = new CommonControlProperties { shortcutKeys = null } } } };
        }

        [Theory]
        [MemberData(nameof(Unwritable))]
        public void UnwritableContentGivesNull(Content content)
        {
            Assert.Null(FlatBuffers.CreateFlatBuffer(content));
        }

        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0x7F, 0, 0, 0, 0 })]
        public void BytesThatAreNotABufferGiveNull(byte[] bytes)
        {
            // Both the tree reader and a typed reader must reject these bytes with null.
            Assert.Null(FlatBuffers.CreateContent(bytes));
            Assert.Null(FlatBuffers.CreateButton(bytes));
        }
    }
}
