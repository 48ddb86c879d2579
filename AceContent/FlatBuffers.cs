/*
 * Converts AceContent model objects to and from FlatBuffers byte arrays. For each type, a public
 * writer starts a builder, has a private writer append the object's table, finishes the buffer and
 * returns the bytes. A public reader wraps bytes in a ByteBuffer, and a private reader copies the
 * table's fields into a new model object. Strings and nested tables, including Content union data
 * and children, are written before their parent table is opened, as the builder requires. Public
 * entries turn every exception into null, while private writers throw on null input, so one bad
 * nested object abandons the whole buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AceContent;
using AceContent.FlatBuffer;
using Google.FlatBuffers;



namespace AceContent
{
    ///<summary>
    /// Flat Buffers are a more space efficient storage mechanism for low level objects. These objects unfortunately have
    /// to be highly stateful so it doesn't easily lend itself to conversion. They are great for non-adapted (ie altered)
    /// Content objects however.
    ///</summary>
    public static class FlatBuffers
    {
        #region ANY
        /// <summary>
        /// Writes the concrete object behind an Any into the builder and returns its raw table
        /// offset as an int, which is the form a union field stores. The first Is check that passes
        /// decides the writer. The order here must therefore stay identical to GetFlatBuffersType,
        /// or the tag written beside the data could name a different table than the one stored.
        /// </summary>
        private static int CreateFlatBuffer(ref FlatBufferBuilder fbb, Any o)
        {
            // Unlike GetFlatBuffersType, a null here is an error. The only caller in this class
            // reaches this method after checking that the Content's data is present.
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");
            
            // Each branch casts to the concrete model type so overload resolution picks that
            // type's private writer, then unwraps the typed Offset to its int Value.
            if (o.IsAnnotation()) return CreateFlatBuffer(ref fbb, (Annotation)o).Value;
            if (o.IsButton()) return CreateFlatBuffer(ref fbb, (Button)o).Value;
            if (o.IsCell()) return CreateFlatBuffer(ref fbb, (Cell)o).Value;
            if (o.IsCheckbox()) return CreateFlatBuffer(ref fbb, (Checkbox)o).Value;
            if (o.IsComboBox()) return CreateFlatBuffer(ref fbb, (ComboBox)o).Value;
            if (o.IsCaret()) return CreateFlatBuffer(ref fbb, (Caret)o).Value;
            if (o.IsEdit()) return CreateFlatBuffer(ref fbb, (Edit)o).Value;
            if (o.IsEquation()) return CreateFlatBuffer(ref fbb, (Equation)o).Value;
            if (o.IsGrid()) return CreateFlatBuffer(ref fbb, (Grid)o).Value;
            if (o.IsImage()) return CreateFlatBuffer(ref fbb, (Image)o).Value;
            if (o.IsLink()) return CreateFlatBuffer(ref fbb, (Link)o).Value;
            if (o.IsList()) return CreateFlatBuffer(ref fbb, (List)o).Value;
            if (o.IsListbox()) return CreateFlatBuffer(ref fbb, (Listbox)o).Value;
            if (o.IsListItem()) return CreateFlatBuffer(ref fbb, (ListItem)o).Value;
            if (o.IsMenu()) return CreateFlatBuffer(ref fbb, (Menu)o).Value;
            if (o.IsMenuItem()) return CreateFlatBuffer(ref fbb, (MenuItem)o).Value;
            if (o.IsProgressBar()) return CreateFlatBuffer(ref fbb, (ProgressBar)o).Value;
            if (o.IsRadioButton()) return CreateFlatBuffer(ref fbb, (RadioButton)o).Value;
            if (o.IsRegion()) return CreateFlatBuffer(ref fbb, (Region)o).Value;
            if (o.IsSelectionEnd()) return CreateFlatBuffer(ref fbb, (SelectionEnd)o).Value;
            if (o.IsSelectionStart()) return CreateFlatBuffer(ref fbb, (SelectionStart)o).Value;
            if (o.IsSlider()) return CreateFlatBuffer(ref fbb, (Slider)o).Value;
            if (o.IsSpinner()) return CreateFlatBuffer(ref fbb, (Spinner)o).Value;
            if (o.IsStyle()) return CreateFlatBuffer(ref fbb, (Style)o).Value;
            if (o.IsTabList()) return CreateFlatBuffer(ref fbb, (TabList)o).Value;
            if (o.IsTab()) return CreateFlatBuffer(ref fbb, (Tab)o).Value;
            if (o.IsText()) return CreateFlatBuffer(ref fbb, (Text)o).Value;
            if (o.IsToolbar()) return CreateFlatBuffer(ref fbb, (Toolbar)o).Value;
            if (o.IsTree()) return CreateFlatBuffer(ref fbb, (Tree)o).Value;
            if (o.IsTreeItem()) return CreateFlatBuffer(ref fbb, (TreeItem)o).Value;
            // Reached when none of the thirty checks matched; the exception propagates to the
            // public entry, which turns it into a null result.
            throw new Exception("CreateFlatBuffer expected Any to have a type set");
        }

        // since this is just verifying the type of an object, null values should be valid...they shouldn't be valid when creating them tho
        private static FlatBuffer.Any GetFlatBuffersType(Any o)
        {
            // Returning NONE for a missing value lets the Content writer compute the tag
            // unconditionally. The tag is stored only when Data is not null, so NONE itself never
            // reaches the buffer from that path.
            if (o == null) return FlatBuffer.Any.NONE;
            
            // The checks run in the same order as in the writer above, so for any object the tag
            // chosen here names the table the writer actually produced.
            if (o.IsAnnotation()) return FlatBuffer.Any.Annotation;
            if (o.IsButton()) return FlatBuffer.Any.Button;
            if (o.IsCell()) return FlatBuffer.Any.Cell;
            if (o.IsCheckbox()) return FlatBuffer.Any.Checkbox;
            if (o.IsComboBox()) return FlatBuffer.Any.ComboBox;
            if (o.IsCaret()) return FlatBuffer.Any.Caret;
            if (o.IsEdit()) return FlatBuffer.Any.Edit;
            if (o.IsEquation()) return FlatBuffer.Any.Equation;
            if (o.IsGrid()) return FlatBuffer.Any.Grid;
            if (o.IsImage()) return FlatBuffer.Any.Image;
            if (o.IsLink()) return FlatBuffer.Any.Link;
            if (o.IsList()) return FlatBuffer.Any.List;
            if (o.IsListbox()) return FlatBuffer.Any.Listbox;
            if (o.IsListItem()) return FlatBuffer.Any.ListItem;
            if (o.IsMenu()) return FlatBuffer.Any.Menu;
            if (o.IsMenuItem()) return FlatBuffer.Any.MenuItem;
            if (o.IsProgressBar()) return FlatBuffer.Any.ProgressBar;
            if (o.IsRadioButton()) return FlatBuffer.Any.RadioButton;
            if (o.IsRegion()) return FlatBuffer.Any.Region;
            if (o.IsSelectionEnd()) return FlatBuffer.Any.SelectionEnd;
            if (o.IsSelectionStart()) return FlatBuffer.Any.SelectionStart;
            if (o.IsSlider()) return FlatBuffer.Any.Slider;
            if (o.IsSpinner()) return FlatBuffer.Any.Spinner;
            if (o.IsStyle()) return FlatBuffer.Any.Style;
            if (o.IsTabList()) return FlatBuffer.Any.TabList;
            if (o.IsTab()) return FlatBuffer.Any.Tab;
            if (o.IsText()) return FlatBuffer.Any.Text;
            if (o.IsToolbar()) return FlatBuffer.Any.Toolbar;
            if (o.IsTree()) return FlatBuffer.Any.Tree;
            if (o.IsTreeItem()) return FlatBuffer.Any.TreeItem;
            // An object with no recognised type fails here as well as in the writer. The Content
            // writer writes the data first, so the writer's exception is the one raised there.
            throw new Exception("GetFlatBuffersType expected Any to have a type set");
        }

        /// <summary>
        /// The getter receives a default instance of the wanted table struct only so that its
        /// runtime type can fix the generic parameter of GetContentData; the instance's contents
        /// are never read. Its dynamic result is then bound at run time to the matching private
        /// reader.
        /// </summary>
        private delegate dynamic AnyTypeGetter(dynamic d);
        /// <summary>
        /// Maps a stored union tag back to a model object: it asks the getter for the union data as
        /// the matching table type and passes the result to that type's reader.
        /// </summary>
        private static Any CreateAny(AnyTypeGetter g, FlatBuffer.Any type)
        {
            // Each branch pairs one tag with one table struct. Reading the data as a different
            // struct than the tag names would interpret the table with the wrong field layout, so
            // tag and struct must stay paired.
            if (type == FlatBuffer.Any.Annotation) return FlatBuffers.CreateAnnotation(g(default(FlatBuffer.Annotation)));
            if (type == FlatBuffer.Any.Button) return FlatBuffers.CreateButton(g(default(FlatBuffer.Button)));
            if (type == FlatBuffer.Any.Cell) return FlatBuffers.CreateCell(g(default(FlatBuffer.Cell)));
            if (type == FlatBuffer.Any.Checkbox) return FlatBuffers.CreateCheckbox(g(default(FlatBuffer.Checkbox)));
            if (type == FlatBuffer.Any.ComboBox) return FlatBuffers.CreateComboBox(g(default(FlatBuffer.ComboBox)));
            if (type == FlatBuffer.Any.Caret) return FlatBuffers.CreateCaret(g(default(FlatBuffer.Caret)));
            if (type == FlatBuffer.Any.Edit) return FlatBuffers.CreateEdit(g(default(FlatBuffer.Edit)));
            if (type == FlatBuffer.Any.Equation) return FlatBuffers.CreateEquation(g(default(FlatBuffer.Equation)));
            if (type == FlatBuffer.Any.Grid) return FlatBuffers.CreateGrid(g(default(FlatBuffer.Grid)));
            if (type == FlatBuffer.Any.Image) return FlatBuffers.CreateImage(g(default(FlatBuffer.Image)));
            if (type == FlatBuffer.Any.Link) return FlatBuffers.CreateLink(g(default(FlatBuffer.Link)));
            if (type == FlatBuffer.Any.List) return FlatBuffers.CreateList(g(default(FlatBuffer.List)));
            if (type == FlatBuffer.Any.Listbox) return FlatBuffers.CreateListbox(g(default(FlatBuffer.Listbox)));
            if (type == FlatBuffer.Any.ListItem) return FlatBuffers.CreateListItem(g(default(FlatBuffer.ListItem)));
            if (type == FlatBuffer.Any.Menu) return FlatBuffers.CreateMenu(g(default(FlatBuffer.Menu)));
            if (type == FlatBuffer.Any.MenuItem) return FlatBuffers.CreateMenuItem(g(default(FlatBuffer.MenuItem)));
            if (type == FlatBuffer.Any.ProgressBar) return FlatBuffers.CreateProgressBar(g(default(FlatBuffer.ProgressBar)));
            if (type == FlatBuffer.Any.RadioButton) return FlatBuffers.CreateRadioButton(g(default(FlatBuffer.RadioButton)));
            if (type == FlatBuffer.Any.Region) return FlatBuffers.CreateRegion(g(default(FlatBuffer.Region)));
            if (type == FlatBuffer.Any.SelectionEnd) return FlatBuffers.CreateSelectionEnd(g(default(FlatBuffer.SelectionEnd)));
            if (type == FlatBuffer.Any.SelectionStart) return FlatBuffers.CreateSelectionStart(g(default(FlatBuffer.SelectionStart)));
            if (type == FlatBuffer.Any.Slider) return FlatBuffers.CreateSlider(g(default(FlatBuffer.Slider)));
            if (type == FlatBuffer.Any.Spinner) return FlatBuffers.CreateSpinner(g(default(FlatBuffer.Spinner)));
            if (type == FlatBuffer.Any.Style) return FlatBuffers.CreateStyle(g(default(FlatBuffer.Style)));
            if (type == FlatBuffer.Any.TabList) return FlatBuffers.CreateTabList(g(default(FlatBuffer.TabList)));
            if (type == FlatBuffer.Any.Tab) return FlatBuffers.CreateTab(g(default(FlatBuffer.Tab)));
            if (type == FlatBuffer.Any.Text) return FlatBuffers.CreateText(g(default(FlatBuffer.Text)));
            if (type == FlatBuffer.Any.Toolbar) return FlatBuffers.CreateToolbar(g(default(FlatBuffer.Toolbar)));
            if (type == FlatBuffer.Any.Tree) return FlatBuffers.CreateTree(g(default(FlatBuffer.Tree)));
            if (type == FlatBuffer.Any.TreeItem) return FlatBuffers.CreateTreeItem(g(default(FlatBuffer.TreeItem)));
            // NONE and any tag not listed give a null Data rather than an exception, in contrast
            // to the writer, which refuses untyped data.
            return null;
        }

        #endregion

        #region ANNOTATION

        /// <summary>
        /// Serialises a single Annotation as its own root buffer. The 1024 passed to the builder is
        /// only its starting capacity, and the builder grows as the object needs. Finish records
        /// the root offset, and SizedByteArray copies out just the bytes in use, not the whole
        /// backing array.
        /// </summary>
        public static byte[] CreateFlatBuffer (Annotation o)
        {
            // Any exception, including the one thrown for a null argument, is swallowed and
            // reported to the caller as a null array.
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Appends an Annotation table to a builder that may already hold other objects, and
        /// returns its offset for the caller to store or finish.
        /// </summary>
        private static Offset<FlatBuffer.Annotation> CreateFlatBuffer(ref FlatBufferBuilder fbb, Annotation o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            // The string is written before StartAnnotation because a FlatBufferBuilder cannot
            // create a string while a table is open. A null Highlight yields a default offset that
            // is never added, so the field is left absent and reads back as null.
            var highlight = o.Highlight == null ? new StringOffset() : fbb.CreateString(o.Highlight);

            FlatBuffer.Annotation.StartAnnotation (fbb);
            if (o.Highlight != null) FlatBuffer.Annotation.AddHighlight (fbb, highlight);
            // Scalars go in directly. The generated Add methods leave out a value equal to the
            // schema default, and reading an absent scalar returns that default, so the value
            // survives either way.
            FlatBuffer.Annotation.AddIsAnnotated (fbb, o.IsAnnotated);
            return FlatBuffer.Annotation.EndAnnotation (fbb);
        }

        /// <summary>
        /// Reads an Annotation from a complete buffer produced by the matching CreateFlatBuffer.
        /// The bytes are not run through a verifier here; malformed input surfaces as an exception,
        /// which becomes null.
        /// </summary>
        public static Annotation CreateAnnotation (byte[] bytes)
        {
            try
            {
                return CreateAnnotation(FlatBuffer.Annotation.GetRootAsAnnotation(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Copies fields out of the table view into a new model object. The nullable parameter lets
        /// the same method serve the union reader in CreateAny, where the data comes back as a
        /// nullable.
        /// </summary>
        private static Annotation CreateAnnotation (FlatBuffer.Annotation? o)
        {
            // An empty nullable means there was no table to read, which maps to a null model
            // object.
            if (!o.HasValue) return null;
            return new Annotation {
                Highlight = o.Value.Highlight,
                IsAnnotated = o.Value.IsAnnotated
            };
        }

        #endregion

        #region BUTTON

        /// <summary>
        /// Same pattern as every public writer: a fresh builder per call, so the returned array
        /// holds only this Button and the objects nested in it.
        /// </summary>
        public static byte[] CreateFlatBuffer (Button o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a Button table. Its label string and, when present, its CommonControlProperties
        /// table are built first, since neither may be created after StartButton.
        /// </summary>
        private static Offset<FlatBuffer.Button> CreateFlatBuffer(ref FlatBufferBuilder fbb, Button o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            // A null Label becomes a default offset that is skipped below, leaving the field
            // absent.
            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // A null value never reaches CreateFlatBuffer, because of the test on the left.
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.Button.StartButton (fbb);
            if (o.Label != null) FlatBuffer.Button.AddLabel (fbb, label);
            // The Add calls use the same null tests as the offsets, so a default offset is never
            // stored as if it pointed at a real table.
            if (o.ControlProperties != null) FlatBuffer.Button.AddControlProperties(fbb, properties);
            // The three scalar values are always added; the generated methods decide whether a
            // value equal to its default needs space in the table.
            FlatBuffer.Button.AddIsLabelFromAria (fbb, o.IsLabelFromAria);
            FlatBuffer.Button.AddIsLabelExplicitlyDefined (fbb, o.IsLabelExplicitlyDefined);
            FlatBuffer.Button.AddToggleState (fbb, o.ToggleState);
            return FlatBuffer.Button.EndButton (fbb);
        }

        /// <summary>
        /// Reads a Button. A ControlProperties table that is absent from the buffer comes back as a
        /// null property, matching a null one that was written.
        /// </summary>
        public static Button CreateButton (byte[] bytes)
        {
            try
            {
                return CreateButton(FlatBuffer.Button.GetRootAsButton(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Button CreateButton (FlatBuffer.Button? o)
        {
            if (!o.HasValue) return null;
            
            // ControlProperties goes through the nullable reader, so an absent sub-table becomes
            // null instead of a properties object with default fields.
            return new Button {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                IsLabelFromAria = o.Value.IsLabelFromAria,
                IsLabelExplicitlyDefined = o.Value.IsLabelExplicitlyDefined,
                ToggleState = o.Value.ToggleState
            };
        }

        #endregion

        #region CARET

        /// <summary>
        /// Serialises a Caret. The writer stores no fields for it, so the buffer holds an empty
        /// table.
        /// </summary>
        public static byte[] CreateFlatBuffer (Caret o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Null is still rejected even though nothing is read from the object, keeping the rule
        /// shared by every private writer in this class.
        /// </summary>
        private static Offset<FlatBuffer.Caret> CreateFlatBuffer(ref FlatBufferBuilder fbb, Caret o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            FlatBuffer.Caret.StartCaret (fbb);
            return FlatBuffer.Caret.EndCaret (fbb);
        }

        /// <summary>
        /// Reads back a Caret from an empty table. Nothing beyond the table's presence is read, so
        /// the result is a freshly constructed Caret.
        /// </summary>
        public static Caret CreateCaret (byte[] bytes)
        {
            try
            {
                return CreateCaret(FlatBuffer.Caret.GetRootAsCaret(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Caret CreateCaret (FlatBuffer.Caret? o)
        {
            // Only the presence of the table matters; an empty nullable still gives null.
            if (!o.HasValue) return null;
            
            return new Caret {
            };
        }

        #endregion

        #region CELL

        /// <summary>
        /// Serialises one Cell as a root buffer of its own. When a Cell is Content data, the Any
        /// dispatch above uses the private writer instead.
        /// </summary>
        public static byte[] CreateFlatBuffer (Cell o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a Cell: both header strings first, then four scalar fields for position and span.
        /// </summary>
        private static Offset<FlatBuffer.Cell> CreateFlatBuffer(ref FlatBufferBuilder fbb, Cell o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            // Each header string is created only when present. With RowHeaders null and
            // ColumnHeaders set, one string goes into the buffer and only the column field is
            // added inside the table.
            var rowHeaders = o.RowHeaders == null ? new StringOffset() : fbb.CreateString(o.RowHeaders);
            var columnHeaders = o.ColumnHeaders == null ? new StringOffset() : fbb.CreateString(o.ColumnHeaders);

            FlatBuffer.Cell.StartCell (fbb);
            if (o.RowHeaders != null) FlatBuffer.Cell.AddRowHeaders (fbb, rowHeaders);
            if (o.ColumnHeaders != null) FlatBuffer.Cell.AddColumnHeaders (fbb, columnHeaders);
            // Row, RowSpan, Column and ColumnSpan are written as given; nothing here checks that
            // spans are positive or that positions lie within a grid.
            FlatBuffer.Cell.AddRow (fbb, o.Row);
            FlatBuffer.Cell.AddRowSpan (fbb, o.RowSpan);
            FlatBuffer.Cell.AddColumn (fbb, o.Column);
            FlatBuffer.Cell.AddColumnSpan (fbb, o.ColumnSpan);
            return FlatBuffer.Cell.EndCell (fbb);
        }

        /// <summary>
        /// Reads a Cell; a failure in the bytes gives null rather than a partly filled Cell.
        /// </summary>
        public static Cell CreateCell (byte[] bytes)
        {
            try
            {
                return CreateCell(FlatBuffer.Cell.GetRootAsCell(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Cell CreateCell (FlatBuffer.Cell? o)
        {
            // Absent header strings read back as null, so a Cell written with null headers
            // round-trips unchanged.
            if (!o.HasValue) return null;
            
            return new Cell {
                RowHeaders = o.Value.RowHeaders,
                ColumnHeaders = o.Value.ColumnHeaders,
                Row = o.Value.Row,
                RowSpan = o.Value.RowSpan,
                Column = o.Value.Column,
                ColumnSpan = o.Value.ColumnSpan
            };
        }

        #endregion

        #region CHECKBOX

        /// <summary>
        /// Serialises a Checkbox, including its nested control properties, into one root buffer.
        /// </summary>
        public static byte[] CreateFlatBuffer (Checkbox o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a Checkbox. Label and control properties are built before StartCheckbox; Type and
        /// State follow as scalars.
        /// </summary>
        private static Offset<FlatBuffer.Checkbox> CreateFlatBuffer(ref FlatBufferBuilder fbb, Checkbox o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // The nested writer throws when the properties hold a null shortcut key list. Such a
            // Checkbox cannot be serialised at all, and the public entry returns null.
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.Checkbox.StartCheckbox (fbb);
            if (o.Label != null) FlatBuffer.Checkbox.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.Checkbox.AddControlProperties(fbb, properties);
            // Type and State are stored as given, without checks here.
            FlatBuffer.Checkbox.AddType (fbb, o.Type);
            FlatBuffer.Checkbox.AddState (fbb, o.State);
            return FlatBuffer.Checkbox.EndCheckbox (fbb);
        }

        /// <summary>
        /// Reads a Checkbox from a buffer made by the matching writer. The root must be a Checkbox
        /// table, because Finish is called without a file identifier and nothing records which type
        /// a root buffer holds.
        /// </summary>
        public static Checkbox CreateCheckbox (byte[] bytes)
        {
            try
            {
                return CreateCheckbox(FlatBuffer.Checkbox.GetRootAsCheckbox(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Checkbox CreateCheckbox (FlatBuffer.Checkbox? o)
        {
            // Returns null for a missing table. Otherwise all four fields are copied, with the
            // nested properties rebuilt through their own reader.
            if (!o.HasValue) return null;
            
            return new Checkbox {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                Type = o.Value.Type,
                State = o.Value.State
            };
        }

        #endregion

        #region COMBO_BOX

        /// <summary>
        /// Serialises a ComboBox together with its nested control properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (ComboBox o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a ComboBox. Two strings and an optional properties table must all exist in the
        /// builder before the table is opened.
        /// </summary>
        private static Offset<FlatBuffer.ComboBox> CreateFlatBuffer(ref FlatBufferBuilder fbb, ComboBox o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // Value is stored as a string field only when it is not null, independently of Label.
            var value = o.Value == null ? new StringOffset() : fbb.CreateString(o.Value);
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.ComboBox.StartComboBox (fbb);
            if (o.Label != null) FlatBuffer.ComboBox.AddLabel (fbb, label);
            if (o.Value != null) FlatBuffer.ComboBox.AddValue (fbb, value);
            if (o.ControlProperties != null) FlatBuffer.ComboBox.AddControlProperties(fbb, properties);
            // ExpandCollapse and IsEditable are always added after the optional references.
            FlatBuffer.ComboBox.AddExpandCollapse (fbb, o.ExpandCollapse);
            FlatBuffer.ComboBox.AddIsEditable (fbb, o.IsEditable);
            return FlatBuffer.ComboBox.EndComboBox (fbb);
        }

        /// <summary>
        /// Reads a ComboBox; if either string field is absent in the buffer, that property comes
        /// back null.
        /// </summary>
        public static ComboBox CreateComboBox (byte[] bytes)
        {
            try
            {
                return CreateComboBox(FlatBuffer.ComboBox.GetRootAsComboBox(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static ComboBox CreateComboBox (FlatBuffer.ComboBox? o)
        {
            // Copies every written field back, so a ComboBox round-trips with the same label,
            // value, properties and flags.
            if (!o.HasValue) return null;
            
            return new ComboBox {
                Label = o.Value.Label,
                Value = o.Value.Value,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                ExpandCollapse = o.Value.ExpandCollapse,
                IsEditable = o.Value.IsEditable
            };
        }

        #endregion

        #region COMMON_CONTROL_PROPERTIES

        /// <summary>
        /// Serialises control properties on their own. Inside controls, the private writer below is
        /// used instead, so the properties become a sub-table of the control.
        /// </summary>
        public static byte[] CreateFlatBuffer (CommonControlProperties o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a CommonControlProperties table. Unlike the other fields in this class, the
        /// shortcut key list has no null guard here. The vector helper throws on null, which makes
        /// the enclosing serialisation fail.
        /// </summary>
        private static Offset<FlatBuffer.CommonControlProperties> CreateFlatBuffer(ref FlatBufferBuilder fbb, CommonControlProperties o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            // The key strings and their vector are created before StartCommonControlProperties,
            // since none of them can be written inside an open table.
            var shortcutKeys = FlatBuffers.CreateCommonControlPropertiesShortcutKeysVector (ref fbb, o.shortcutKeys);

            FlatBuffer.CommonControlProperties.StartCommonControlProperties (fbb);
            FlatBuffer.CommonControlProperties.AddIsFocused (fbb, o.IsFocused);
            FlatBuffer.CommonControlProperties.AddIsDisabled (fbb, o.IsDisabled);
            // The vector offset is added unconditionally, so an empty list is stored as an empty
            // vector rather than left absent.
            FlatBuffer.CommonControlProperties.AddShortcutKeys (fbb, shortcutKeys);
            return FlatBuffer.CommonControlProperties.EndCommonControlProperties (fbb);
        }

        /// <summary>
        /// Builds the shortcut key vector in two passes: every string is written first and its
        /// offset kept in an array, then the generated helper writes the vector of those offsets.
        /// Keys come back in list order, so for keys "a" and "b", index 0 reads "a" and index 1
        /// reads "b".
        /// </summary>
        private static VectorOffset CreateCommonControlPropertiesShortcutKeysVector(ref FlatBufferBuilder fbb, List<string> list)
        {
            // A null list throws, and the exception climbs through every enclosing writer to the
            // public entry, which returns null.
            if (list == null) throw new Exception("FlatBuffers.CreateCommonControlPropertiesShortcutKeysVector expected 'list' not to be null");

            // The array length equals the list count, so zero keys give an empty vector.
            var strings = new StringOffset[list.Count];
            for (var i = 0; i < list.Count; i++)
                strings [i] = fbb.CreateString (list [i]);
            
            return FlatBuffer.CommonControlProperties.CreateShortcutKeysVector (fbb, strings);
        }

        /// <summary>
        /// Reads a standalone properties buffer written by the matching public writer.
        /// </summary>
        public static CommonControlProperties CreateCommonControlProperties (byte[] bytes)
        {
            try
            {
                return CreateCommonControlProperties(FlatBuffer.CommonControlProperties.GetRootAsCommonControlProperties(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static CommonControlProperties CreateCommonControlProperties (FlatBuffer.CommonControlProperties? o)
        {
            // A control written without properties yields null here through its nullable sub-table
            // accessor.
            if (!o.HasValue) return null;
            
            // Only the two flags are set in the initializer. The shortcut keys are appended
            // afterwards to the list the new object already holds.
            var retVal = new CommonControlProperties {
                IsFocused = o.Value.IsFocused,
                IsDisabled = o.Value.IsDisabled};
            
            // Passes the new object by reference together with the table view; the helper adds
            // each stored key in order.
            CreateCommonControlPropertiesShortcutKeysVector (ref retVal, o.Value);
            
            return retVal;
        }

        private static void CreateCommonControlPropertiesShortcutKeysVector(ref CommonControlProperties retVal, FlatBuffer.CommonControlProperties o)
        {
            // Loops over the stored vector length; an absent vector has length zero and leaves the
            // list as constructed. Keys are added, not assigned, so the object's list must already
            // exist after construction.
            for (var i = 0; i < o.ShortcutKeysLength; i++)
            {
                // Each ShortcutKeys(i) call reads one string out of the buffer for that index.
                retVal.shortcutKeys.Add (o.ShortcutKeys(i));
            }
        }

        #endregion

        #region CONTENT
        
        /// <summary>
        /// Serialises a whole Content tree: the root, its typed data and every descendant go into
        /// one buffer.
        /// </summary>
        public static byte[] CreateFlatBuffer (Content o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes one Content node. The union data and the entire children vector are written
        /// before StartContent, so in a deep tree all descendants are finished before their
        /// ancestor's table is opened.
        /// </summary>
        private static Offset<FlatBuffer.Content> CreateFlatBuffer(ref FlatBufferBuilder fbb, Content o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            // The 0 is only a placeholder for nodes without data. It is never stored, because the
            // union fields are added only when Data is present.
            var data = o.Data == null ? 0 : CreateFlatBuffer(ref fbb, o.Data);
            // The tag is computed from the same object the writer just wrote, keeping tag and data
            // in step; for null data this gives NONE, which goes unused.
            var dataType = GetFlatBuffersType(o.Data);
            // Children must be a non-null list. Each child is serialised recursively, so recursion
            // depth grows with tree depth.
            var children = FlatBuffers.CreateContentChildrenVector(ref fbb, o.Children);

            FlatBuffer.Content.StartContent (fbb);
            // The type tag and the data offset are added as a pair; storing one without the other
            // would leave the union unreadable.
            if (o.Data != null)
            {
                FlatBuffer.Content.AddDataType(fbb, dataType);
                FlatBuffer.Content.AddData(fbb, data);
            }
            // ID is always added as a scalar.
            FlatBuffer.Content.AddID (fbb, o.ID);
            // The children vector is added even when empty, just as the shortcut key vector is.
            FlatBuffer.Content.AddChildren (fbb, children);
            return FlatBuffer.Content.EndContent (fbb);
        }

        /// <summary>
        /// Writes every child through the Content writer, then gathers their offsets into one
        /// vector. For a root with two children that each have one child, the first child's whole
        /// subtree is finished, then the second's, then the vector holding both, and the root's
        /// table comes last.
        /// </summary>
        private static VectorOffset CreateContentChildrenVector(ref FlatBufferBuilder fbb, List<Content> list)
        {
            // A null list throws, so every Content in the tree, leaves included, needs a Children
            // list.
            if (list == null) throw new Exception("FlatBuffers.CreateContentChildrenVector expected 'list' not to be null");

            // Offsets are held in an array of the list's size and written in list order, so
            // children read back in the order they were added.
            var children = new Offset<FlatBuffer.Content>[list.Count];
            for (var i = 0; i < list.Count; i++)
                children [i] = CreateFlatBuffer (ref fbb, list [i]);

            return FlatBuffer.Content.CreateChildrenVector (fbb, children);
        }

        /// <summary>
        /// Reads a complete Content tree from a buffer made by the matching writer.
        /// </summary>
        public static Content CreateContent (byte[] bytes)
        {
            try
            {
                return CreateContent(FlatBuffer.Content.GetRootAsContent(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Content CreateContent (FlatBuffer.Content? o)
        {
            // Builds the node in three steps: the union data, the ID, then the children, each
            // copied from the same table view.
            if (!o.HasValue) return null;
            
            var retVal = new Content();
            // For a node stored without union fields, the tag reads as NONE and CreateAny leaves
            // Data null.
            CreateContentData (ref retVal, o);
            retVal.ID = o.Value.ID;
            // Passes the non-nullable view; HasValue was checked above, so Value is present here.
            CreateContentChildrenVector (ref retVal, o.Value);
            return retVal;
        }

        private static void CreateContentData(ref Content retVal, FlatBuffer.Content? o)
        {
            // A missing table leaves retVal untouched.
            if (!o.HasValue) return;

            // The delegate captures the nullable view, so CreateAny can ask for the data as
            // whichever table type the tag names without this method knowing the type.
            AnyTypeGetter g = delegate (dynamic d) {
                return GetContentData(o, d);};
            // CreateAny receives the stored tag and returns the model object for it, or null when
            // the tag is NONE or not listed.
            retVal.Data = CreateAny (g, o.Value.DataType);
        }

        /// <summary>
        /// Reads the union data as table type T. The second argument only lets the runtime binder
        /// infer T from the default struct passed in by CreateAny. Data&lt;T&gt; itself does not
        /// check the stored tag, so the caller must pick T from it.
        /// </summary>
        private static T? GetContentData<T>(this FlatBuffer.Content? o, T unused) where T : struct, IFlatbufferObject
        {
            // With no table there is no union to read, so null is returned.
            if (!o.HasValue) return null;
            return o.Value.Data<T> ();
        }

        private static void CreateContentChildrenVector(ref Content retVal, FlatBuffer.Content o)
        {
            // Loops over the stored children vector; its length is zero when the node had no
            // children or the vector is absent.
            for (var i = 0; i < o.ChildrenLength; i++)
            {
                // Children(i) yields a nullable table view, so this calls the private reader,
                // which recurses into the child's own data and children.
                var child = FlatBuffers.CreateContent (o.Children(i));
                // A null result is dropped rather than added, so the list holds only real nodes
                // and may be shorter than the stored vector.
                if (child != null) retVal.Children.Add (child);
            }
        }

        #endregion

        #region EDIT

        /// <summary>
        /// Serialises an Edit with its label and nested control properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (Edit o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes an Edit. The field set and order match the Checkbox writer, with Type and State
        /// added after the optional references.
        /// </summary>
        private static Offset<FlatBuffer.Edit> CreateFlatBuffer(ref FlatBufferBuilder fbb, Edit o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // A null ControlProperties leaves the sub-table out entirely, and the reader then
            // returns null for it.
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.Edit.StartEdit (fbb);
            if (o.Label != null) FlatBuffer.Edit.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.Edit.AddControlProperties(fbb, properties);
            FlatBuffer.Edit.AddType (fbb, o.Type);
            FlatBuffer.Edit.AddState (fbb, o.State);
            return FlatBuffer.Edit.EndEdit (fbb);
        }

        /// <summary>
        /// Reads an Edit; a corrupt or foreign buffer gives null.
        /// </summary>
        public static Edit CreateEdit (byte[] bytes)
        {
            try
            {
                return CreateEdit(FlatBuffer.Edit.GetRootAsEdit(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Edit CreateEdit (FlatBuffer.Edit? o)
        {
            // Type and State are copied straight from the table, so whatever values were written
            // come back unchanged.
            if (!o.HasValue) return null;
            
            return new Edit {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                Type = o.Value.Type,
                State = o.Value.State
            };
        }

        #endregion

        #region EQUATION

        /// <summary>
        /// Serialises an Equation, whose only stored field is its MathML string.
        /// </summary>
        public static byte[] CreateFlatBuffer (Equation o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Equation> CreateFlatBuffer(ref FlatBufferBuilder fbb, Equation o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            // The MathML markup is stored as an ordinary string; nothing here parses or checks it.
            var mathML = o.MathML == null ? new StringOffset() : fbb.CreateString(o.MathML);

            FlatBuffer.Equation.StartEquation (fbb);
            // With MathML null, the table is written empty and the value reads back as null.
            if (o.MathML != null) FlatBuffer.Equation.AddMathML (fbb, mathML);
            return FlatBuffer.Equation.EndEquation (fbb);
        }

        /// <summary>
        /// Reads an Equation back from its own root buffer.
        /// </summary>
        public static Equation CreateEquation (byte[] bytes)
        {
            try
            {
                return CreateEquation(FlatBuffer.Equation.GetRootAsEquation(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Equation CreateEquation (FlatBuffer.Equation? o)
        {
            // Copies the single string field; an absent one gives null.
            if (!o.HasValue) return null;
            
            return new Equation {
                MathML = o.Value.MathML
            };
        }

        #endregion

        #region GRID

        /// <summary>
        /// Serialises a Grid's label and its row and column counts.
        /// </summary>
        public static byte[] CreateFlatBuffer (Grid o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Grid> CreateFlatBuffer(ref FlatBufferBuilder fbb, Grid o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);

            FlatBuffer.Grid.StartGrid (fbb);
            if (o.Label != null) FlatBuffer.Grid.AddLabel (fbb, label);
            // The counts are stored as written; nothing here relates them to any Cell positions.
            FlatBuffer.Grid.AddRowCount (fbb, o.RowCount);
            FlatBuffer.Grid.AddColumnCount (fbb, o.ColumnCount);
            return FlatBuffer.Grid.EndGrid (fbb);
        }

        /// <summary>
        /// Reads a Grid from the matching buffer.
        /// </summary>
        public static Grid CreateGrid (byte[] bytes)
        {
            try
            {
                return CreateGrid(FlatBuffer.Grid.GetRootAsGrid(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Grid CreateGrid (FlatBuffer.Grid? o)
        {
            // A missing table gives null; otherwise the label and both counts are copied.
            if (!o.HasValue) return null;
            
            return new Grid {
                Label = o.Value.Label,
                RowCount = o.Value.RowCount,
                ColumnCount = o.Value.ColumnCount
            };
        }

        #endregion

        #region IMAGE

        /// <summary>
        /// Serialises an Image's label and source string.
        /// </summary>
        public static byte[] CreateFlatBuffer (Image o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Image> CreateFlatBuffer(ref FlatBufferBuilder fbb, Image o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // Src is stored as a plain string; it is not fetched or resolved here.
            var src = o.Src == null ? new StringOffset() : fbb.CreateString(o.Src);

            FlatBuffer.Image.StartImage (fbb);
            if (o.Label != null) FlatBuffer.Image.AddLabel (fbb, label);
            // Either string may be absent on its own, since each has its own null test.
            if (o.Src != null) FlatBuffer.Image.AddSrc (fbb, src);
            return FlatBuffer.Image.EndImage (fbb);
        }

        /// <summary>
        /// Reads an Image from the matching buffer.
        /// </summary>
        public static Image CreateImage (byte[] bytes)
        {
            try
            {
                return CreateImage(FlatBuffer.Image.GetRootAsImage(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Image CreateImage (FlatBuffer.Image? o)
        {
            // Both strings come back null when they were not written.
            if (!o.HasValue) return null;
            
            return new Image {
                Label = o.Value.Label,
                Src = o.Value.Src
            };
        }

        #endregion

        #region LINK

        /// <summary>
        /// Serialises a Link, including its nested control properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (Link o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a Link. The label and URL strings and an optional properties table are created
        /// first, then two flags are added inside the table.
        /// </summary>
        private static Offset<FlatBuffer.Link> CreateFlatBuffer(ref FlatBufferBuilder fbb, Link o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // The URL is stored as a plain string, without any parsing or validation.
            var url = o.URL == null ? new StringOffset() : fbb.CreateString(o.URL);
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.Link.StartLink (fbb);
            if (o.Label != null) FlatBuffer.Link.AddLabel (fbb, label);
            if (o.URL != null) FlatBuffer.Link.AddURL (fbb, url);
            if (o.ControlProperties != null) FlatBuffer.Link.AddControlProperties(fbb, properties);
            // IsLabelFromAria and IsVisited are always added after the optional references.
            FlatBuffer.Link.AddIsLabelFromAria (fbb, o.IsLabelFromAria);
            FlatBuffer.Link.AddIsVisited (fbb, o.IsVisited);
            return FlatBuffer.Link.EndLink (fbb);
        }

        /// <summary>
        /// Reads a Link from the matching buffer.
        /// </summary>
        public static Link CreateLink (byte[] bytes)
        {
            try
            {
                return CreateLink(FlatBuffer.Link.GetRootAsLink(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Link CreateLink (FlatBuffer.Link? o)
        {
            // Copies all five fields; the nested properties go through their own nullable reader.
            if (!o.HasValue) return null;
            
            return new Link {
                Label = o.Value.Label,
                URL = o.Value.URL,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                IsLabelFromAria = o.Value.IsLabelFromAria,
                IsVisited = o.Value.IsVisited
            };
        }

        #endregion

        #region LIST

        /// <summary>
        /// Serialises a List, which carries only an item count.
        /// </summary>
        public static byte[] CreateFlatBuffer (List o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.List> CreateFlatBuffer(ref FlatBufferBuilder fbb, List o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            // With no strings or sub-tables to prepare, the table can be opened right away.
            FlatBuffer.List.StartList (fbb);
            // ItemCount is stored as written; it is not compared against any Content children.
            FlatBuffer.List.AddItemCount (fbb, o.ItemCount);
            return FlatBuffer.List.EndList (fbb);
        }

        /// <summary>
        /// Reads a List from the matching buffer.
        /// </summary>
        public static List CreateList (byte[] bytes)
        {
            try
            {
                return CreateList(FlatBuffer.List.GetRootAsList(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static List CreateList (FlatBuffer.List? o)
        {
            // Null for a missing table, otherwise a List with the stored count.
            if (!o.HasValue) return null;
            
            return new List {
                ItemCount = o.Value.ItemCount
            };
        }

        #endregion

        #region LISTBOX

        /// <summary>
        /// Serialises a Listbox's label and nested control properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (Listbox o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Listbox> CreateFlatBuffer(ref FlatBufferBuilder fbb, Listbox o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // The properties sub-table is built after the label string but still before
            // StartListbox, as the builder requires.
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.Listbox.StartListbox (fbb);
            if (o.Label != null) FlatBuffer.Listbox.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.Listbox.AddControlProperties(fbb, properties);
            return FlatBuffer.Listbox.EndListbox (fbb);
        }

        /// <summary>
        /// Reads a Listbox from the matching buffer.
        /// </summary>
        public static Listbox CreateListbox (byte[] bytes)
        {
            try
            {
                return CreateListbox(FlatBuffer.Listbox.GetRootAsListbox(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Listbox CreateListbox (FlatBuffer.Listbox? o)
        {
            // Copies the label and rebuilds the properties, which come back null if none were
            // written.
            if (!o.HasValue) return null;
            
            return new Listbox {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties)
            };
        }

        #endregion

        #region LIST_ITEM

        /// <summary>
        /// Serialises a ListItem's label and its set properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (ListItem o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.ListItem> CreateFlatBuffer(ref FlatBufferBuilder fbb, ListItem o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // The SetProperties table holds only scalars, but as a table of its own it still has
            // to be finished before StartListItem.
            var set = o.Set == null ? new Offset<FlatBuffer.SetProperties>() : CreateFlatBuffer(ref fbb, o.Set);

            FlatBuffer.ListItem.StartListItem (fbb);
            if (o.Label != null) FlatBuffer.ListItem.AddLabel (fbb, label);
            // The Set reference is stored only for a non-null Set, so a ListItem written without
            // one reads back with a null Set.
            if (o.Set != null) FlatBuffer.ListItem.AddSet(fbb, set);
            return FlatBuffer.ListItem.EndListItem (fbb);
        }

        /// <summary>
        /// Reads a ListItem from the matching buffer.
        /// </summary>
        public static ListItem CreateListItem (byte[] bytes)
        {
            try
            {
                return CreateListItem(FlatBuffer.ListItem.GetRootAsListItem(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static ListItem CreateListItem (FlatBuffer.ListItem? o)
        {
            // Set goes through its nullable reader, which turns an absent sub-table into null.
            if (!o.HasValue) return null;
            
            return new ListItem {
                Label = o.Value.Label,
                Set = CreateSetProperties(o.Value.Set)
            };
        }

        #endregion

        #region MENU

        /// <summary>
        /// Serialises a Menu. The writer stores no fields, so the buffer holds an empty table.
        /// </summary>
        public static byte[] CreateFlatBuffer (Menu o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Menu> CreateFlatBuffer(ref FlatBufferBuilder fbb, Menu o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            // Start and End with nothing between them produce the empty table.
            FlatBuffer.Menu.StartMenu (fbb);
            return FlatBuffer.Menu.EndMenu (fbb);
        }

        /// <summary>
        /// Reads a Menu from the matching buffer.
        /// </summary>
        public static Menu CreateMenu (byte[] bytes)
        {
            try
            {
                return CreateMenu(FlatBuffer.Menu.GetRootAsMenu(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Menu CreateMenu (FlatBuffer.Menu? o)
        {
            // The result is a freshly constructed Menu whenever the table exists.
            if (!o.HasValue) return null;
            
            return new Menu {
            };
        }

        #endregion

        #region MENU_ITEM

        /// <summary>
        /// Serialises a MenuItem's label and nested control properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (MenuItem o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.MenuItem> CreateFlatBuffer(ref FlatBufferBuilder fbb, MenuItem o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // Properties are written through the shared CommonControlProperties writer, which
            // throws on a null shortcut key list.
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.MenuItem.StartMenuItem (fbb);
            if (o.Label != null) FlatBuffer.MenuItem.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.MenuItem.AddControlProperties(fbb, properties);
            return FlatBuffer.MenuItem.EndMenuItem (fbb);
        }

        /// <summary>
        /// Reads a MenuItem from the matching buffer.
        /// </summary>
        public static MenuItem CreateMenuItem (byte[] bytes)
        {
            try
            {
                return CreateMenuItem(FlatBuffer.MenuItem.GetRootAsMenuItem(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static MenuItem CreateMenuItem (FlatBuffer.MenuItem? o)
        {
            // Copies the label and rebuilds the properties sub-object.
            if (!o.HasValue) return null;
            
            return new MenuItem {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties)
            };
        }

        #endregion

        #region PROGRESS_BAR

        /// <summary>
        /// Serialises a ProgressBar as an empty table; no ProgressBar fields are written.
        /// </summary>
        public static byte[] CreateFlatBuffer (ProgressBar o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.ProgressBar> CreateFlatBuffer(ref FlatBufferBuilder fbb, ProgressBar o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            // No strings or sub-tables are needed, so Start and End follow each other directly.
            FlatBuffer.ProgressBar.StartProgressBar (fbb);
            return FlatBuffer.ProgressBar.EndProgressBar (fbb);
        }

        /// <summary>
        /// Reads a ProgressBar from the matching buffer.
        /// </summary>
        public static ProgressBar CreateProgressBar (byte[] bytes)
        {
            try
            {
                return CreateProgressBar(FlatBuffer.ProgressBar.GetRootAsProgressBar(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static ProgressBar CreateProgressBar (FlatBuffer.ProgressBar? o)
        {
            // Any ProgressBar read back is freshly constructed, since the table stores nothing to
            // copy.
            if (!o.HasValue) return null;
            
            return new ProgressBar {
            };
        }

        #endregion

        #region RADIO_BUTTON

        /// <summary>
        /// Serialises a RadioButton with its label, control properties and set properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (RadioButton o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a RadioButton. It has three references, and all of them are built before
        /// StartRadioButton, because the builder would reject any of them once the table was open.
        /// </summary>
        private static Offset<FlatBuffer.RadioButton> CreateFlatBuffer(ref FlatBufferBuilder fbb, RadioButton o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);
            // The Set table is written last of the three, after the properties table, and each
            // offset stays valid for the parent to reference.
            var set = o.Set == null ? new Offset<FlatBuffer.SetProperties>() : CreateFlatBuffer(ref fbb, o.Set);

            FlatBuffer.RadioButton.StartRadioButton (fbb);
            if (o.Label != null) FlatBuffer.RadioButton.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.RadioButton.AddControlProperties(fbb, properties);
            if (o.Set != null) FlatBuffer.RadioButton.AddSet(fbb, set);
            // IsChecked is the only scalar and is always added.
            FlatBuffer.RadioButton.AddIsChecked (fbb, o.IsChecked);
            return FlatBuffer.RadioButton.EndRadioButton (fbb);
        }

        /// <summary>
        /// Reads a RadioButton from the matching buffer.
        /// </summary>
        public static RadioButton CreateRadioButton (byte[] bytes)
        {
            try
            {
                return CreateRadioButton(FlatBuffer.RadioButton.GetRootAsRadioButton(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static RadioButton CreateRadioButton (FlatBuffer.RadioButton? o)
        {
            // Both sub-objects are rebuilt through nullable readers, so each may come back null on
            // its own.
            if (!o.HasValue) return null;
            
            return new RadioButton {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                Set = CreateSetProperties(o.Value.Set),
                IsChecked = o.Value.IsChecked
            };
        }

        #endregion

        #region REGION

        /// <summary>
        /// Serialises a Region's label and type.
        /// </summary>
        public static byte[] CreateFlatBuffer (Region o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Region> CreateFlatBuffer(ref FlatBufferBuilder fbb, Region o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);

            FlatBuffer.Region.StartRegion (fbb);
            if (o.Label != null) FlatBuffer.Region.AddLabel (fbb, label);
            // Type is stored as given; no mapping is applied.
            FlatBuffer.Region.AddType (fbb, o.Type);
            return FlatBuffer.Region.EndRegion (fbb);
        }

        /// <summary>
        /// Reads a Region from the matching buffer.
        /// </summary>
        public static Region CreateRegion (byte[] bytes)
        {
            try
            {
                return CreateRegion(FlatBuffer.Region.GetRootAsRegion(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Region CreateRegion (FlatBuffer.Region? o)
        {
            // Copies the label and type; a missing table gives null.
            if (!o.HasValue) return null;
            
            return new Region {
                Label = o.Value.Label,
                Type = o.Value.Type
            };
        }

        #endregion

        #region SELECTION_END

        /// <summary>
        /// Serialises a SelectionEnd as an empty table.
        /// </summary>
        public static byte[] CreateFlatBuffer (SelectionEnd o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.SelectionEnd> CreateFlatBuffer(ref FlatBufferBuilder fbb, SelectionEnd o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            // Start and End alone give an empty table whose presence is all that is stored.
            FlatBuffer.SelectionEnd.StartSelectionEnd (fbb);
            return FlatBuffer.SelectionEnd.EndSelectionEnd (fbb);
        }

        /// <summary>
        /// Reads a SelectionEnd from the matching buffer.
        /// </summary>
        public static SelectionEnd CreateSelectionEnd (byte[] bytes)
        {
            try
            {
                return CreateSelectionEnd(FlatBuffer.SelectionEnd.GetRootAsSelectionEnd(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static SelectionEnd CreateSelectionEnd (FlatBuffer.SelectionEnd? o)
        {
            // A SelectionEnd read back carries no stored state.
            if (!o.HasValue) return null;
            
            return new SelectionEnd {
            };
        }

        #endregion

        #region SELECTION_START

        /// <summary>
        /// Serialises a SelectionStart the same way as SelectionEnd, as an empty table.
        /// </summary>
        public static byte[] CreateFlatBuffer (SelectionStart o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.SelectionStart> CreateFlatBuffer(ref FlatBufferBuilder fbb, SelectionStart o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            // No fields are added between Start and End.
            FlatBuffer.SelectionStart.StartSelectionStart (fbb);
            return FlatBuffer.SelectionStart.EndSelectionStart (fbb);
        }

        /// <summary>
        /// Reads a SelectionStart from the matching buffer.
        /// </summary>
        public static SelectionStart CreateSelectionStart (byte[] bytes)
        {
            try
            {
                return CreateSelectionStart(FlatBuffer.SelectionStart.GetRootAsSelectionStart(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static SelectionStart CreateSelectionStart (FlatBuffer.SelectionStart? o)
        {
            // Null for a missing table, otherwise a new SelectionStart.
            if (!o.HasValue) return null;
            
            return new SelectionStart {
            };
        }

        #endregion

        #region SELECTOR_OUTPUT

        /// <summary>
        /// Serialises a SelectorOutput. This type is not among the Any union members, so in this
        /// class it is written only as a root buffer of its own.
        /// </summary>
        public static byte[] CreateFlatBuffer (SelectorOutput o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.SelectorOutput> CreateFlatBuffer(ref FlatBufferBuilder fbb, SelectorOutput o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            // Text is written before StartSelectorOutput and stored only when it is not null.
            var text = o.Text == null ? new StringOffset() : fbb.CreateString(o.Text);

            FlatBuffer.SelectorOutput.StartSelectorOutput (fbb);
            if (o.Text != null) FlatBuffer.SelectorOutput.AddText (fbb, text);
            // Result is always added after the optional text.
            FlatBuffer.SelectorOutput.AddResult (fbb, o.Result);
            return FlatBuffer.SelectorOutput.EndSelectorOutput (fbb);
        }

        /// <summary>
        /// Reads a SelectorOutput from the matching buffer.
        /// </summary>
        public static SelectorOutput CreateSelectorOutput (byte[] bytes)
        {
            try
            {
                return CreateSelectorOutput(FlatBuffer.SelectorOutput.GetRootAsSelectorOutput(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static SelectorOutput CreateSelectorOutput (FlatBuffer.SelectorOutput? o)
        {
            // Copies the text and result; absent text reads back as null.
            if (!o.HasValue) return null;
            
            return new SelectorOutput {
                Text = o.Value.Text,
                Result = o.Value.Result
            };
        }

        #endregion

        #region SET_PROPERTIES

        /// <summary>
        /// Serialises set properties on their own. When they are nested in a ListItem, RadioButton,
        /// Tab or TreeItem, the private writer is used instead.
        /// </summary>
        public static byte[] CreateFlatBuffer (SetProperties o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.SetProperties> CreateFlatBuffer(ref FlatBufferBuilder fbb, SetProperties o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            // Only scalars are stored, so the table opens without any preceding strings or
            // sub-tables.
            FlatBuffer.SetProperties.StartSetProperties (fbb);
            // Position, Size and Level are stored as given; nothing here checks that Position lies
            // within Size.
            FlatBuffer.SetProperties.AddPosition (fbb, o.Position);
            FlatBuffer.SetProperties.AddSize (fbb, o.Size);
            FlatBuffer.SetProperties.AddLevel (fbb, o.Level);
            return FlatBuffer.SetProperties.EndSetProperties (fbb);
        }

        /// <summary>
        /// Reads SetProperties from the matching buffer.
        /// </summary>
        public static SetProperties CreateSetProperties (byte[] bytes)
        {
            try
            {
                return CreateSetProperties(FlatBuffer.SetProperties.GetRootAsSetProperties(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static SetProperties CreateSetProperties (FlatBuffer.SetProperties? o)
        {
            // A missing sub-table yields null, which the owning readers store as a null Set.
            if (!o.HasValue) return null;
            
            return new SetProperties {
                Position = o.Value.Position,
                Size = o.Value.Size,
                Level = o.Value.Level
            };
        }

        #endregion

        #region SLIDER

        /// <summary>
        /// Serialises a Slider with its label, control properties, range, value and orientation.
        /// </summary>
        public static byte[] CreateFlatBuffer (Slider o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Slider> CreateFlatBuffer(ref FlatBufferBuilder fbb, Slider o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // The properties are built before StartSlider, alongside the label.
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.Slider.StartSlider (fbb);
            if (o.Label != null) FlatBuffer.Slider.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.Slider.AddControlProperties(fbb, properties);
            // Minimum, maximum and current value are stored as three independent scalars. Nothing
            // orders them or clamps the value into the range, so a value of 15 with a range of 0
            // to 10 is written and read back as 15.
            FlatBuffer.Slider.AddMinimumValue (fbb, o.MinimumValue);
            FlatBuffer.Slider.AddMaximumValue (fbb, o.MaximumValue);
            FlatBuffer.Slider.AddValue (fbb, o.Value);
            // The model's orientation field maps to the table's Orientation field, both when
            // writing and when reading.
            FlatBuffer.Slider.AddOrientation (fbb, o.orientation);
            return FlatBuffer.Slider.EndSlider (fbb);
        }

        /// <summary>
        /// Reads a Slider from the matching buffer.
        /// </summary>
        public static Slider CreateSlider (byte[] bytes)
        {
            try
            {
                return CreateSlider(FlatBuffer.Slider.GetRootAsSlider(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Slider CreateSlider (FlatBuffer.Slider? o)
        {
            // Copies all six fields back; the properties may be null if none were written.
            if (!o.HasValue) return null;
            
            return new Slider {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                MinimumValue = o.Value.MinimumValue,
                MaximumValue = o.Value.MaximumValue,
                Value = o.Value.Value,
                orientation = o.Value.Orientation
            };
        }

        #endregion

        #region SPINNER

        /// <summary>
        /// Serialises a Spinner's label and nested control properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (Spinner o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Spinner> CreateFlatBuffer(ref FlatBufferBuilder fbb, Spinner o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            // As for every control here, the properties sub-table must be complete before the
            // Spinner table opens.
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.Spinner.StartSpinner (fbb);
            if (o.Label != null) FlatBuffer.Spinner.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.Spinner.AddControlProperties(fbb, properties);
            return FlatBuffer.Spinner.EndSpinner (fbb);
        }

        /// <summary>
        /// Reads a Spinner from the matching buffer.
        /// </summary>
        public static Spinner CreateSpinner (byte[] bytes)
        {
            try
            {
                return CreateSpinner(FlatBuffer.Spinner.GetRootAsSpinner(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Spinner CreateSpinner (FlatBuffer.Spinner? o)
        {
            // Label and properties are the only fields written, so they are the only ones
            // restored.
            if (!o.HasValue) return null;
            
            return new Spinner {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties)
            };
        }

        #endregion

        #region STYLE

        /// <summary>
        /// Serialises a Style, which stores only its type.
        /// </summary>
        public static byte[] CreateFlatBuffer (Style o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Style> CreateFlatBuffer(ref FlatBufferBuilder fbb, Style o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            FlatBuffer.Style.StartStyle (fbb);
            // Type is the table's sole field and is added right after Start.
            FlatBuffer.Style.AddType (fbb, o.Type);
            return FlatBuffer.Style.EndStyle (fbb);
        }

        /// <summary>
        /// Reads a Style from the matching buffer.
        /// </summary>
        public static Style CreateStyle (byte[] bytes)
        {
            try
            {
                return CreateStyle(FlatBuffer.Style.GetRootAsStyle(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Style CreateStyle (FlatBuffer.Style? o)
        {
            // Null for a missing table, otherwise a Style with the stored type.
            if (!o.HasValue) return null;
            
            return new Style {
                Type = o.Value.Type
            };
        }

        #endregion

        #region TAB

        /// <summary>
        /// Serialises a Tab with its label, control properties, set properties and selection flag.
        /// </summary>
        public static byte[] CreateFlatBuffer (Tab o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Tab> CreateFlatBuffer(ref FlatBufferBuilder fbb, Tab o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);
            // Both sub-tables are complete before StartTab. Their order in the buffer does not
            // affect reading, since the Tab stores an offset to each.
            var set = o.Set == null ? new Offset<FlatBuffer.SetProperties>() : CreateFlatBuffer(ref fbb, o.Set);

            FlatBuffer.Tab.StartTab (fbb);
            if (o.Label != null) FlatBuffer.Tab.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.Tab.AddControlProperties(fbb, properties);
            if (o.Set != null) FlatBuffer.Tab.AddSet(fbb, set);
            // IsSelected is always added after the optional references.
            FlatBuffer.Tab.AddIsSelected (fbb, o.IsSelected);
            return FlatBuffer.Tab.EndTab (fbb);
        }

        /// <summary>
        /// Reads a Tab from the matching buffer.
        /// </summary>
        public static Tab CreateTab (byte[] bytes)
        {
            try
            {
                return CreateTab(FlatBuffer.Tab.GetRootAsTab(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Tab CreateTab (FlatBuffer.Tab? o)
        {
            // Properties and Set are rebuilt independently, each null when it was not written.
            if (!o.HasValue) return null;
            
            return new Tab {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                Set = CreateSetProperties(o.Value.Set),
                IsSelected = o.Value.IsSelected
            };
        }

        #endregion

        #region TAB_LIST

        /// <summary>
        /// Serialises a TabList as an empty table.
        /// </summary>
        public static byte[] CreateFlatBuffer (TabList o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.TabList> CreateFlatBuffer(ref FlatBufferBuilder fbb, TabList o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            // No fields are written, so nothing needs to be created before Start.
            FlatBuffer.TabList.StartTabList (fbb);
            return FlatBuffer.TabList.EndTabList (fbb);
        }

        /// <summary>
        /// Reads a TabList from the matching buffer.
        /// </summary>
        public static TabList CreateTabList (byte[] bytes)
        {
            try
            {
                return CreateTabList(FlatBuffer.TabList.GetRootAsTabList(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static TabList CreateTabList (FlatBuffer.TabList? o)
        {
            // Returns a new TabList when the table exists, and null otherwise.
            if (!o.HasValue) return null;
            
            return new TabList {
            };
        }

        #endregion

        #region TEXT

        /// <summary>
        /// Serialises a Text with its string and nested text properties.
        /// </summary>
        public static byte[] CreateFlatBuffer (Text o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a Text. The string and the TextProperties table are created first, the latter
        /// writing its own font name string inside the nested writer.
        /// </summary>
        private static Offset<FlatBuffer.Text> CreateFlatBuffer(ref FlatBufferBuilder fbb, Text o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var str = o.Str == null ? new StringOffset() : fbb.CreateString(o.Str);
            // This is the only writer in the class that nests a TextProperties table.
            var properties = o.Properties == null ? new Offset<FlatBuffer.TextProperties>() : CreateFlatBuffer(ref fbb, o.Properties);

            FlatBuffer.Text.StartText (fbb);
            if (o.Str != null) FlatBuffer.Text.AddStr (fbb, str);
            // Each reference is added only when its source was not null.
            if (o.Properties != null) FlatBuffer.Text.AddProperties(fbb, properties);
            return FlatBuffer.Text.EndText (fbb);
        }

        /// <summary>
        /// Reads a Text from the matching buffer.
        /// </summary>
        public static Text CreateText (byte[] bytes)
        {
            try
            {
                return CreateText(FlatBuffer.Text.GetRootAsText(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Text CreateText (FlatBuffer.Text? o)
        {
            // Properties go through their nullable reader, so a Text written without them reads
            // back with null Properties.
            if (!o.HasValue) return null;
            
            return new Text {
                Str = o.Value.Str,
                Properties = CreateTextProperties(o.Value.Properties)
            };
        }

        #endregion

        #region TEXT_PROPERTIES

        /// <summary>
        /// Serialises text properties on their own, as a root buffer.
        /// </summary>
        public static byte[] CreateFlatBuffer (TextProperties o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.TextProperties> CreateFlatBuffer(ref FlatBufferBuilder fbb, TextProperties o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            // The font name is the table's only string and must be written before
            // StartTextProperties.
            var fontName = o.FontName == null ? new StringOffset() : fbb.CreateString(o.FontName);

            FlatBuffer.TextProperties.StartTextProperties (fbb);
            if (o.FontName != null) FlatBuffer.TextProperties.AddFontName (fbb, fontName);
            // The eight formatting values are always added, each as a scalar.
            FlatBuffer.TextProperties.AddFontSize (fbb, o.FontSize);
            FlatBuffer.TextProperties.AddFontWeight (fbb, o.FontWeight);
            FlatBuffer.TextProperties.AddUnderline (fbb, o.Underline);
            FlatBuffer.TextProperties.AddIsItalic (fbb, o.IsItalic);
            FlatBuffer.TextProperties.AddIsSuperscript (fbb, o.IsSuperscript);
            FlatBuffer.TextProperties.AddIsSubscript (fbb, o.IsSubscript);
            FlatBuffer.TextProperties.AddStrikeThrough (fbb, o.StrikeThrough);
            // Culture is added as a scalar value, not as a string offset.
            FlatBuffer.TextProperties.AddCulture (fbb, o.Culture);
            return FlatBuffer.TextProperties.EndTextProperties (fbb);
        }

        /// <summary>
        /// Reads TextProperties from the matching buffer.
        /// </summary>
        public static TextProperties CreateTextProperties (byte[] bytes)
        {
            try
            {
                return CreateTextProperties(FlatBuffer.TextProperties.GetRootAsTextProperties(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static TextProperties CreateTextProperties (FlatBuffer.TextProperties? o)
        {
            // Copies all nine fields; an absent font name gives null.
            if (!o.HasValue) return null;
            
            return new TextProperties {
                FontName = o.Value.FontName,
                FontSize = o.Value.FontSize,
                FontWeight = o.Value.FontWeight,
                Underline = o.Value.Underline,
                IsItalic = o.Value.IsItalic,
                IsSuperscript = o.Value.IsSuperscript,
                IsSubscript = o.Value.IsSubscript,
                StrikeThrough = o.Value.StrikeThrough,
                Culture = o.Value.Culture
            };
        }

        #endregion

        #region TOOLBAR

        /// <summary>
        /// Serialises a Toolbar as an empty table.
        /// </summary>
        public static byte[] CreateFlatBuffer (Toolbar o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Toolbar> CreateFlatBuffer(ref FlatBufferBuilder fbb, Toolbar o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");


            // Start and End alone produce the table.
            FlatBuffer.Toolbar.StartToolbar (fbb);
            return FlatBuffer.Toolbar.EndToolbar (fbb);
        }

        /// <summary>
        /// Reads a Toolbar from the matching buffer.
        /// </summary>
        public static Toolbar CreateToolbar (byte[] bytes)
        {
            try
            {
                return CreateToolbar(FlatBuffer.Toolbar.GetRootAsToolbar(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Toolbar CreateToolbar (FlatBuffer.Toolbar? o)
        {
            // A Toolbar read back is freshly constructed, with nothing stored to copy.
            if (!o.HasValue) return null;
            
            return new Toolbar {
            };
        }

        #endregion

        #region TREE

        /// <summary>
        /// Serialises a Tree with its label, control properties and orientation.
        /// </summary>
        public static byte[] CreateFlatBuffer (Tree o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Offset<FlatBuffer.Tree> CreateFlatBuffer(ref FlatBufferBuilder fbb, Tree o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);

            FlatBuffer.Tree.StartTree (fbb);
            if (o.Label != null) FlatBuffer.Tree.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.Tree.AddControlProperties(fbb, properties);
            // Orientation is written from the model's lowercase orientation field, as in the
            // Slider writer.
            FlatBuffer.Tree.AddOrientation (fbb, o.orientation);
            return FlatBuffer.Tree.EndTree (fbb);
        }

        /// <summary>
        /// Reads a Tree from the matching buffer.
        /// </summary>
        public static Tree CreateTree (byte[] bytes)
        {
            try
            {
                return CreateTree(FlatBuffer.Tree.GetRootAsTree(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Tree CreateTree (FlatBuffer.Tree? o)
        {
            // Copies the label, rebuilds the properties and restores orientation from the table.
            if (!o.HasValue) return null;
            
            return new Tree {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                orientation = o.Value.Orientation
            };
        }

        #endregion

        #region TREE_ITEM

        /// <summary>
        /// Serialises a TreeItem with its label, control properties, set properties, expand state
        /// and selection.
        /// </summary>
        public static byte[] CreateFlatBuffer (TreeItem o)
        {
            try
            {
                var fbb = new FlatBufferBuilder (1024);
                var offset = CreateFlatBuffer(ref fbb, o);
                fbb.Finish(offset.Value);
                return fbb.SizedByteArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Writes a TreeItem: three references are built before StartTreeItem, and two scalars are
        /// added inside.
        /// </summary>
        private static Offset<FlatBuffer.TreeItem> CreateFlatBuffer(ref FlatBufferBuilder fbb, TreeItem o)
        {
            if (o == null) throw new Exception("CreateFlatBuffer expected 'o' not to be null");

            var label = o.Label == null ? new StringOffset() : fbb.CreateString(o.Label);
            var properties = o.ControlProperties == null ? new Offset<FlatBuffer.CommonControlProperties>() : CreateFlatBuffer(ref fbb, o.ControlProperties);
            // The Set sub-table records the item's position, size and level as plain scalars.
            var set = o.Set == null ? new Offset<FlatBuffer.SetProperties>() : CreateFlatBuffer(ref fbb, o.Set);

            FlatBuffer.TreeItem.StartTreeItem (fbb);
            if (o.Label != null) FlatBuffer.TreeItem.AddLabel (fbb, label);
            if (o.ControlProperties != null) FlatBuffer.TreeItem.AddControlProperties(fbb, properties);
            if (o.Set != null) FlatBuffer.TreeItem.AddSet(fbb, set);
            // ExpandCollapse and IsSelected are always added after the optional references.
            FlatBuffer.TreeItem.AddExpandCollapse (fbb, o.ExpandCollapse);
            FlatBuffer.TreeItem.AddIsSelected (fbb, o.IsSelected);
            return FlatBuffer.TreeItem.EndTreeItem (fbb);
        }

        /// <summary>
        /// Reads a TreeItem from the matching buffer.
        /// </summary>
        public static TreeItem CreateTreeItem (byte[] bytes)
        {
            try
            {
                return CreateTreeItem(FlatBuffer.TreeItem.GetRootAsTreeItem(new ByteBuffer(bytes)));
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static TreeItem CreateTreeItem (FlatBuffer.TreeItem? o)
        {
            // Copies all five fields; both sub-objects may come back null.
            if (!o.HasValue) return null;
            
            return new TreeItem {
                Label = o.Value.Label,
                ControlProperties = CreateCommonControlProperties(o.Value.ControlProperties),
                Set = CreateSetProperties(o.Value.Set),
                ExpandCollapse = o.Value.ExpandCollapse,
                IsSelected = o.Value.IsSelected
            };
        }

        #endregion

    }
}
