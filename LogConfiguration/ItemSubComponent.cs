/*
 * Holds one named flag bit inside a component, with an optional selection and its position index,
 * and copies itself under a new parent.
 */
using System;
using System.Diagnostics;

namespace LogConfiguration
{
    [DebuggerDisplay("{Name}: Selected = {Selected}, Flag = {Flag}")]
    public class ItemSubComponent
    {
        public ItemSubComponent(ItemComponent parent)
        {
            Parent = parent;
        }

        public ItemComponent Parent { get; }
        public string Name { get; set; }
        public UInt32 Flag { get; set; }
        public bool? Selected { get; set; }
        public Int32 Index { get; set; }

        /// <summary>
        /// A member-by-member copy is enough here because every field is a value type or a string;
        /// only Parent is replaced by the given component.
        /// </summary>
        public ItemSubComponent Clone(ItemComponent parent)
        {
            return new ItemSubComponent(parent)
            {
                Name = Name,
                Flag = Flag,
                Selected = Selected,
                Index = Index,
            };
        }
    }
}
