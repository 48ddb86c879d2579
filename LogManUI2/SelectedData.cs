/*
 * Lists the three Selected choices, each with display text and an int code: -1 for Inherit, 0 for
 * Off and 1 for On.
 */
using System;

namespace LogManUI2
{
    public class SelectedData
    {
        public static SelectedData[] SelectedArray = new SelectedData[]
        {
            new SelectedData { Text = "Inherit", Value = -1 },
            new SelectedData { Text = "Off", Value = 0 },
            new SelectedData { Text = "On", Value = 1 },
        };

        public String Text { get; private set; }
        public int Value { get; private set; }
    }
}
