/*
 * Describes a document as a tree of Content nodes, each holding an ID, an ordered list of child
 * nodes and a payload derived from Any. A consumer walks Children recursively, uses the IsX tests
 * on Data to find the payload type, then casts to read its properties. Payload classes are plain
 * property bags, and several share the helper classes CommonControlProperties, SetProperties and
 * TextProperties by holding a reference to one. Nothing here validates values or links nodes to
 * each other beyond the Children lists.
 */
using System.Collections.Generic;

namespace AceContent
{
    /// <summary>
    /// Base of the content types a Content node can carry. Each IsX test is true only for its own type.
    /// </summary>
    public abstract class Any
    {
        /// <summary>
        /// Each test is an is check on the runtime type, so a class later derived from one of these
        /// payloads would also pass its base class's test.
        /// </summary>
        public bool IsAnnotation() { return this is Annotation; }
        public bool IsButton() { return this is Button; }
        public bool IsCaret() { return this is Caret; }
        public bool IsCell() { return this is Cell; }
        public bool IsCheckbox() { return this is Checkbox; }
        public bool IsComboBox() { return this is ComboBox; }
        public bool IsEdit() { return this is Edit; }
        public bool IsEquation() { return this is Equation; }
        public bool IsGrid() { return this is Grid; }
        public bool IsImage() { return this is Image; }
        public bool IsLink() { return this is Link; }
        public bool IsList() { return this is List; }
        public bool IsListbox() { return this is Listbox; }
        public bool IsListItem() { return this is ListItem; }
        public bool IsMenu() { return this is Menu; }
        public bool IsMenuItem() { return this is MenuItem; }
        public bool IsProgressBar() { return this is ProgressBar; }
        public bool IsRadioButton() { return this is RadioButton; }
        public bool IsRegion() { return this is Region; }
        public bool IsSelectionEnd() { return this is SelectionEnd; }
        public bool IsSelectionStart() { return this is SelectionStart; }
        public bool IsSlider() { return this is Slider; }
        public bool IsSpinner() { return this is Spinner; }
        public bool IsStyle() { return this is Style; }
        public bool IsTab() { return this is Tab; }
        public bool IsTabList() { return this is TabList; }
        public bool IsText() { return this is Text; }
        public bool IsToolbar() { return this is Toolbar; }
        public bool IsTree() { return this is Tree; }
        public bool IsTreeItem() { return this is TreeItem; }
    }

    /// <summary>
    /// One node of a content tree: its payload, its id and its child nodes in order.
    /// </summary>
    public class Content
    {
        /// <summary>
        /// No default is assigned, so Data is null until set; calling any IsX test through a null
        /// Data throws NullReferenceException.
        /// </summary>
        public Any Data { get; set; }
        /// <summary>
        /// Defaults to 0; nothing here assigns it or checks that IDs differ between nodes.
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Starts as an empty list, so a leaf has no children rather than a null list; the public
        /// setter can still replace it, null included.
        /// </summary>
        public List<Content> Children { get; set; } = new List<Content>();
    }

    /// <summary>
    /// Shared by the interactive payloads (Button, Checkbox, Edit and others); each holds its own
    /// reference, null until assigned, so readers must allow for a missing instance.
    /// </summary>
    public class CommonControlProperties
    {
        public bool IsFocused { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>
        /// Starts empty; the keys are free-form strings with no format enforced here.
        /// </summary>
        public List<string> shortcutKeys { get; set; } = new List<string>();
    }

    /// <summary>
    /// Held by ListItem, RadioButton, Tab and TreeItem; all three ints default to 0, and nothing
    /// checks that Position falls within Size.
    /// </summary>
    public class SetProperties
    {
        public int Position { get; set; }
        public int Size { get; set; }
        public int Level { get; set; }
    }

    /// <summary>
    /// Only Text carries these; FontName is null until set and the numeric fields default to 0.
    /// </summary>
    public class TextProperties
    {
        public string FontName { get; set; }
        public int FontSize { get; set; }
        public FontWeightStyle FontWeight { get; set; }
        public LineStyle Underline { get; set; }
        public bool IsItalic { get; set; }
        public bool IsSuperscript { get; set; }
        public bool IsSubscript { get; set; }
        public LineStyle StrikeThrough { get; set; }
        public int Culture { get; set; }
    }

    /// <summary>
    /// Does not derive from Any, so it cannot be a node's Data; it just pairs a string with a
    /// SelectorResult.
    /// </summary>
    public class SelectorOutput
    {
        public string Text { get; set; }
        public SelectorResult Result { get; set; }
    }

    public class Annotation : Any
    {
        public string Highlight { get; set; }
        public bool IsAnnotated { get; set; }
    }

    public class Button : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public bool IsLabelFromAria { get; set; }
        public bool IsLabelExplicitlyDefined { get; set; }
        public ButtonToggleState ToggleState { get; set; }
    }

    /// <summary>
    /// Caret, Menu, ProgressBar, SelectionStart, SelectionEnd, TabList and Toolbar have no fields:
    /// the payload type itself, with the node's ID and place in the tree, is all they convey.
    /// </summary>
    public class Caret : Any
    {
    }

    /// <summary>
    /// Row and Column default to 0 and the spans are not checked to be at least 1; headers are
    /// single strings, not lists.
    /// </summary>
    public class Cell : Any
    {
        public string RowHeaders { get; set; }
        public string ColumnHeaders { get; set; }
        public int Row { get; set; }
        public int RowSpan { get; set; }
        public int Column { get; set; }
        public int ColumnSpan { get; set; }
    }

    public class Checkbox : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public CheckboxType Type { get; set; }
        public CheckboxState State { get; set; }
    }

    public class ComboBox : Any
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public ExpandCollapseState ExpandCollapse { get; set; }
        public bool IsEditable { get; set; }
    }

    public class Edit : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public EditType Type { get; set; }
        public EditState State { get; set; }
    }

    public class Equation : Any
    {
        public string MathML { get; set; }
    }

    /// <summary>
    /// RowCount and ColumnCount are stored values, not counted from the node's children, so they
    /// can disagree with the tree.
    /// </summary>
    public class Grid : Any
    {
        public string Label { get; set; }
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
    }

    public class Image : Any
    {
        public string Label { get; set; }
        public string Src { get; set; }
    }

    public class Link : Any
    {
        public string Label { get; set; }
        public string URL { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public bool IsLabelFromAria { get; set; }
        public bool IsVisited { get; set; }
    }

    /// <summary>
    /// ItemCount is likewise independent of Children.Count; nothing keeps the two equal.
    /// </summary>
    public class List : Any
    {
        public int ItemCount { get; set; }
    }

    public class Listbox : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
    }

    public class ListItem : Any
    {
        public string Label { get; set; }
        public SetProperties Set { get; set; }
    }

    public class Menu : Any
    {
    }

    public class MenuItem : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
    }

    public class ProgressBar : Any
    {
    }

    public class RadioButton : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public SetProperties Set { get; set; }
        public bool IsChecked { get; set; }
    }

    public class Region : Any
    {
        public string Label { get; set; }
        public RegionType Type { get; set; }
    }

    public class SelectionEnd : Any
    {
    }

    public class SelectionStart : Any
    {
    }

    /// <summary>
    /// Value is not clamped to MinimumValue..MaximumValue, and nothing checks that the minimum is
    /// below the maximum.
    /// </summary>
    public class Slider : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public double MinimumValue { get; set; }
        public double MaximumValue { get; set; }
        public double Value { get; set; }
        public Orientation orientation { get; set; }
    }

    public class Spinner : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
    }

    public class Style : Any
    {
        public StyleType Type { get; set; }
    }

    public class Tab : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public SetProperties Set { get; set; }
        public bool IsSelected { get; set; }
    }

    public class TabList : Any
    {
    }

    /// <summary>
    /// Properties has no default, so it is null until formatting is assigned.
    /// </summary>
    public class Text : Any
    {
        public string Str { get; set; }
        public TextProperties Properties { get; set; }
    }

    public class Toolbar : Any
    {
    }

    public class Tree : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public Orientation orientation { get; set; }
    }

    public class TreeItem : Any
    {
        public string Label { get; set; }
        public CommonControlProperties ControlProperties { get; set; }
        public SetProperties Set { get; set; }
        public ExpandCollapseState ExpandCollapse { get; set; }
        public bool IsSelected { get; set; }
    }
}
