// Stand-in for the host's Xcode project API: PBXProject parses a project.pbxproj (an ASCII property list) with
// plist-cil, edits its objects and writes them back sorted, so the same project and calls give the same text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Claunia.PropertyList;
using UnityEditor.iOS.Xcode.PBX;

namespace UnityEditor.iOS.Xcode
{
    public class PBXProject
    {
        const string kSources = "PBXSourcesBuildPhase", kFrameworks = "PBXFrameworksBuildPhase";
        const string kResources = "PBXResourcesBuildPhase", kHeaders = "PBXHeadersBuildPhase";

        // Extension -> file type and the build phase it goes to (none for null).
        static readonly Dictionary<string, (string type, string phase)> kFileTypes = new Dictionary<string, (string, string)>
        {
            { "a", ("archive.ar", kFrameworks) }, { "dylib", ("compiled.mach-o.dylib", kFrameworks) },
            { "so", ("compiled.mach-o.dylib", kFrameworks) }, { "framework", ("wrapper.framework", kFrameworks) },
            { "tbd", ("sourcecode.text-based-dylib-definition", kFrameworks) },
            { "c", ("sourcecode.c.c", kSources) }, { "cc", ("sourcecode.cpp.cpp", kSources) }, { "cpp", ("sourcecode.cpp.cpp", kSources) },
            { "m", ("sourcecode.c.objc", kSources) }, { "mm", ("sourcecode.cpp.objcpp", kSources) },
            { "swift", ("sourcecode.swift", kSources) }, { "s", ("sourcecode.asm", kSources) },
            { "h", ("sourcecode.c.h", kHeaders) }, { "pch", ("sourcecode.c.h", null) },
            { "png", ("image.png", kResources) }, { "jpg", ("image.jpeg", kResources) },
            { "storyboard", ("file.storyboard", kResources) }, { "xib", ("file.xib", kResources) },
            { "xcassets", ("folder.assetcatalog", kResources) }, { "bundle", ("wrapper.plug-in", kResources) },
            { "plist", ("text.plist.xml", kResources) }, { "json", ("text.json", kResources) }, { "txt", ("text", kResources) },
            { "strings", ("text.plist.strings", kResources) }, { "entitlements", ("text.plist.entitlements", null) },
            { "xcodeproj", ("wrapper.pb-project", null) },
        };

        static readonly string[] kSourceTrees = { "<absolute>", "<group>", "BUILT_PRODUCTS_DIR", "DEVELOPER_DIR", "SDKROOT", "SOURCE_ROOT" };

        NSDictionary m_Root;
        NSDictionary m_Objects;
        string m_ProjectGuid;
        // project path (group path + name) -> file reference GUID, for everything under the main group
        Dictionary<string, string> m_FilesByPath;

        public void ReadFromFile(string path) => ReadFromString(File.ReadAllText(path));

        public void ReadFromString(string text)
        {
            m_Root = (NSDictionary)ASCIIPropertyListParser.ParseString(text);
            m_Objects = (NSDictionary)m_Root["objects"];
            m_ProjectGuid = m_Root.Str("rootObject");
            m_FilesByPath = new Dictionary<string, string>();
            IndexGroup(Project.Str("mainGroup"), "");
        }

        void IndexGroup(string groupGuid, string groupPath)
        {
            foreach (var child in Obj(groupGuid).Arr("children").Strings())
            {
                var path = Combine(groupPath, NameOf(Obj(child)));
                if (Obj(child).Str("isa") == "PBXGroup")
                    IndexGroup(child, path);
                else
                    m_FilesByPath[path] = child;
            }
        }

        public string WriteToString()
        {
            var sb = new StringBuilder("// !$*UTF8*$!\n");
            WriteValue(sb, m_Root, 0);
            return sb.Append('\n').ToString();
        }

        // Keys in ordinal order, isa first; the objects in one section per isa, as Xcode lays them out.
        void WriteValue(StringBuilder sb, NSObject value, int indent)
        {
            var tabs = new string('\t', indent);
            if (value is NSDictionary dict)
            {
                bool sections = dict == m_Objects;
                string section = null;
                sb.Append("{\n");
                foreach (var key in dict.Keys.OrderBy(k => sections ? ((NSDictionary)dict[k]).Str("isa") : "", StringComparer.Ordinal)
                    .ThenBy(k => k == "isa" ? "" : k, StringComparer.Ordinal))
                {
                    if (sections && section != ((NSDictionary)dict[key]).Str("isa"))
                    {
                        if (section != null)
                            sb.Append($"/* End {section} section */\n");
                        section = ((NSDictionary)dict[key]).Str("isa");
                        sb.Append($"\n/* Begin {section} section */\n");
                    }
                    sb.Append(tabs).Append('\t').Append(Quote(key)).Append(" = ");
                    WriteValue(sb, dict[key], indent + 1);
                    sb.Append(";\n");
                }
                if (section != null)
                    sb.Append($"/* End {section} section */\n");
                sb.Append(tabs).Append('}');
            }
            else if (value is NSArray array)
            {
                sb.Append("(\n");
                foreach (var item in array)
                {
                    sb.Append(tabs).Append('\t');
                    WriteValue(sb, item, indent + 1);
                    sb.Append(",\n");
                }
                sb.Append(tabs).Append(')');
            }
            else
            {
                sb.Append(Quote(value is NSString s ? s.Content : value.ToString()));
            }
        }

        static string Quote(string s)
        {
            if (s.Length > 0 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '.' || c == '/') && !s.Contains("//") && !s.Contains("/*"))
                return s;
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }

        NSDictionary Obj(string guid) => guid == null ? null : m_Objects.ObjectForKey(guid) as NSDictionary;
        internal NSDictionary Project => Obj(m_ProjectGuid);
        static string NameOf(NSDictionary obj) => obj.Str("name") ?? obj.Str("path");
        static string Combine(string parent, string name) => parent == "" ? name : parent + "/" + name;
        static string Ext(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

        // Every new object's GUID comes from the generator, given a name that is the same on every run.
        internal string AddObject(string name, NSDictionary obj)
        {
            // GUIDs here follow from the given name, so the same calls give the same GUIDs on
            // every run, unlike Unity, whose generator makes random ones.
            var guid = PBXGUID.Generate(name);
            for (int i = 1; m_Objects.ContainsKey(guid); i++)
                guid = PBXGUID.Generate(name + "#" + i);
            m_Objects[guid] = obj;
            return guid;
        }

        T View<T>(string guid, string isa, Func<string, NSDictionary, T> make) where T : class
        {
            var obj = Obj(guid);
            return obj?.Str("isa") == isa ? make(guid, obj) : null;
        }

        IEnumerable<(string guid, NSDictionary obj)> ObjectsOfType(string isa) =>
            m_Objects.Select(kv => (kv.Key, (NSDictionary)kv.Value)).Where(o => o.Item2.Str("isa") == isa).ToList();

        List<string> Phases(string targetGuid) => Obj(targetGuid).Arr("buildPhases").Strings();
        string PhaseOfType(string targetGuid, string isa) => Phases(targetGuid).FirstOrDefault(p => Obj(p).Str("isa") == isa);

        string PhaseByName(string targetGuid, string isa, string name) =>
            Phases(targetGuid).FirstOrDefault(p => Obj(p).Str("isa") == isa && Obj(p).Str("name") == name);

        List<string> Configs(string targetGuid) => Obj(Obj(targetGuid).Str("buildConfigurationList")).Arr("buildConfigurations").Strings();

        // The build settings of every configuration of each target (the project GUID means the project's own).
        List<NSDictionary> Settings(IEnumerable<string> targetGuids) =>
            targetGuids.SelectMany(Configs).Select(c => Obj(c).Sub("buildSettings")).ToList();

        // A setting's values: a string is one value; null when the setting is missing.
        static List<string> Values(NSDictionary settings, string name)
        {
            var value = settings.ObjectForKey(name);
            return value is NSArray array ? array.Strings() : value is NSString s ? new List<string> { s.Content } : null;
        }

        public string GetUnityMainTargetGuid() => TargetGuidByName("Unity-iPhone");
        public string GetUnityFrameworkTargetGuid() => TargetGuidByName("UnityFramework");
        public static string GetUnityTestTargetName() => "Unity-iPhone Tests";
        public string ProjectGuid() => m_ProjectGuid;

        public string TargetGuidByName(string name) => Project.Arr("targets").Strings().FirstOrDefault(t => Obj(t).Str("name") == name);

        public PBXGroupData GroupsGetMainGroup() => GroupsGet(Project.Str("mainGroup"));
        public PBXGroupData GroupsGet(string guid) => View(guid, "PBXGroup", (g, o) => new PBXGroupData(g, o));
        public PBXFileReferenceData FileRefsGet(string guid) => View(guid, "PBXFileReference", (g, o) => new PBXFileReferenceData(g, o));
        public PBXBuildFileData BuildFilesGet(string guid) => View(guid, "PBXBuildFile", (g, o) => new PBXBuildFileData(g, o));

        public PBXObjectSection<PBXCopyFilesBuildPhaseData> copyFiles =>
            new PBXObjectSection<PBXCopyFilesBuildPhaseData>(guid => View(guid, "PBXCopyFilesBuildPhase", (g, o) => new PBXCopyFilesBuildPhaseData(g, o)));

        // The project paths of the files (not groups) directly in a group; none when there is no such group.
        public IEnumerable<string> GetGroupChildrenFilesRefs(string groupPath) => GetGroupChildrenFiles(groupPath).Select(f => Combine(groupPath, f)).ToList();

        public IEnumerable<string> GetGroupChildrenFiles(string groupPath)
        {
            var group = FindGroup(groupPath, false);
            if (group == null)
                return new string[0];
            return Obj(group).Arr("children").Strings().Select(Obj).Where(o => o.Str("isa") != "PBXGroup").Select(NameOf).ToList();
        }

        // Those of the project paths that the project has.
        public IEnumerable<string> GetFileRefsByProjectPaths(IEnumerable<string> paths) => paths.Where(m_FilesByPath.ContainsKey).ToList();

        // A group path is walked from the main group by group name or path; missing groups are made when create is set.
        string FindGroup(string groupPath, bool create)
        {
            var guid = Project.Str("mainGroup");
            var soFar = "";
            foreach (var part in groupPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                soFar = Combine(soFar, part);
                var children = Obj(guid).Arr("children");
                var next = children.Strings().FirstOrDefault(c => Obj(c).Str("isa") == "PBXGroup" && (Obj(c).Str("name") == part || Obj(c).Str("path") == part));
                if (next == null)
                {
                    if (!create)
                        return null;
                    next = AddObject("PBXGroup:" + soFar, NSExt.Make("isa", "PBXGroup", "children", new NSArray(), "path", part, "sourceTree", "<group>"));
                    children.Add(new NSString(next));
                }
                guid = next;
            }
            return guid;
        }

        // The file reference keeps path as given (relative to its source tree) and is named by projectPath's last part.
        public string AddFile(string path, string projectPath, PBXSourceTree sourceTree = PBXSourceTree.Source)
        {
            if (m_FilesByPath.TryGetValue(projectPath, out var existing))
                return existing;
            var name = Path.GetFileName(projectPath);
            var type = kFileTypes.TryGetValue(Ext(name), out var known) ? known.type : "file";
            var guid = AddObject("PBXFileReference:" + projectPath,
                NSExt.Make("isa", "PBXFileReference", "lastKnownFileType", type, "name", name, "path", path, "sourceTree", kSourceTrees[(int)sourceTree]));
            var slash = projectPath.LastIndexOf('/');
            Obj(FindGroup(slash < 0 ? "" : projectPath.Substring(0, slash), true)).Arr("children").Add(new NSString(guid));
            m_FilesByPath[projectPath] = guid;
            return guid;
        }

        public string FindFileGuidByProjectPath(string path) => m_FilesByPath.TryGetValue(path, out var guid) ? guid : null;

        public void RemoveFile(string guid)
        {
            if (guid == null)
                return;
            foreach (var buildFile in ObjectsOfType("PBXBuildFile").Where(o => o.obj.Str("fileRef") == guid))
                RemoveBuildFile(buildFile.guid);
            foreach (var group in ObjectsOfType("PBXGroup"))
                RemoveGuid(group.obj.Arr("children"), guid);
            m_Objects.Remove(guid);
            foreach (var path in m_FilesByPath.Where(kv => kv.Value == guid).Select(kv => kv.Key).ToList())
                m_FilesByPath.Remove(path);
        }

        void RemoveBuildFile(string guid)
        {
            foreach (var obj in m_Objects.Values.Cast<NSDictionary>().Where(o => o.ContainsKey("files")))
                RemoveGuid(obj.Arr("files"), guid);
            m_Objects.Remove(guid);
        }

        static void RemoveGuid(NSArray array, string guid)
        {
            for (int i = array.Count - 1; i >= 0; i--)
                if (((NSString)array[i]).Content == guid)
                    array.RemoveAt(i);
        }

        // Points the reference at another file; its name, and so its project path, stays. A file the project
        // doesn't have is left out.
        public void ReplaceFile(string guid, string newPath)
        {
            var file = Obj(guid);
            if (file == null)
                return;
            file["name"] = new NSString(NameOf(file));
            file["path"] = new NSString(newPath);
            file["sourceTree"] = new NSString(Path.IsPathRooted(newPath) ? "<absolute>" : "SOURCE_ROOT");
        }

        public bool IsKnownExtension(string ext) => kFileTypes.ContainsKey(ext);

        public PBXBuildFileData BuildFilesGetForSourceFile(string targetGuid, string fileGuid)
        {
            if (fileGuid == null)
                return null;
            return BuildFilesGet(Phases(targetGuid).SelectMany(p => Obj(p).Arr("files").Strings()).FirstOrDefault(b => Obj(b)?.Str("fileRef") == fileGuid));
        }

        // The phase follows the extension (unknown ones are resources); headers only go to a target that has a headers phase.
        public void AddFileToBuildWithFlags(string targetGuid, string fileGuid, string compileFlags)
        {
            if (BuildFilesGetForSourceFile(targetGuid, fileGuid) != null)
                return;
            var phaseType = kFileTypes.TryGetValue(Ext(NameOf(Obj(fileGuid))), out var known) ? known.phase : kResources;
            var phase = phaseType == null ? null : PhaseOfType(targetGuid, phaseType);
            if (phase != null)
                AddBuildFile(phase, fileGuid, false, compileFlags);
        }

        internal PBXBuildFileData AddBuildFile(string phaseGuid, string fileGuid, bool weak, string compileFlags)
        {
            var buildFile = PBXBuildFileData.Create(null, fileGuid, weak, compileFlags);
            buildFile.guid = AddObject("PBXBuildFile:" + phaseGuid + ":" + fileGuid, buildFile.m_Dict);
            Obj(phaseGuid).Arr("files").Add(new NSString(buildFile.guid));
            return buildFile;
        }

        public void AddFrameworkToProject(string targetGuid, string framework, bool weak)
        {
            var file = AddFile("System/Library/Frameworks/" + framework, "Frameworks/" + framework, PBXSourceTree.Sdk);
            if (BuildFilesGetForSourceFile(targetGuid, file) == null)
                AddBuildFile(PhaseOfType(targetGuid, kFrameworks), file, weak, null);
        }

        public void RemoveFrameworkFromProject(string targetGuid, string framework)
        {
            var buildFile = BuildFilesGetForSourceFile(targetGuid, FindFileGuidByProjectPath("Frameworks/" + framework));
            if (buildFile != null)
                RemoveBuildFile(buildFile.guid);
        }

        public void SetBuildProperty(string targetGuid, string name, string value) => SetBuildProperty(new[] { targetGuid }, name, value);

        public void SetBuildProperty(IEnumerable<string> targetGuids, string name, string value)
        {
            foreach (var settings in Settings(targetGuids))
                settings[name] = new NSString(value ?? "");
        }

        public void AddBuildProperty(string targetGuid, string name, string value) => AddBuildProperty(new[] { targetGuid }, name, value);

        // A missing setting becomes the string; a present one becomes a list that gets the value if it lacks it.
        public void AddBuildProperty(IEnumerable<string> targetGuids, string name, string value)
        {
            foreach (var settings in Settings(targetGuids))
            {
                var values = Values(settings, name);
                if (values == null)
                    settings[name] = new NSString(value);
                else if (!values.Contains(value))
                    settings[name] = values.Append(value).ToNSArray();
            }
        }

        public void RemoveBuildProperty(string targetGuid, string name) => RemoveBuildProperty(new[] { targetGuid }, name);

        public void RemoveBuildProperty(IEnumerable<string> targetGuids, string name)
        {
            foreach (var settings in Settings(targetGuids))
                settings.Remove(name);
        }

        public void UpdateBuildProperty(string targetGuid, string name, IEnumerable<string> addValues, IEnumerable<string> removeValues)
        {
            foreach (var settings in Settings(new[] { targetGuid }))
            {
                var values = Values(settings, name) ?? new List<string>();
                values.RemoveAll(v => removeValues != null && removeValues.Contains(v));
                foreach (var value in addValues ?? new string[0])
                    if (!values.Contains(value))
                        values.Add(value);
                settings[name] = values.ToNSArray();
            }
        }

        public void RemoveBuildPropertyValueList(IEnumerable<string> targetGuids, string name, IEnumerable<string> values)
        {
            foreach (var settings in Settings(targetGuids))
            {
                var list = Values(settings, name);
                if (list == null)
                    continue;
                list.RemoveAll(values.Contains);
                settings[name] = list.ToNSArray();
            }
        }

        public string GetBuildPropertyForAnyConfig(string targetGuid, string name) => GetBuildPropertyForAnyConfig(new[] { targetGuid }, name);

        // The first configuration that has the setting; a list's values joined with spaces.
        public string GetBuildPropertyForAnyConfig(IEnumerable<string> targetGuids, string name)
        {
            var values = Settings(targetGuids).Select(s => Values(s, name)).FirstOrDefault(v => v != null);
            return values == null ? null : string.Join(" ", values);
        }

        public IEnumerable<string> BuildConfigNames() => Configs(m_ProjectGuid).Select(c => Obj(c).Str("name")).ToList();

        public string BuildConfigByName(string targetGuid, string name) => Configs(targetGuid).FirstOrDefault(c => Obj(c).Str("name") == name);

        public void SetBuildPropertyForConfig(string configGuid, string name, string value)
        {
            Obj(configGuid).Sub("buildSettings")[name] = new NSString(value);
        }

        // attributes.TargetAttributes of the project object, for each of the three build targets.
        public void SetTargetAttributes(string key, string value)
        {
            var attributes = Project.Sub("attributes").Sub("TargetAttributes");
            foreach (var target in new[] { GetUnityMainTargetGuid(), GetUnityFrameworkTargetGuid(), TargetGuidByName(GetUnityTestTargetName()) })
                attributes.Sub(target)[key] = new NSString(value);
        }

        public string AddCopyFilesBuildPhase(string targetGuid, string name, string dstPath, string subfolderSpec)
        {
            var phase = PhaseByName(targetGuid, "PBXCopyFilesBuildPhase", name);
            if (phase == null)
            {
                phase = AddObject("PBXCopyFilesBuildPhase:" + targetGuid + ":" + name, NSExt.Make("isa", "PBXCopyFilesBuildPhase",
                    "buildActionMask", "2147483647", "dstPath", dstPath, "dstSubfolderSpec", subfolderSpec, "files", new NSArray(),
                    "name", name, "runOnlyForDeploymentPostprocessing", "0"));
                Obj(targetGuid).Arr("buildPhases").Add(new NSString(phase));
            }
            return phase;
        }

        public PBXBuildFileData FindFrameworkByFileGuid(PBXCopyFilesBuildPhaseData phase, string fileGuid) =>
            phase.files.Select(BuildFilesGet).FirstOrDefault(b => b != null && b.fileRef == fileGuid);

        // Puts the build file among the project's objects (a phase takes it through its files); a taken GUID is replaced.
        public void BuildFilesAdd(string targetGuid, PBXBuildFileData buildFile)
        {
            if (m_Objects.ContainsKey(buildFile.guid))
                buildFile.guid = AddObject("PBXBuildFile:" + targetGuid + ":" + buildFile.fileRef, buildFile.m_Dict);
            else
                m_Objects[buildFile.guid] = buildFile.m_Dict;
        }

        public PBXObjectData ShellScriptByName(string targetGuid, string name)
        {
            var phase = PhaseByName(targetGuid, "PBXShellScriptBuildPhase", name);
            return phase == null ? null : new PBXObjectData(phase, Obj(phase));
        }

        public void AddShellScriptBuildPhase(string targetGuid, string name, string shellPath, string shellScript, List<string> inputPaths)
        {
            InsertShellScript(-1, targetGuid, name, shellPath, shellScript, inputPaths);
        }

        public void InsertShellScriptBuildPhase(int index, string targetGuid, string name, string shellPath, string shellScript)
        {
            InsertShellScript(index, targetGuid, name, shellPath, shellScript, new List<string>());
        }

        void InsertShellScript(int index, string targetGuid, string name, string shellPath, string shellScript, List<string> inputPaths)
        {
            var phase = AddObject("PBXShellScriptBuildPhase:" + targetGuid + ":" + name, NSExt.Make("isa", "PBXShellScriptBuildPhase",
                "buildActionMask", "2147483647", "files", new NSArray(), "inputPaths", inputPaths, "name", name, "outputPaths", new NSArray(),
                "runOnlyForDeploymentPostprocessing", "0", "shellPath", shellPath, "shellScript", shellScript));
            var phases = Obj(targetGuid).Arr("buildPhases");
            phases.Insert(index < 0 ? phases.Count : index, new NSString(phase));
        }
    }
}
