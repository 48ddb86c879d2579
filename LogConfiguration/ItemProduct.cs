/*
 * Holds one named product with an optional selection, owning its components, and deep-copies the
 * whole tree below it.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace LogConfiguration
{
    [DebuggerDisplay("{Name}: {Components.Count}, {Selected}")]
    public class ItemProduct
    {
        public List<ItemComponent> Components { get; } = new List<ItemComponent>();

        public string Name { get; set; }
        public bool? Selected { get; set; }

        public ItemProduct Clone()
        {
            ItemProduct item = new ItemProduct()
            {
                Name = Name,
                Selected = Selected,
            };
            // Components are cloned with the new product as their parent, and each of them clones
            // its own subcomponents in turn.
            Components.ForEach(i => { item.Components.Add(i.Clone(item)); });
            return item;
        }
    }
}
