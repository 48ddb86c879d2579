using System.Windows.Forms;

namespace LogManUI2
{
    class CustomAccessibleObject : AccessibleObject
    {
        public override AccessibleObject GetChild(int index)
        {
            return base.GetChild(index);
        }
    }

    class CustomTreeView : TreeView
    {
        CustomAccessibleObject m_customAccessibleObject;

        protected override AccessibleObject
            CreateAccessibilityInstance()
        {
            // Reuses the same instance, so repeated calls return one accessibility object.
            if (m_customAccessibleObject != null)
            {
                return m_customAccessibleObject;
            }

            m_customAccessibleObject = new CustomAccessibleObject();
            return m_customAccessibleObject;
        }

        System.Drawing.Font tagFont = new System.Drawing.Font("Helvetica", 8, System.Drawing.FontStyle.Bold);

        public CustomTreeView() { }

        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            e.DrawDefault = true;
        }

        System.Drawing.Rectangle NodeBounds(TreeNode node)
        {
            // Set the return value to the normal node bounds.
            System.Drawing.Rectangle bounds = node.Bounds;
            if (node.Tag != null)
            {
                // Retrieve a Graphics object from the TreeView handle
                // and use it to calculate the display width of the tag.
                System.Drawing.Graphics g = this.CreateGraphics();
                // The extra 6 pixels pad the measured text width; the value is truncated to int.
                int tagWidth = (int)g.MeasureString(node.Tag.ToString(),
                    tagFont).Width + 6;

                // Adjust the node bounds using the calculated value.
                bounds.Offset(tagWidth / 2, 0);
                // Offsetting by half the tag width and then inflating by half on each side keeps
                // the left edge where it was and widens the right edge by the full tag width. For
                // example, a tag width of 40 shifts the rectangle 20 right, then grows it 20 each
                // way, adding 40 to its width.
                bounds = System.Drawing.Rectangle.Inflate(bounds, tagWidth / 2, 0);
                g.Dispose();
            }

            return bounds;
        }

    }
}
