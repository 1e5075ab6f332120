// Replacement for Mivavia.Fio's File: reads and writes a Tree as YAML, handing the YAML work to
// YamlDotNet. Plain true/false read as bools, plain null, ~ or nothing as null, all else as text.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using YamlDotNet.RepresentationModel;

namespace Mivavia.Fio
{
    public interface IFile
    {
        ITree Tree { get; set; }
        Reader Reader { get; }
        Writer Writer { get; }
    }

    public class File : IFile
    {
        public ITree Tree { get; set; } = new Tree();
        public Reader Reader { get; }
        public Writer Writer { get; }

        public File()
        {
            Reader = new Reader(this);
            Writer = new Writer(this);
        }
    }

    public class Reader
    {
        private readonly IFile file;

        internal Reader(IFile file)
        {
            this.file = file;
        }

        /// <summary>
        /// Reads a YAML file into the file's Tree; YAML is the only format.
        /// </summary>
        public void Read(string path, string format = "yaml")
        {
            if (format != "yaml")
            {
                throw new System.NotSupportedException("Format " + format + " is not supported.");
            }
            using (FileStream stream = System.IO.File.OpenRead(path))
            {
                Read(stream);
            }
        }

        /// <summary>
        /// Reads YAML text whose root is a mapping; anything else throws.
        /// </summary>
        public void Read(Stream stream)
        {
            var yaml = new YamlStream();
            yaml.Load(new StreamReader(stream));
            if (yaml.Documents.Count == 0 || yaml.Documents[0].RootNode is not YamlMappingNode root)
            {
                throw new InvalidDataException("The YAML document holds no mapping.");
            }
            file.Tree = new Tree((JObject) ToToken(root));
        }

        /// <summary>
        /// Reads JSON text into the file's Tree.
        /// </summary>
        public void Read(byte[] json)
        {
            file.Tree = new Tree(JObject.Parse(System.Text.Encoding.UTF8.GetString(json)));
        }

        private static JToken ToToken(YamlNode node)
        {
            switch (node)
            {
                case YamlMappingNode mapping:
                    return new JObject(mapping.Children.Select(pair =>
                        new JProperty(((YamlScalarNode) pair.Key).Value, ToToken(pair.Value))));
                case YamlSequenceNode sequence:
                    return new JArray(sequence.Children.Select(ToToken));
                default:
                    var scalar = (YamlScalarNode) node;
                    if (scalar.Style == YamlDotNet.Core.ScalarStyle.Plain)
                    {
                        switch (scalar.Value)
                        {
                            case "true":
                                return new JValue(true);
                            case "false":
                                return new JValue(false);
                            case "":
                            case "~":
                            case "null":
                                return JValue.CreateNull();
                        }
                    }
                    return new JValue(scalar.Value);
            }
        }
    }

    public class Writer
    {
        private readonly IFile file;

        internal Writer(IFile file)
        {
            this.file = file;
        }

        public void Write(string path)
        {
            Write(path, file.Tree);
        }

        /// <summary>
        /// Writes the tree as YAML that reads back the same.
        /// </summary>
        public void Write(string path, ITree tree)
        {
            using (var writer = new StreamWriter(path))
            {
                new YamlStream(new YamlDocument(ToNode(tree.Map))).Save(writer, false);
            }
        }

        private static YamlNode ToNode(JToken token)
        {
            switch (token)
            {
                case JObject map:
                    var mapping = new YamlMappingNode();
                    foreach (JProperty property in map.Properties())
                    {
                        mapping.Add(new YamlScalarNode(property.Name), ToNode(property.Value));
                    }
                    return mapping;
                case JArray list:
                    return new YamlSequenceNode(list.Select(ToNode));
                default:
                    object value = ((JValue) token).Value;
                    if (value is string text)
                    {
                        // Text that would read back as a bool or null is quoted.
                        bool quoted = text is "" or "~" or "null" or "true" or "false";
                        return new YamlScalarNode(text) { Style = quoted ? YamlDotNet.Core.ScalarStyle.DoubleQuoted : YamlDotNet.Core.ScalarStyle.Any };
                    }
                    return new YamlScalarNode(value == null ? "null" : value is bool flag ? (flag ? "true" : "false") : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
