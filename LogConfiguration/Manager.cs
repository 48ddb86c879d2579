/*
 * Converts between an ItemConfiguration tree and an XML file whose ComponentDefinitions root nests
 * Product, Component and Subcomponent elements. Read walks the file top-down, builds each product,
 * component and subcomponent, and links each one to its parent through its constructor. It skips
 * any element that lacks the attributes it needs. Write walks the same tree in the same order,
 * writing extra root attributes first and then the known ones, into a temporary file that takes
 * the target's place only once it is complete. Both methods are static and share only the
 * read-only name constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace LogConfiguration
{
    /// <summary>
    /// Reads and writes the logging settings file; every failure in either direction is swallowed,
    /// so callers see only a null result from Read or a false one from Write.
    /// </summary>
    public class Manager
    {
        // some XML naming terminology
        //
        private static readonly string RootSelectionPrefix = "/";
        /// <summary>
        /// These element and attribute names are shared by Read and Write; Read matches them
        /// case-sensitively and with an empty namespace.
        /// </summary>
        private static readonly string RootName = "ComponentDefinitions";
        private static readonly string MaxSizeName = "MaxSize";
        private static readonly string CommentName = "Comment";
        private static readonly string LogFileNameName = "LogFileName";
        private static readonly string ApplicationNameName = "ApplicationName";
        private static readonly string ApplicationVersionName = "ApplicationVersion";
        private static readonly string ProductName = "Product";
        private static readonly string NameName = "Name";
        private static readonly string SelectedName = "Selected";
        private static readonly string ComponentName = "Component";
        private static readonly string GuidName = "Guid";
        private static readonly string LogLevelName = "LogLevel";
        private static readonly string SubcomponentName = "Subcomponent";
        private static readonly string BitName = "Bit";
        /// <summary>
        /// These are names that Read handles itself and that Write emits from typed properties.
        /// AddRootAttribute drops root attributes that match any of them, so Write never emits the
        /// same attribute twice. The list also holds element names and the selection prefix, so a
        /// root attribute called Product, for example, is dropped as well.
        /// </summary>
        private static readonly List<string> KnownAttributes = new() { RootSelectionPrefix, RootName, MaxSizeName, CommentName, LogFileNameName, ApplicationNameName, ApplicationVersionName, ProductName, NameName, SelectedName, ComponentName, GuidName, LogLevelName, SubcomponentName, BitName, };

        /// <summary>
        /// Selection flags are stored as 0 or 1; when reading, only the exact text 1 counts as
        /// selected, and any other non-empty text counts as unselected.
        /// </summary>
        private static readonly string UnsetValue = "0";
        private static readonly string SetValue = "1";

        /// <summary>
        /// Keeps a root attribute for round-tripping unless its local name equals a known name when
        /// case is ignored; MaxSize or maxsize is skipped, while Owner would be stored with its
        /// prefix, namespace and value.
        /// </summary>
        private static void AddRootAttribute(List<ItemConfiguration.RootAttribute> collection, string prefix, string name, string namespaceString, string value)
        {
            foreach (var s in KnownAttributes)
            {
                if (string.Compare(s, name, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return;
            }
            collection.Add(new ItemConfiguration.RootAttribute { Prefix = prefix, Name = name, Namespace = namespaceString, Value = value });
        }

        /// <summary>
        /// A well-formed file whose root is not ComponentDefinitions is not a failure; it yields a
        /// configuration with no products and default values.
        /// </summary>
        public static ItemConfiguration? Read(string configFile)
        {
            try
            {
                var configuration = new ItemConfiguration();
                // The second argument lets the reader pick the encoding from a byte order mark.
                using (var reader = new StreamReader(configFile, true))
                {
                    var document = new XPathDocument(reader);
                    var navigator = document.CreateNavigator();
                    // This is an absolute path, so only a document element named
                    // ComponentDefinitions is matched.
                    var nodes = navigator.Select(RootSelectionPrefix + RootName);
                    if (nodes.MoveNext())
                    {
                        // Attributes are walked on a clone so that nodes.Current stays on the root
                        // element for the GetAttribute calls that follow.
                        var node = nodes.Current.Clone();
                        if (node.MoveToFirstAttribute())
                        {
                            AddRootAttribute(configuration.RootAttributes, node.Prefix, node.LocalName, node.NamespaceURI, node.Value);
                            while (node.MoveToNextAttribute()) { AddRootAttribute(configuration.RootAttributes, node.Prefix, node.LocalName, node.NamespaceURI, node.Value); }
                        }
                        UInt32 maxSize;
                        // A missing, non-numeric or zero MaxSize leaves MaxSizeInMB at 0, which
                        // Write treats as unset and omits.
                        if (UInt32.TryParse(nodes.Current.GetAttribute(MaxSizeName, ""), out maxSize) && (maxSize > 0)) { configuration.MaxSizeInMB = maxSize; }
                        string value = nodes.Current.GetAttribute(CommentName, "");
                        if (!string.IsNullOrEmpty(value)) { configuration.Comment = value; }
                        value = nodes.Current.GetAttribute(LogFileNameName, "");
                        if (!string.IsNullOrEmpty(value)) { configuration.FileName = value; }
                        value = nodes.Current.GetAttribute(ApplicationNameName, "");
                        if (!string.IsNullOrEmpty(value)) { configuration.ApplicationName = value; }
                        value = nodes.Current.GetAttribute(ApplicationVersionName, "");
                        if (!string.IsNullOrEmpty(value)) { configuration.ApplicationVersion = value; }
                        // Products are searched from the document root at any depth, not only
                        // among the root element's direct children.
                        var productNodes = navigator.SelectDescendants(ProductName, "", false);
                        while (productNodes.MoveNext())
                        {
                            var newProduct = new ItemProduct();
                            value = productNodes.Current.GetAttribute(NameName, "");
                            // A product without a Name is discarded together with all of its
                            // components.
                            if (!string.IsNullOrEmpty(value))
                            {
                                newProduct.Name = value;
                                configuration.Products.Add(newProduct);
                                value = productNodes.Current.GetAttribute(SelectedName, "");
                                // Selected stays null when the attribute is missing, so Write will
                                // omit it again.
                                if (!string.IsNullOrEmpty(value)) { newProduct.Selected = (value == SetValue); }
                                // Components are found at any depth below this product element.
                                var componentNodes = productNodes.Current.SelectDescendants(ComponentName, "", false);
                                while (componentNodes.MoveNext())
                                {
                                    var newComponent = new ItemComponent(newProduct);
                                    value = componentNodes.Current.GetAttribute(NameName, "");
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        newComponent.Name = value;
                                        Guid guid;
                                        // A component needs both a Name and a parsable Guid;
                                        // otherwise it is dropped with its subcomponents and never
                                        // added to the product.
                                        if (Guid.TryParse(componentNodes.Current.GetAttribute(GuidName, ""), out guid))
                                        {
                                            newComponent.UniqueId = guid;
                                            value = componentNodes.Current.GetAttribute(CommentName, "");
                                            if (!string.IsNullOrEmpty(value)) { newComponent.Comment = value; }
                                            newProduct.Components.Add(newComponent);
                                            value = componentNodes.Current.GetAttribute(SelectedName, "");
                                            if (!string.IsNullOrEmpty(value)) { newComponent.Selected = (value == SetValue); }
                                            UInt32 level;
                                            // Level stays null when LogLevel is missing or is not
                                            // an unsigned integer, and Write then omits it.
                                            if (UInt32.TryParse(componentNodes.Current.GetAttribute(LogLevelName, ""), out level)) { newComponent.Level = level; }
                                            // Index records document order among all Subcomponent
                                            // elements of this component.
                                            Int32 index = 0;
                                            var subNodes = componentNodes.Current.SelectDescendants(SubcomponentName, "", false);
                                            while (subNodes.MoveNext())
                                            {
                                                var newSubComponent = new ItemSubComponent(newComponent);
                                                // The index is taken before the Name check, so
                                                // unnamed subcomponents still use up a slot: for
                                                // Subcomponent elements A, unnamed, B, the kept
                                                // items get indices 0 and 2.
                                                newSubComponent.Index = index++;
                                                value = subNodes.Current.GetAttribute(NameName, "");
                                                if (!string.IsNullOrEmpty(value))
                                                {
                                                    newSubComponent.Name = value;
                                                    newComponent.SubComponents.Add(newSubComponent);
                                                    value = subNodes.Current.GetAttribute(SelectedName, "");
                                                    if (!string.IsNullOrEmpty(value)) { newSubComponent.Selected = (value == SetValue); }
                                                    UInt32 flag;
                                                    // Flag stays 0 when Bit is missing or is not an
                                                    // unsigned integer.
                                                    if (UInt32.TryParse(subNodes.Current.GetAttribute(BitName, ""), out flag)) { newSubComponent.Flag = flag; }
                                                }
                                            } // end of sub-components
                                        }
                                    }
                                } // end of components
                            }
                        }
                    }
                }
                return configuration;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// False when the file could not be written; the old file then stays where it was.
        /// </summary>
        public static bool Write(ItemConfiguration config, string configFile)
        {
            // This is declared outside the try so the catch block can still reach the temporary
            // file.
            string tempFile = null;
            try
            {
                // This creates an empty file under a unique temporary name; the XML goes there, so
                // an exception partway through serializing never touches configFile.
                tempFile = Microsoft.VisualBasic.FileIO.FileSystem.GetTempFileName();
                using (var writer = new StreamWriter(tempFile))
                {
                    // Indent writes each element on its own indented line.
                    var settings = new XmlWriterSettings() { Indent = true };
                    using (var xmlWriter = XmlWriter.Create(writer, settings))
                    {
                        xmlWriter.WriteStartElement(RootName);
                        foreach (var attribute in config.RootAttributes)
                        {
                            // Unknown root attributes are written back first, with their prefix
                            // and namespace, so they survive a Read followed by a Write.
                            xmlWriter.WriteAttributeString(attribute.Prefix, attribute.Name, attribute.Namespace, attribute.Value);
                        }
                        // Known root attributes are written only when they hold a value, matching
                        // Read, which ignores empty ones and a zero MaxSize.
                        if (config.MaxSizeInMB > 0)
                        {
                            xmlWriter.WriteAttributeString(MaxSizeName, config.MaxSizeInMB.ToString());
                        }
                        if (!string.IsNullOrEmpty(config.Comment))
                        {
                            xmlWriter.WriteAttributeString(CommentName, config.Comment);
                        }
                        if (!string.IsNullOrEmpty(config.FileName))
                        {
                            xmlWriter.WriteAttributeString(LogFileNameName, config.FileName);
                        }
                        if (!string.IsNullOrEmpty(config.ApplicationName))
                        {
                            xmlWriter.WriteAttributeString(ApplicationNameName, config.ApplicationName);
                        }
                        if (!string.IsNullOrEmpty(config.ApplicationVersion))
                        {
                            xmlWriter.WriteAttributeString(ApplicationVersionName, config.ApplicationVersion);
                        }
                        foreach (var product in config.Products)
                        {
                            xmlWriter.WriteStartElement(ProductName);
                            // Name is always written; Read would skip a product whose Name comes
                            // back empty.
                            xmlWriter.WriteAttributeString(NameName, product.Name);
                            if (product.Selected.HasValue)
                            {
                                xmlWriter.WriteAttributeString(SelectedName, product.Selected.Value ? SetValue : UnsetValue);
                            }
                            foreach (var component in product.Components)
                            {
                                xmlWriter.WriteStartElement(ComponentName);
                                xmlWriter.WriteAttributeString(NameName, component.Name);
                                if (!string.IsNullOrEmpty(component.Comment))
                                {
                                    xmlWriter.WriteAttributeString(CommentName, component.Comment);
                                }
                                // Guid is always written in its default hyphenated form, which
                                // Guid.TryParse in Read accepts.
                                xmlWriter.WriteAttributeString(GuidName, component.UniqueId.ToString());
                                if (component.Level.HasValue)
                                {
                                    xmlWriter.WriteAttributeString(LogLevelName, component.Level.HasValue ? component.Level.Value.ToString() : null);
                                }
                                if (component.Selected.HasValue)
                                {
                                    xmlWriter.WriteAttributeString(SelectedName, component.Selected.Value ? SetValue : UnsetValue);
                                }
                                // Subcomponent Index is not written; Read rebuilds it from element
                                // order.
                                foreach (var subcomponent in component.SubComponents)
                                {
                                    xmlWriter.WriteStartElement(SubcomponentName);
                                    xmlWriter.WriteAttributeString(NameName, subcomponent.Name);
                                    // Bit is always written, so a Flag of 0 appears as Bit="0".
                                    xmlWriter.WriteAttributeString(BitName, subcomponent.Flag.ToString());
                                    if (subcomponent.Selected.HasValue)
                                    {
                                        xmlWriter.WriteAttributeString(SelectedName, subcomponent.Selected.Value ? SetValue : UnsetValue);
                                    }
                                    // end (sub)component node
                                    xmlWriter.WriteEndElement();
                                } // end of subcomponents
                                // end component node
                                xmlWriter.WriteEndElement();
                            } // end of components
                            // close the products node
                            xmlWriter.WriteEndElement();
                        } // end of products
                        // close the config node
                        xmlWriter.WriteEndElement();
                    }
                }
                // The new file is moved beside the target first, so a failure there (access, disk)
                // leaves the old file in place, and no temporary file is left behind.
                var newFile = configFile + ".new";
                // The third argument overwrites any .new file that an earlier call left behind.
                Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(tempFile, newFile, true);
                // The existing file is deleted to free its name for the final move.
                if (File.Exists(configFile))
                {
                    // The old file goes to the Recycle Bin instead of being deleted permanently,
                    // and only errors may raise a dialog.
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        configFile,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin
                    );
                }
                // An error dialog may be shown before the exception is caught.
                Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(
                    newFile,
                    configFile,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs
                );
                // This is reached only after all three file operations have succeeded.
                return true;
            }
            catch (Exception)
            {
                // A temporary file that was not moved is not left behind either.
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
            // Any exception, whether from serialization or from the file moves, ends here with
            // false.
            return false;
        }
    }
}
