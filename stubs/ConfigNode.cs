/*
 * Stand-in for the host game: its config text format (nodes in braces, "key = value" lines, "//"
 * comments), the database of every .cfg file under GameData/, and the application root path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this(string.Empty) { }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string key)
    {
        foreach (var v in values) if (v.Key == key) return v.Value;
        return null;
    }

    public string[] GetValues(string key) => values.FindAll(v => v.Key == key).ConvertAll(v => v.Value).ToArray();
    public bool HasValue(string key) => GetValue(key) != null;
    public void AddValue(string key, object value) => values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));

    public void SetValue(string key, object value)
    {
        values.RemoveAll(v => v.Key == key);
        AddValue(key, value);
    }

    public ConfigNode GetNode(string nodeName) => nodes.Find(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.FindAll(n => n.name == nodeName).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();
    public IEnumerable<KeyValuePair<string, string>> Values => values;

    public ConfigNode AddNode(string nodeName) => AddNode(new ConfigNode(nodeName));
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    /// <summary>Parses text into a root node that holds the file's top-level values and nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (brace < 0) { AddLine(stack.Peek(), head, ref pending); break; }
                if (line[brace] == '{')
                {
                    string nodeName = head.Length > 0 ? head : pending ?? string.Empty;
                    pending = null;
                    stack.Push(stack.Peek().AddNode(nodeName));
                }
                else
                {
                    AddLine(stack.Peek(), head, ref pending);
                    pending = null;
                    if (stack.Count > 1) stack.Pop();
                }
                line = line.Substring(brace + 1).Trim();
            }
        }
        return root;
    }

    private static void AddLine(ConfigNode node, string line, ref string pending)
    {
        if (line.Length == 0) return;
        int eq = line.IndexOf('=');
        if (eq < 0) { pending = line; return; }
        node.AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
    }

    public static ConfigNode Load(string path) => Parse(File.ReadAllText(path));

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, int depth)
    {
        string indent = new string('\t', depth);
        foreach (var v in values) sb.Append(indent).Append(v.Key).Append(" = ").AppendLine(v.Value);
        foreach (ConfigNode n in nodes)
        {
            sb.Append(indent).AppendLine(n.name).Append(indent).AppendLine("{");
            n.Write(sb, depth + 1);
            sb.Append(indent).AppendLine("}");
        }
    }

    /// <summary>Writes the node's values and child nodes, as the host does for a save file.</summary>
    public void Save(string path) => File.WriteAllText(path, ToString());
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    private readonly List<ConfigNode> roots = new List<ConfigNode>();

    /// <summary>Loads every .cfg file under the GameData folder of the root path.</summary>
    public void Load(string rootPath)
    {
        roots.Clear();
        string gameData = Path.Combine(rootPath, "GameData");
        if (!Directory.Exists(gameData)) return;
        List<string> files = new List<string>(Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories));
        files.Sort(StringComparer.Ordinal);
        foreach (string f in files) roots.Add(ConfigNode.Load(f));
        KSP.Localization.Localizer.Load(GetConfigNodes("Localization"));
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        List<ConfigNode> found = new List<ConfigNode>();
        foreach (ConfigNode r in roots) found.AddRange(r.GetNodes(typeName));
        return found.ToArray();
    }
}

public static class KSPUtil
{
    /// <summary>
    /// The working directory here until Host sets it; in the game this is the install folder that
    /// holds GameData.
    /// </summary>
    public static string ApplicationRootPath = Directory.GetCurrentDirectory();
}
