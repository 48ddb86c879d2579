using System;
using System.Collections.Generic;
using System.Linq;

namespace LogConfiguration
{
    /// <summary>
    /// In-memory form of the whole settings file; Clone gives an independent copy for editing.
    /// </summary>
    public class ItemConfiguration
    {
        /// <summary>
        /// Zero means unset and is not written to the file.
        /// </summary>
        public UInt32 MaxSizeInMB { get; set; }

        public string Comment { get; set; }
        // the name of the log file
        public string FileName { get; set; }
        // the unique name of the application (the product is contained in the file name)
        public string ApplicationName { get; set; }
        // the version of the application
        public string ApplicationVersion { get; set; }

        public List<ItemProduct> Products { get; } = new List<ItemProduct>();

        // root attributes from the file that CookedLog doesn't recognize
        //
        public struct RootAttribute { public string Prefix { get; set; } public string Name { get; set; } public string Namespace { get; set; } public string Value { get; set; } }
        /// <summary>
        /// Holds only attributes absent from Manager's known list, kept so that saving does not
        /// lose them.
        /// </summary>
        public List<RootAttribute> RootAttributes { get; set; } = new List<RootAttribute>();

        public ItemConfiguration Clone()
        {
            ItemConfiguration configuration = new ItemConfiguration()
            {
                MaxSizeInMB = MaxSizeInMB,
                Comment = Comment,
                FileName = FileName,
                ApplicationName = ApplicationName,
                ApplicationVersion = ApplicationVersion,
                RootAttributes = new List<RootAttribute>(RootAttributes),
            };
            Products.ForEach(i => { configuration.Products.Add(i.Clone()); });
            return configuration;
        }
    }
}
