/*
 * Edits a log configuration made of products, their components and each component's areas, held in
 * Config and changed in place. LoadFile or LoadConfig fills the size and file name boxes and
 * builds the tree, and selecting a tree node fills the grid with rows for that product or
 * component. Grid combo edits, tree keys, right double clicks and context menus write Selected and
 * Level values straight into the model items. They then refresh node texts through GetDescription
 * and rebuild the grid. Every tree node and grid row carries its model item in Tag, which is how
 * an edit finds the object to change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LogManUI2
{
    public partial class Editor : Form
    {
        #region Nested type: ComboBoxCell

        /// <summary>
        /// Combo cell that draws no border on any side. Its type also marks the editable cells: the
        /// click handler opens only cells of this type, and the value-changed handler casts to it.
        /// </summary>
        private class ComboBoxCell : DataGridViewComboBoxCell
        {
            public override DataGridViewAdvancedBorderStyle AdjustCellBorderStyle(DataGridViewAdvancedBorderStyle dataGridViewAdvancedBorderStyleInput, DataGridViewAdvancedBorderStyle dataGridViewAdvancedBorderStylePlaceHolder, bool singleVerticalBorderAdded, bool singleHorizontalBorderAdded, bool firstVisibleColumn, bool firstVisibleRow)
            {
                // Setting all four sides of the placeholder to None and returning it makes the
                // cell ignore the grid's SingleHorizontal border style.
                dataGridViewAdvancedBorderStylePlaceHolder.Left = DataGridViewAdvancedCellBorderStyle.None;
                dataGridViewAdvancedBorderStylePlaceHolder.Top = DataGridViewAdvancedCellBorderStyle.None;
                dataGridViewAdvancedBorderStylePlaceHolder.Right = DataGridViewAdvancedCellBorderStyle.None;
                dataGridViewAdvancedBorderStylePlaceHolder.Bottom = DataGridViewAdvancedCellBorderStyle.None;

                return dataGridViewAdvancedBorderStylePlaceHolder;
            }
        }

        #endregion

        /// <summary>
        /// Text shown for a component or area whose Selected is null. The choice between the two
        /// depends on whether the parent resolves to on, though both constants hold the same text.
        /// </summary>
        private const string ParentStringOn = "Inherit";
        private const string ParentStringOff = "Inherit";

        /// <summary>
        /// Edits are written into this object as they happen, with no separate apply step. It must
        /// be loaded before the text boxes are edited, because their TextChanged handlers write to
        /// it.
        /// </summary>
        public LogConfiguration.ItemConfiguration Config { get; private set; }

        public Editor()
        {
            InitializeComponent();

            // The designer sets CellBorderStyle to None, so this line must follow
            // InitializeComponent or the designer value would replace it.
            gridComponents.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        }

        public void LoadFile(string fileName)
        {
            // When Read returns null, Config is still overwritten with null, while the tree and
            // text boxes keep what they showed before.
            Config = LogConfiguration.Manager.Read(fileName);
            if (Config != null)
            {
                LoadConfiguration();
                LoadProductsTreeView();
            }
        }

        public void LoadConfig(LogConfiguration.ItemConfiguration config)
        {
            // A null argument is ignored and the current Config stays as it was.
            if (config != null)
            {
                // The editor works on the result of Clone rather than on the object it was given.
                Config = config.Clone();
                LoadConfiguration();
                LoadProductsTreeView();
            }
        }

        private void LoadConfiguration()
        {
            // A size of zero shows an empty box, and a size of 50 shows "50". Setting Text raises
            // txtMaxSize_TextChanged, which parses the text back into Config, so Config has to be
            // assigned before this runs.
            txtMaxSize.Text = Config.MaxSizeInMB > 0 ? Config.MaxSizeInMB.ToString() : "";

            txtFileName.Text = Config.FileName ?? "";
        }

        private void LoadProducts()
        {
        }

        #region GridView

        /// <summary>
        /// Stores the three-state Selected flag as an int: null becomes -1, false becomes 0 and
        /// true becomes 1. ComboCellChanged maps these same three numbers back.
        /// </summary>
        private void AddSelectedCell(DataGridViewRow row, bool? selected)
        {
            var cell = new ComboBoxCell();

            cell.DataSource = SelectedData.SelectedArray;
            cell.DisplayMember = "Text";
            cell.ValueMember = "Value";

            cell.Value = selected.HasValue ? (selected.Value ? 1 : 0) : -1;
            cell.DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox;

            row.Cells.Add(cell);
        }

        /// <summary>
        /// A null level is stored as 0. ComboCellChanged and ChangeLevel both turn 0 back into
        /// null, so 0 means no level of its own.
        /// </summary>
        private void AddLevelCell(DataGridViewRow row, uint? level)
        {
            var cell = new ComboBoxCell();

            cell.DataSource = LevelData.LevelArray;
            cell.DisplayMember = "Text";
            cell.ValueMember = "Value";

            cell.Value = level ?? 0;
            cell.DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox;

            row.Cells.Add(cell);
        }

        /// <summary>
        /// When the same product or component name repeats on the rows after the first, its text is
        /// drawn in WhiteSmoke, which fades the repeats so each name stands out once per group.
        /// </summary>
        private void AddNameCell(DataGridViewRow row, string name, bool first = true)
        {
            var cells = row.Cells;
            int index = cells.Add(new DataGridViewTextBoxCell { Value = name });

            if (!first)
                row.Cells[index].Style.ForeColor = Color.WhiteSmoke;
        }

        /// <summary>
        /// Builds a node's caption from the model item. Any other kind of item gives an empty
        /// string.
        /// </summary>
        private string GetDescription(object item)
        {
            var text = string.Empty;

            if (item is LogConfiguration.ItemProduct)
            {
                var product = item as LogConfiguration.ItemProduct;
                // Only an explicit true reads "On", so a product that is false and one that is
                // null both read "Off".
                var selected = product.Selected.HasValue && product.Selected.Value == true ? "On" : "Off";
                text = product.Name + ", " + selected;
            }
            else if (item is LogConfiguration.ItemComponent)
            {
                var component = item as LogConfiguration.ItemComponent;
                var product = component.Parent;

                var parentSelected = product.Selected.HasValue && product.Selected.Value == true;
                // An explicit true or false on the component wins. Only null falls back to the
                // inherit text, chosen by the product's state.
                var selected = (component.Selected.HasValue && component.Selected.Value == true) ? "On" :
                    (component.Selected.HasValue && component.Selected.Value == false ? "Off" :
                    (parentSelected ? ParentStringOn : ParentStringOff));

                // The level indexes LevelArray directly, with null counted as 0. For example,
                // Level 2 shows LevelArray[2].Text, so a component's level must stay below
                // LevelArray.Length, which ChangeLevel checks.
                text = String.Format("{0}, {1}, {2}", component.Name, selected, LevelData.LevelArray[(int)component.Level.GetValueOrDefault()].Text);
            }
            else if (item is LogConfiguration.ItemSubComponent)
            {
                var subcomponent = item as LogConfiguration.ItemSubComponent;
                var component = subcomponent.Parent;
                var product = component.Parent;

                // The area inherits on when the component is explicitly on, or when the product is
                // on and the component is unset. Product on with component null gives true.
                // Product on with component false gives false. Product off with component true
                // gives true.
                var parentSelected = ((product.Selected.HasValue && product.Selected.Value == true) && !component.Selected.HasValue) ||
                    (component.Selected.HasValue && component.Selected.Value == true);
                var selected = (subcomponent.Selected.HasValue && subcomponent.Selected.Value == true) ? "On" :
                    (subcomponent.Selected.HasValue && subcomponent.Selected.Value == false ? "Off" :
                    (parentSelected ? ParentStringOn : ParentStringOff));

                text = subcomponent.Name + ", " + selected;
            }

            return text;
        }

        /// <summary>
        /// Appends the rows for one component. Each row gets six cells in column order: Selected,
        /// Log?, Product, Component, Area, Level. With two or more areas there is a component
        /// header row followed by one row per area. With exactly one area there is only that area's
        /// row, which carries the component's level. With no areas there is one row whose area
        /// reads "All". firstProduct is passed by ref, so the product name is shown in full only on
        /// the first row across all calls for that product.
        /// </summary>
        private void LoadComponentsGridView(bool productSelected, ref bool firstProduct, LogConfiguration.ItemProduct product, LogConfiguration.ItemComponent component)
        {
            // The component logs when it is explicitly on, or when the product is on and the
            // component is not explicitly off.
            bool logComponent = (productSelected && (!component.Selected.HasValue || component.Selected.Value == true) || component.Selected.HasValue && component.Selected.Value == true);
            bool firstComponent = true;

            if (component.SubComponents.Count > 0)
            {
                if (component.SubComponents.Count > 1)
                {
                    var row = new DataGridViewRow();
                    row.Tag = component;

                    AddSelectedCell(row, component.Selected);
                    row.Cells.Add(new DataGridViewTextBoxCell { Value = logComponent ? "Yes" : "No" });
                    AddNameCell(row, product.Name, firstProduct);

                    row.Cells.Add(new DataGridViewTextBoxCell { Value = component.Name, ToolTipText = component.Comment });
                    // The header row's area cell is left empty, since the areas follow on their
                    // own rows.
                    row.Cells.Add(new DataGridViewTextBoxCell());

                    AddLevelCell(row, component.Level);

                    gridComponents.Rows.Add(row);
                    firstComponent = false;
                    firstProduct = false;
                }

                foreach (var subcomponent in component.SubComponents)
                {
                    var row = new DataGridViewRow();
                    row.Tag = subcomponent;

                    AddSelectedCell(row, subcomponent.Selected);
                    // Same rule one level down. With the component logging and the area null, the
                    // result is Yes. With the component logging and the area false, the result is
                    // No. An area set to true logs even when its component does not.
                    bool log = logComponent && (!subcomponent.Selected.HasValue || subcomponent.Selected.Value == true) || subcomponent.Selected.HasValue && subcomponent.Selected.Value == true;
                    row.Cells.Add(new DataGridViewTextBoxCell { Value = log ? "Yes" : "No" });
                    AddNameCell(row, product.Name, firstProduct);
                    AddNameCell(row, component.Name, firstComponent);
                    row.Cells.Add(new DataGridViewTextBoxCell { Value = subcomponent.Name });

                    // Only the first row of a component gets the level combo. With two or more
                    // areas the header row has already taken it, so the area rows get a blank
                    // cell. With a single area, that area's row holds the component's level, which
                    // is why ComboCellChanged maps an area back to its parent.
                    if (firstComponent)
                        AddLevelCell(row, component.Level);
                    else
                        row.Cells.Add(new DataGridViewTextBoxCell());

                    gridComponents.Rows.Add(row);
                    firstComponent = false;
                    firstProduct = false;
                }
            }
            else
            {
                var row = new DataGridViewRow();
                row.Tag = component;

                AddSelectedCell(row, component.Selected);
                row.Cells.Add(new DataGridViewTextBoxCell { Value = logComponent ? "Yes" : "No" });
                AddNameCell(row, product.Name, firstProduct);
                row.Cells.Add(new DataGridViewTextBoxCell { Value = component.Name, ToolTipText = component.Comment });
                row.Cells.Add(new DataGridViewTextBoxCell { Value = "All" });

                AddLevelCell(row, component.Level);

                gridComponents.Rows.Add(row);
                firstProduct = false;
            }
        }

        /// <summary>
        /// Only product items produce rows; any other item leaves the grid cleared and empty. The
        /// product column's visibility is set only when clearing, and the default false hides it.
        /// </summary>
        private void LoadProductsGridView(object nodeItem, bool multipleProducts = false, bool clear = true)
        {
            if (clear)
            {
                gridComponents.Rows.Clear();
                gridComponents.Columns["colProduct"].Visible = multipleProducts;
            }

            if (Config == null)
                return;

            if (nodeItem is LogConfiguration.ItemProduct)
            {
                var product = nodeItem as LogConfiguration.ItemProduct;
                bool productSelected = product.Selected.HasValue && product.Selected == true;
                bool firstProduct = true;

                foreach (var component in product.Components)
                {
                    LoadComponentsGridView(productSelected, ref firstProduct, product, component);
                }
            }
        }

        #endregion

        /// <summary>
        /// Builds one node per product and component. Area nodes are added only for components with
        /// more than one area, which matches the grid, where a single area shares its component's
        /// row. Each node's key is the item's name.
        /// </summary>
        private void LoadProductsTreeView(bool multipleProducts = false, bool clear = true)
        {
            // The nodes and rows of a configuration loaded before are dropped with the objects
            // they edit.
            if (clear)
            {
                treeConfig.Nodes.Clear();
                gridComponents.Rows.Clear();
            }

            if (Config == null)
                return;

            foreach (var product in Config.Products)
            {
                var pnode = treeConfig.Nodes.Add(product.Name, GetDescription(product));
                pnode.Tag = product;
                bool productSelected = product.Selected.HasValue && product.Selected == true;

                foreach (var component in product.Components)
                {
                    var cnode = pnode.Nodes.Add(component.Name, GetDescription(component));
                    cnode.Tag = component;
                    cnode.ToolTipText = component.Comment;

                    if (component.SubComponents.Count > 1)
                    {
                        foreach (var sub in component.SubComponents)
                        {
                            var snode = cnode.Nodes.Add(sub.Name, GetDescription(sub));
                            snode.Tag = sub;
                        }
                    }
                }
            }
        }

        #region TreeView

        /// <summary>
        /// Yields the node itself and then every node below it, depth first in pre-order. For
        /// example, a product with component A (areas a1 and a2) and component B yields the
        /// product, A, a1, a2, B.
        /// </summary>
        private IEnumerable<TreeNode> GetNodeBranch(TreeNode node)
        {
            yield return node;

            foreach (var child in node.Nodes.Cast<TreeNode>())
            {
                foreach (var branch in GetNodeBranch(child))
                {
                    yield return branch;
                }
            }
        }

        /// <summary>
        /// Walks every node in the tree and recaptions those whose Tag is the very same object as
        /// target, comparing by reference. Text is assigned only when it differs from the current
        /// caption.
        /// </summary>
        private void UpdateTreeView(object target)
        {
            foreach (var node in treeConfig.Nodes.Cast<TreeNode>().SelectMany(GetNodeBranch))
            {
                if (node.Tag != null && node.Tag == target)
                {
                    var text = GetDescription(node.Tag);

                    if (text != node.Text)
                        node.Text = text;
                }
            }
        }

        /// <summary>
        /// Rebuilds the grid for the node's item. For a component or an area it shows the whole
        /// owning component, so an area's sibling rows stay visible.
        /// </summary>
        private void UpdateGridView(TreeNode node)
        {
            var product = node.Tag as LogConfiguration.ItemProduct;
            if (product != null)
            {
                gridComponents.Rows.Clear();
                LoadProductsGridView(product);
            }

            var component = node.Tag as LogConfiguration.ItemComponent;
            if (component != null)
            {
                product = component.Parent;
                bool productSelected = product.Selected.HasValue && product.Selected == true;
                bool firstProduct = true;

                gridComponents.Rows.Clear();
                LoadComponentsGridView(productSelected, ref firstProduct, product, component);
            }

            var subcomponent = node.Tag as LogConfiguration.ItemSubComponent;
            if (subcomponent != null)
            {
                component = subcomponent.Parent;
                product = component.Parent;
                bool productSelected = product.Selected.HasValue && product.Selected == true;
                bool firstProduct = true;

                gridComponents.Rows.Clear();
                LoadComponentsGridView(productSelected, ref firstProduct, product, component);
            }
        }

        #endregion

        /// <summary>
        /// Writes a combo edit back into the row's model item. An area tag is checked before a
        /// component tag. A Selected value other than -1, 0 or 1, including null when the value is
        /// not a boxed int, leaves the item unchanged.
        /// </summary>
        private void ComboCellChanged(ComboBoxCell cell, string col, object target)
        {
            if (col == "colSelected")
            {
                if (target is LogConfiguration.ItemSubComponent)
                {
                    var subcomponent = target as LogConfiguration.ItemSubComponent;

                    switch (cell.Value as int?)
                    {
                        case -1:
                            subcomponent.Selected = null;
                            break;
                        case 0:
                            subcomponent.Selected = false;
                            break;
                        case 1:
                            subcomponent.Selected = true;
                            break;
                    }
                }
                else if (target is LogConfiguration.ItemComponent)
                {
                    var component = target as LogConfiguration.ItemComponent;

                    switch (cell.Value as int?)
                    {
                        case -1:
                            component.Selected = null;
                            break;
                        case 0:
                            component.Selected = false;
                            break;
                        case 1:
                            component.Selected = true;
                            break;
                    }
                }
            }
            else if (col == "colLevel" && (target is LogConfiguration.ItemComponent || target is LogConfiguration.ItemSubComponent))
            {
                // The row of a component with a single area is tagged with that area.
                var component = target as LogConfiguration.ItemComponent ?? (target as LogConfiguration.ItemSubComponent).Parent;
                // The level shows on the component's node.
                target = component;

                // A value that is not a boxed uint gives null here and clears the level, just as 0
                // does.
                var value = cell.Value as uint?;
                if ((value == null) || (value == 0))
                {
                    component.Level = null;
                }
                else
                {
                    component.Level = value;
                }
            }

            // Recaptions the changed item's node, which is the component's node for a level edit.
            UpdateTreeView(target);

            // The Log? column follows the new setting: the rows are rebuilt once the grid has
            // finished this edit, keeping the current cell.
            if (col == "colSelected")
            {
                // The rebuild runs later on the UI thread through BeginInvoke, because clearing
                // rows inside the grid's own value-changed event would be a reentrant change. A
                // level edit needs no rebuild because Log? does not depend on level.
                BeginInvoke(new Action(() =>
                {
                    var current = gridComponents.CurrentCellAddress;
                    UpdateGridView(treeConfig.SelectedNode);
                    // The rebuilt grid has the same row layout, since that depends only on the
                    // number of areas, so the saved address still points at the same cell. When no
                    // row was current, Y is -1 and nothing is restored.
                    if (current.Y >= 0)
                        gridComponents.CurrentCell = gridComponents[current.X, current.Y];
                }));
            }
        }

        /// <summary>
        /// Opens a combo's editor and drops its list on a single click. Header clicks give an index
        /// of -1 and are skipped. The blank text cells in the Level column fail the type check, so
        /// they do not open.
        /// </summary>
        private void gridComponents_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                var column = gridComponents.Columns[e.ColumnIndex];

                if (column.Name == "colSelected" || column.Name == "colLevel")
                {
                    if (gridComponents.Rows[e.RowIndex].Cells[column.Index] is ComboBoxCell)
                    {
                        gridComponents.BeginEdit(true);
                        ((ComboBox)gridComponents.EditingControl).DroppedDown = true;
                    }
                }
            }
        }

        private void gridComponents_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                var column = gridComponents.Columns[e.ColumnIndex];
                var row = gridComponents.Rows[e.RowIndex];

                // For text cells the cast gives null, but ComboCellChanged reads the cell only for
                // the Selected and Level columns.
                var cell = gridComponents.Rows[e.RowIndex].Cells[column.Index] as ComboBoxCell;
                ComboCellChanged(cell, column.Name, row.Tag);
            }
        }

        private void gridComponents_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
        }

        private void gridComponents_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
        }

        /// <summary>
        /// Commits the edit at once, so picking from a dropped list raises CellValueChanged right
        /// away instead of when the cell is left.
        /// </summary>
        private void gridComponents_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (gridComponents.IsCurrentCellDirty)
            {
                gridComponents.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void txtMaxSize_TextChanged(object sender, EventArgs e)
        {
            // Only text that parses as an unsigned number is stored. "12" sets 12, while "" or
            // "-1" leave the previous size in Config, so clearing the box does not reset it.
            if (uint.TryParse(txtMaxSize.Text, out uint value))
                Config.MaxSizeInMB = value;
        }

        private void txtFileName_TextChanged(object sender, EventArgs e)
        {
            // Every keystroke is stored, and an empty box stores an empty string.
            Config.FileName = txtFileName.Text;
        }

        private void txtMaxSize_Validating(object sender, CancelEventArgs e)
        {
            // An empty box passes validation.
            if (String.IsNullOrEmpty(txtMaxSize.Text))
                return;

            // Text such as "abc", "-5" or a number above uint.MaxValue cancels validation, which
            // keeps focus in the box.
            if (!uint.TryParse(txtMaxSize.Text, out uint value))
            {
                e.Cancel = true;
            }
        }

        private void treeConfig_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag is LogConfiguration.ItemProduct)
                LoadProductsGridView(e.Node.Tag, false, true);
            else if (e.Node.Tag is LogConfiguration.ItemComponent)
            {
                // A component node is always a child of a product node, so the parent's Tag is its
                // product.
                var product = e.Node.Parent.Tag as LogConfiguration.ItemProduct;
                var productSelected = product.Selected.HasValue && product.Selected == true;

                gridComponents.Rows.Clear();

                bool firstProduct = true;
                LoadComponentsGridView(productSelected, ref firstProduct, product, e.Node.Tag as LogConfiguration.ItemComponent);
                // Every component produces at least one row, so row 0 exists.
                gridComponents.CurrentCell = gridComponents.Rows[0].Cells[0];
            }
            else if (e.Node.Tag is LogConfiguration.ItemSubComponent)
            {
                var sub = e.Node.Tag as LogConfiguration.ItemSubComponent;
                var component = e.Node.Parent.Tag as LogConfiguration.ItemComponent;
                var product = component.Parent;
                var productSelected = product.Selected.HasValue && product.Selected == true;

                gridComponents.Rows.Clear();

                bool firstProduct = true;
                LoadComponentsGridView(productSelected, ref firstProduct, product, component);
                // Area nodes exist only for components with more than one area, so a header row is
                // always present, and adding one to sub.Index skips it.
                gridComponents.CurrentCell = gridComponents.Rows[sub.Index + 1].Cells[0];
            }
        }

        #region Flip/Change Node

        /// <summary>
        /// A product toggles between null and true, and an explicit false goes to null. A component
        /// or area cycles null, true, false, null. Only this node's caption is refreshed before the
        /// grid is rebuilt.
        /// </summary>
        private void FlipNode(TreeNode node)
        {
            var product = node.Tag as LogConfiguration.ItemProduct;
            if (product != null)
            {
                if (!product.Selected.HasValue)
                    product.Selected = true;
                else
                    product.Selected = null;
                node.Text = GetDescription(product);
            }

            var component = node.Tag as LogConfiguration.ItemComponent;
            if (component != null)
            {
                if (!component.Selected.HasValue)
                    component.Selected = true;
                else if (component.Selected.Value == true)
                    component.Selected = false;
                else
                    component.Selected = null;

                node.Text = GetDescription(component);
            }

            var subcomponent = node.Tag as LogConfiguration.ItemSubComponent;
            if (subcomponent != null)
            {
                if (!subcomponent.Selected.HasValue)
                    subcomponent.Selected = true;
                else if (subcomponent.Selected.Value == true)
                    subcomponent.Selected = false;
                else
                    subcomponent.Selected = null;

                node.Text = GetDescription(subcomponent);
            }

            UpdateGridView(node);
        }

        private void ChangeLevel(TreeNode node, uint level)
        {
            // Levels at or past the end of LevelArray are ignored. Only component nodes change;
            // product and area nodes are left as they are.
            if (level >= LevelData.LevelArray.Length)
                return;

            var component = node.Tag as LogConfiguration.ItemComponent;
            if (component != null)
            {
                if (level == 0)
                    component.Level = null;
                else
                    component.Level = level;

                node.Text = GetDescription(component);

                var product = component.Parent;
                bool productSelected = product.Selected.HasValue && product.Selected == true;
                bool firstProduct = true;

                gridComponents.Rows.Clear();
                LoadComponentsGridView(productSelected, ref firstProduct, product, component);
            }
        }

        #endregion

        private void treeConfig_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Only a right double click flips the node, so a left double click keeps the tree's
            // usual expand and collapse.
            if (e.Button == MouseButtons.Right)
            {
                FlipNode(e.Node);
            }
        }

        private void treeConfig_KeyPress(object sender, KeyPressEventArgs e)
        {
            var node = treeConfig.SelectedNode;
            if (node == null)
                return;

            switch (e.KeyChar)
            {
                // These keys return without being handled and fall through to the tree's own
                // processing.
                case ',':
                case '.':
                case '/':
                    return;

                case '*':
                    treeConfig.CollapseAll();
                    return;

                case '+':
                    node.ExpandAll();
                    return;

                case '-':
                    // Collapse(false) collapses the node's children as well as the node.
                    node.Collapse(false);
                    return;

                case ' ':
                    // Marking the key handled stops the tree from also acting on the space.
                    e.Handled = true;
                    FlipNode(node);
                    return;

                case '\r':
                    e.Handled = true;
                    using (var dialog = new NodeDialog())
                    {
                        // The dialog receives the model item through its Tag. On OK the caption
                        // and grid are refreshed from whatever the dialog left in the item.
                        dialog.Tag = node.Tag;
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            node.Text = GetDescription(node.Tag);
                            UpdateGridView(node);
                        }
                    }
                    return;

                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                    e.Handled = true;
                    // A single digit parses directly, so '3' becomes level 3, and ChangeLevel
                    // still rejects digits past the end of LevelArray.
                    ChangeLevel(node, uint.Parse(e.KeyChar.ToString()));
                    return;

            }

        }

        private void Editor_KeyUp(object sender, KeyEventArgs e)
        {
            // KeyPreview is set on the form, so Ctrl+Enter closes with OK wherever focus is.
            if (e.Control && e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        #region ToolStripMenu

        /// <summary>
        /// Both the product menu and the component menu route their On item here.
        /// </summary>
        private void onToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetDescendants(true);
        }

        private void offToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetDescendants(false);
        }

        private void inheritToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetDescendants(null);
        }

        /// <summary>
        /// Sets every component and area below the selected node, leaving the node itself as it is.
        /// </summary>
        private void SetDescendants(bool? selected)
        {
            // For a product node, every component and all of their areas are set. For a component
            // node, only its areas are set. For an area node, nothing changes and only the
            // captions are refreshed.
            var node = treeConfig.SelectedNode;
            if (node == null)
                return;

            IEnumerable<LogConfiguration.ItemComponent> components = Enumerable.Empty<LogConfiguration.ItemComponent>();
            if (node.Tag is LogConfiguration.ItemProduct product)
            {
                product.Components.ForEach(c => c.Selected = selected);
                components = product.Components;
            }
            else if (node.Tag is LogConfiguration.ItemComponent component)
                components = new[] { component };
            foreach (var subcomponent in components.SelectMany(c => c.SubComponents))
                subcomponent.Selected = selected;

            // Child captions depend on their parents' state through GetDescription, so the whole
            // branch is recaptioned.
            foreach (var branch in GetNodeBranch(node))
                branch.Text = GetDescription(branch.Tag);
            UpdateGridView(node);
        }

        /// <summary>
        /// A right click selects the node and opens the menu for its kind.
        /// </summary>
        private void treeConfig_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            // Selecting the node first makes SetDescendants and the expand and collapse items act
            // on the clicked node.
            treeConfig.SelectedNode = e.Node;
            // Products get the product menu and components the component menu. Any other node,
            // such as an area, gets the area menu.
            var menu = e.Node.Tag is LogConfiguration.ItemProduct ? contextMenuProduct :
                (e.Node.Tag is LogConfiguration.ItemComponent ? contextMenuComponent : contextMenuArea);
            menu.Show(treeConfig, e.Location);
        }

        #endregion

        #region ToolStripMenu

        private void expandAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Acts on the selected node and its subtree. With nothing selected, it does nothing.
            treeConfig.SelectedNode?.ExpandAll();
        }

        private void collapseAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Collapse(false) also collapses every child node, so a later expand shows only the
            // first level.
            treeConfig.SelectedNode?.Collapse(false);
        }

        #endregion
    }
}
