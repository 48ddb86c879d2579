/*
 * Holds one product's component, identified by a GUID, with an optional selection and log level.
 * It can deep-copy itself and its subcomponents under another product.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LogConfiguration
{
    [DebuggerDisplay("{Name}: {UniqueId}, {SubComponents.Count}, Selected = {Selected}, Level = {Level}")]
    public class ItemComponent
    {
        public List<ItemSubComponent> SubComponents { get; } = new List<ItemSubComponent>();

        /// <summary>
        /// Parent cannot change after construction, so moving a component to another product means
        /// building a new instance through Clone.
        /// </summary>
        public ItemComponent(ItemProduct parent)
        {
            Parent = parent;
        }

        public ItemProduct Parent { get; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public Guid UniqueId { get; set; }
        public bool? Selected { get; set; }
        public UInt32? Level {  get; set; }

        public ItemComponent Clone(ItemProduct parent)
        {
            ItemComponent item = new ItemComponent(parent)
            {
                Name = Name,
                Comment = Comment,
                UniqueId = UniqueId,
                Selected = Selected,
                Level = Level,
            };
            // Each subcomponent is cloned with the new item as its parent, so the copy's
            // subcomponents never point back to the original component.
            SubComponents.ForEach(i => { item.SubComponents.Add(i.Clone(item)); });
            return item;
        }
    }
}
