// A stand-in for Kerbal Space Program's config nodes and game database, which can't be had
// here: KSP's cfg text read and written for real, and the configs and sounds under GameData.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class KSPUtil
{
    public static string ApplicationRootPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
}

public class ConfigNode
{
    internal readonly string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    internal readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("")
    {
    }

    internal ConfigNode(string name)
    {
        this.name = name;
    }

    public ConfigNode AddNode(string nodeName)
    {
        ConfigNode n = new ConfigNode(nodeName);
        nodes.Add(n);
        return n;
    }

    public void AddValue(string valueName, object value)
    {
        values.Add(new KeyValuePair<string, string>(valueName, value.ToString()));
    }

    public bool HasValue(string valueName)
    {
        return values.Any(v => v.Key == valueName);
    }

    public string GetValue(string valueName)
    {
        return values.FirstOrDefault(v => v.Key == valueName).Value;
    }

    // A node's values and its child nodes, each child as its name and a braced block.
    public void Save(string path)
    {
        StringBuilder text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(path, text.ToString());
    }

    private void Write(StringBuilder text, string indent)
    {
        foreach (KeyValuePair<string, string> v in values)
        {
            text.AppendLine(indent + v.Key + " = " + v.Value);
        }
        foreach (ConfigNode n in nodes)
        {
            text.AppendLine(indent + n.name);
            text.AppendLine(indent + "{");
            n.Write(text, indent + "\t");
            text.AppendLine(indent + "}");
        }
    }

    // Reads the text Save writes: "key = value" lines, node names each followed by a
    // braced block, and // comments.
    internal static ConfigNode Load(string path)
    {
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(new ConfigNode());
        string pendingName = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
            int eq = line.IndexOf('=');
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith("}"))
            {
                open.Pop();
            }
            else if (eq >= 0)
            {
                open.Peek().AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            else if (line.EndsWith("{"))
            {
                string nodeName = line.TrimEnd('{').Trim();
                open.Push(open.Peek().AddNode(nodeName.Length > 0 ? nodeName : pendingName));
            }
            else
            {
                pendingName = line;
            }
        }
        return open.Last();
    }
}

public class GameDatabase
{
    private readonly List<ConfigNode> configs = new List<ConfigNode>();
    private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

    public static GameDatabase Instance { get; } = new GameDatabase();

    // KSP reads every config and sound under GameData as it starts; a sound's url is its
    // path below GameData without the extension.
    internal void Load()
    {
        configs.Clear();
        clips.Clear();
        string root = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        foreach (string file in Directory.GetFiles(root, "*.cfg", SearchOption.AllDirectories))
        {
            configs.AddRange(ConfigNode.Load(file).nodes);
        }
        foreach (string file in Directory.GetFiles(root, "*.wav", SearchOption.AllDirectories))
        {
            string url = Path.ChangeExtension(file.Substring(root.Length + 1), null).Replace('\\', '/');
            AudioClip clip = ReadWav(url, file);
            if (clip != null)
            {
                clips[url] = clip;
            }
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return configs.Where(n => n.name == typeName).ToArray();
    }

    public AudioClip GetAudioClip(string url)
    {
        AudioClip clip;
        return clips.TryGetValue(url, out clip) ? clip : null;
    }

    // The clip's length from the WAV header: the data chunk's size over the sample frame
    // size from the fmt chunk, at its sample rate.
    private static AudioClip ReadWav(string url, string path)
    {
        using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
        {
            r.ReadBytes(12);
            int channels = 0, rate = 0, frame = 0;
            while (r.BaseStream.Length - r.BaseStream.Position >= 8)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                if (id == "data")
                {
                    return frame > 0 ? AudioClip.Create(url, size / frame, channels, rate, false) : null;
                }
                if (id == "fmt ")
                {
                    r.ReadInt16();
                    channels = r.ReadInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32();
                    frame = r.ReadInt16();
                    size -= 14;
                }
                r.ReadBytes(size + (size & 1));
            }
        }
        return null;
    }
}
