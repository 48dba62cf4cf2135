using System.Text.Json.Nodes;
using UnityEditor.iOS.Xcode;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A copy of example/ in a temporary folder, with stubs/ linked beside it so that its settings'
/// relative paths to the stand-in editor install still hold. Run() starts the program there as
/// README's start command does.
/// </summary>
internal sealed class ExportRun : IDisposable
{
    private static readonly string RepoRoot = FindRepoRoot();
    private readonly string m_Temp = Directory.CreateTempSubdirectory("export").FullName;
    public readonly string Root;

    public ExportRun()
    {
        Root = Path.Combine(m_Temp, "example");
        CopyDirectory(Path.Combine(RepoRoot, "example"), Root);
        Directory.CreateSymbolicLink(Path.Combine(m_Temp, "stubs"), Path.Combine(RepoRoot, "stubs"));
    }

    public string Output => Path.Combine(Root, "Output");

    public void Settings(string name, Action<JsonObject> edit)
    {
        var path = Path.Combine(Root, "BuildData", name + ".json");
        var json = JsonNode.Parse(File.ReadAllText(path)).AsObject();
        edit(json);
        File.WriteAllText(path, json.ToJsonString());
    }

    public void iOS(Action<JsonObject> edit) => Settings("iOSPlayerBuildConfig", edit);

    /// <summary>Uses a trampoline copy whose engine libraries (empty in stubs/) hold their names.</summary>
    public void NameLibraries()
    {
        foreach (var lib in Directory.GetFiles(CopyTrampoline() + "/Libraries").Where(f => !f.EndsWith(".h")))
            File.WriteAllText(lib, Path.GetFileName(lib));
    }

    public void WriteFile(string relativePath, string text)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>Runs the program in the project folder and gives what it printed.</summary>
    public string Run()
    {
        var oldDirectory = Directory.GetCurrentDirectory();
        var oldOut = Console.Out;
        var output = new StringWriter();
        Directory.SetCurrentDirectory(Root);
        Console.SetOut(output);
        try
        {
            Program.Main(new[] { "BuildData" });
        }
        finally
        {
            Console.SetOut(oldOut);
            Directory.SetCurrentDirectory(oldDirectory);
        }
        return output.ToString();
    }

    /// <summary>Points EditorTrampoline at a copy of the template; gives the copy's path.</summary>
    public string CopyTrampoline()
    {
        var source = Path.Combine(RepoRoot, "stubs/Editor/PlatformDependent/iPhonePlayer/Trampoline");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(m_Temp, "Trampoline", Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        iOS(c => c["EditorTrampoline"] = "../Trampoline");
        return Path.Combine(m_Temp, "Trampoline");
    }

    public string Read(string relativePath) => File.ReadAllText(Path.Combine(Output, relativePath));

    public bool Exists(string relativePath) => Path.Exists(Path.Combine(Output, relativePath));

    public string ProjectText => Read("Unity-iPhone.xcodeproj/project.pbxproj");

    public PBXProject Project()
    {
        var project = new PBXProject();
        project.ReadFromString(ProjectText);
        return project;
    }

    public PlistElementDict InfoPlist()
    {
        var doc = new PlistDocument();
        doc.ReadFromString(Read("Info.plist"));
        return doc.root;
    }

    /// <summary>An Info.plist value as text (true, 2, [a,b], {k=v}), or null.</summary>
    public string Plist(string key) => Text(InfoPlist()[key]);

    private static string Text(PlistElement e) => e switch
    {
        PlistElementString s => s.value,
        PlistElementBoolean b => b.value ? "true" : "false",
        PlistElementInteger i => i.value.ToString(),
        PlistElementArray a => $"[{string.Join(",", a.values.Select(Text))}]",
        PlistElementDict d => $"{{{string.Join(",", d.values.Select(v => v.Key + "=" + Text(v.Value)))}}}",
        _ => null,
    };

    public void Dispose() => Directory.Delete(m_Temp, true);

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "example")))
            dir = dir.Parent;
        return dir.FullName;
    }

    private static void CopyDirectory(string source, string destination)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            if (relative.StartsWith("Output") || relative.StartsWith("Library"))
                continue;
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }
}
