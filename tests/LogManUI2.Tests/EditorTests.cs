/*
 * Drives the Editor form over the TempFolder configuration through its private tree, grid, key
 * handler and menu items, reached by reflection. The constructor loads and shows the form. Each
 * test then checks that a change made in one place reaches the ItemComponent objects in Config and
 * the node texts and grid cells that show them.
 */
using System.Linq;
using System.Windows.Forms;
using LogConfiguration;
using Xunit;

namespace LogManUI2.Tests
{
    public class EditorTests : TempFolder
    {
        readonly Editor m_editor = new Editor();
        readonly TreeView m_tree;
        readonly DataGridView m_grid;

        public EditorTests()
        {
            m_editor.LoadFile(ConfigFile);
            m_editor.Show();
            m_tree = Get<TreeView>(m_editor, "treeConfig");
            m_grid = Get<DataGridView>(m_editor, "gridComponents");
        }

        /// <summary>
        /// Components in file order: 0 is A, 1 is B, 2 is C.
        /// </summary>
        ItemComponent Component(int i) => m_editor.Config.Products[0].Components[i];

        void Key(TreeNode node, char key)
        {
            // The handler acts on the selected node, so the node is selected before the private
            // handler is called directly.
            m_tree.SelectedNode = node;
            Call(m_editor, "treeConfig_KeyPress", m_tree, new KeyPressEventArgs(key));
        }

        [Fact]
        public void TreeAndGridShowTheConfiguration()
        {
            // A second load replaces the first.
            m_editor.LoadFile(ConfigFile);
            var product = m_tree.Nodes.Cast<TreeNode>().Single();
            Assert.Equal("P, On", product.Text);
            // Node text is name, selection and level: A has LogLevel 2, shown as Error, and no
            // Selected, shown as Inherit; C has Selected="0", shown as Off.
            Assert.Equal(new[] { "A, Inherit, Error", "B, Inherit, Default", "C, Off, Default" }, product.Nodes.Cast<TreeNode>().Select(n => n.Text));
            // Areas appear in the tree only for a component with more than one.
            Assert.Equal(new[] { 0, 3, 0 }, product.Nodes.Cast<TreeNode>().Select(n => n.Nodes.Count));
            Assert.Equal("B5, On", product.Nodes[1].Nodes[2].Text);

            m_tree.SelectedNode = product;
            var rows = m_grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value))).ToArray();
            // Cells after the first are selection, product, component, area and level. A has no
            // areas, so it gets one row with area All. B gets its own row with level 0, then one
            // row per area with an empty level: B0 inherits Yes from P, while B3 and B5 show their
            // own Selected.
            Assert.Equal(new[] { "Yes|P|A|All|2", "Yes|P|B||0", "Yes|P|B|B0|", "No|P|B|B3|", "Yes|P|B|B5|", "No|P|C|C1|0" }, rows);
        }

        [Fact]
        public void SpaceAndDigitKeysChangeTheSelectedNode()
        {
            var node = m_tree.Nodes[0].Nodes[0];
            Key(node, ' ');
            Assert.True(Component(0).Selected);
            // Space moves A from unset to on; digit 5 sets level 5, shown as Verbose.
            Key(node, '5');
            Assert.Equal("A, On, Verbose", node.Text);
            Key(node, ' ');
            // A second space turns A off, and 0 clears the level to null, shown as Default; the
            // grid's first row follows with No.
            Key(node, '0');
            Assert.Equal("A, Off, Default", node.Text);
            Assert.Null(Component(0).Level);
            Assert.Equal("No", m_grid.Rows[0].Cells[1].Value);

            // Products toggle between unset and on only.
            Key(m_tree.Nodes[0], ' ');
            Key(m_tree.Nodes[0], ' ');
            Assert.True(m_editor.Config.Products[0].Selected);
        }

        [Fact]
        public void DescendantsMenuSetsEveryComponentAndAreaBelowTheNode()
        {
            m_tree.SelectedNode = m_tree.Nodes[0];
            // Off on the product node turns every component and area below it off but leaves the
            // product's own Selected on.
            Get<ToolStripMenuItem>(m_editor, "offToolStripMenuItem").PerformClick();
            var items = m_editor.Config.Products[0].Components;
            Assert.All(items, c => Assert.False(c.Selected));
            Assert.All(items.SelectMany(c => c.SubComponents), s => Assert.False(s.Selected));
            Assert.True(m_editor.Config.Products[0].Selected);
            Assert.Equal("B3, Off", m_tree.Nodes[0].Nodes[1].Nodes[1].Text);

            m_tree.SelectedNode = m_tree.Nodes[0].Nodes[1];
            // toolStripMenuItem4 on B leaves B itself off and returns its areas to unset, while
            // C's areas, outside the node, stay off from the first click.
            Get<ToolStripMenuItem>(m_editor, "toolStripMenuItem4").PerformClick();
            Assert.False(Component(1).Selected);
            Assert.All(Component(1).SubComponents, s => Assert.Null(s.Selected));
            Assert.All(Component(2).SubComponents, s => Assert.False(s.Selected));
        }

        [Fact]
        public void LevelChosenInTheGridReachesTheComponent()
        {
            m_tree.SelectedNode = m_tree.Nodes[0];
            // The single-area component C has its area's row only.
            m_grid.Rows[5].Cells["colLevel"].Value = 3u;
            // Level 3, set in row 5 (C1's row), lands on component C and shows as Warning.
            Assert.Equal(3u, Component(2).Level);
            Assert.Equal("C, Off, Warning", m_tree.Nodes[0].Nodes[2].Text);
            // Row 1 is B's own row, so its level goes to B rather than to an area.
            m_grid.Rows[1].Cells["colLevel"].Value = 4u;
            Assert.Equal(4u, Component(1).Level);
        }

        public override void Dispose()
        {
            // The form is disposed before the base class deletes the folder it loaded from.
            m_editor.Dispose();
            base.Dispose();
        }
    }
}
