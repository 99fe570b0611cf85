// Stand-in for SqlPackage.exe: the part that reads a .dacpac, a zip holding DacMetadata.xml (the DAC's
// name and version) and model.xml (the schema model; only its tables and their simple columns are read).
namespace SqlPackage
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    /// <summary>
    /// The DAC name, version and tables of a .dacpac.
    /// </summary>
    public class DacPackage
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public List<DacTable> Tables { get; } = new List<DacTable>();

        /// <summary>
        /// Reads the package; a file that is no zip, or a zip without DacMetadata.xml and model.xml, throws.
        /// </summary>
        public static DacPackage Load(string path)
        {
            using (var archive = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                var metadata = ReadEntry(archive, "DacMetadata.xml");
                var model = ReadEntry(archive, "model.xml");
                var ns = metadata.Root.Name.Namespace;

                var package = new DacPackage
                {
                    Name = (string)metadata.Root.Element(ns + "Name"),
                    Version = (string)metadata.Root.Element(ns + "Version"),
                    Description = (string)metadata.Root.Element(ns + "Description") ?? ""
                };

                System.Version version;
                if (string.IsNullOrWhiteSpace(package.Name) || !System.Version.TryParse(package.Version, out version))
                {
                    throw new InvalidDataException("DacMetadata.xml must hold the DAC's Name and Version.");
                }

                ns = model.Root.Name.Namespace;
                foreach (var element in model.Root.Elements(ns + "Model").Elements(ns + "Element").Where(e => (string)e.Attribute("Type") == "SqlTable"))
                {
                    var tableName = SplitName((string)element.Attribute("Name"));
                    var table = new DacTable { Schema = tableName[0], Name = tableName[1] };

                    foreach (var column in Relationship(element, "Columns").Where(e => (string)e.Attribute("Type") == "SqlSimpleColumn"))
                    {
                        var typeSpecifier = Relationship(column, "TypeSpecifier").First();
                        table.Columns.Add(new DacColumn
                        {
                            Name = SplitName((string)column.Attribute("Name")).Last(),
                            Type = SplitName((string)Relationship(typeSpecifier, "Type", "References").First().Attribute("Name")).Last(),
                            Length = Property(typeSpecifier, "Length"),
                            Precision = Property(typeSpecifier, "Precision"),
                            Scale = Property(typeSpecifier, "Scale"),
                            IsMax = Property(typeSpecifier, "IsMax") == "True",
                            IsNullable = Property(column, "IsNullable") != "False",
                            IsIdentity = Property(column, "IsIdentity") == "True"
                        });
                    }

                    package.Tables.Add(table);
                }

                return package;
            }
        }

        #region Private Static Methods

        private static XDocument ReadEntry(ZipArchive archive, string name)
        {
            var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                throw new InvalidDataException(string.Format("The package holds no {0}; it is not a valid dacpac.", name));
            }

            using (var stream = entry.Open())
            {
                return XDocument.Load(stream);
            }
        }

        /// <summary>
        /// The elements (or references) inside &lt;Relationship Name="name"&gt;&lt;Entry&gt;.
        /// </summary>
        private static IEnumerable<XElement> Relationship(XElement element, string name, string kind = "Element")
        {
            var ns = element.Name.Namespace;
            return element.Elements(ns + "Relationship").Where(r => (string)r.Attribute("Name") == name).Elements(ns + "Entry").Elements(ns + kind);
        }

        private static string Property(XElement element, string name)
        {
            var ns = element.Name.Namespace;
            return element.Elements(ns + "Property").Where(p => (string)p.Attribute("Name") == name).Select(p => (string)p.Attribute("Value")).FirstOrDefault();
        }

        /// <summary>
        /// "[dbo].[Table].[Column]" gives dbo, Table, Column.
        /// </summary>
        private static string[] SplitName(string name)
        {
            return Regex.Matches(name ?? "", @"\[((?:[^\]]|\]\])*)\]").Cast<Match>().Select(m => m.Groups[1].Value.Replace("]]", "]")).ToArray();
        }

        #endregion
    }

    public class DacTable
    {
        public string Schema { get; set; }
        public string Name { get; set; }
        public List<DacColumn> Columns { get; } = new List<DacColumn>();
    }

    public class DacColumn
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Length { get; set; }
        public string Precision { get; set; }
        public string Scale { get; set; }
        public bool IsMax { get; set; }
        public bool IsNullable { get; set; }
        public bool IsIdentity { get; set; }

        /// <summary>
        /// The column as CREATE TABLE and ALTER TABLE ADD write it, e.g. "[Key] varchar(255) NOT NULL".
        /// </summary>
        public string Definition()
        {
            var type = Type;
            if (IsMax)
            {
                type += "(max)";
            }
            else if (Length != null)
            {
                type += "(" + Length + ")";
            }
            else if (Precision != null)
            {
                type += "(" + Precision + ", " + (Scale ?? "0") + ")";
            }

            // Identity is always written as IDENTITY(1,1) here, whereas SqlPackage scripts the
            // seed and increment that the model holds.
            return string.Format("{0} {1}{2} {3}", Program.Quote(Name), type, IsIdentity ? " IDENTITY(1,1)" : "", IsNullable ? "NULL" : "NOT NULL");
        }
    }
}
