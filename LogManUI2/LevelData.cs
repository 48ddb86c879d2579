using System;

namespace LogManUI2
{
    public class LevelData
    {
        /// <summary>
        /// Indexed by level, so entry n has Value n; Default (0) leaves the component without a level.
        /// </summary>
        public static LevelData[] LevelArray = new LevelData[]
        {
            new LevelData { Text = "Default", Value = 0 },
            new LevelData { Text = "Fatal", Value = 1 },
            new LevelData { Text = "Error", Value = 2 },
            new LevelData { Text = "Warning", Value = 3 },
            new LevelData { Text = "Information", Value = 4 },
            new LevelData { Text = "Verbose", Value = 5 },
        };

        public String Text { get; private set; }
        public uint Value { get; private set; }
    }
}
