// Stand-in for the host's Xcode project API, its PBX part: typed views over the objects of a project.pbxproj
// (each reads and writes through to the object's plist-cil dictionary), GUIDList and the GUID generator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode.PBX
{
    public enum PBXSourceTree { Absolute, Group, Build, Developer, Sdk, Source }

    public static class PBXGUID
    {
        static Func<string, string> s_Generator = DefaultGuidGenerator;

        public static void SetGuidGenerator(Func<string, string> generator)
        {
            s_Generator = generator;
        }

        // 24 random upper-case hex digits.
        public static string DefaultGuidGenerator(string name)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        }

        internal static string Generate(string name) => s_Generator(name);
    }

    public class PBXObjectData
    {
        public string guid;
        internal readonly NSDictionary m_Dict;

        internal PBXObjectData(string guid, NSDictionary dict)
        {
            this.guid = guid;
            m_Dict = dict;
        }
    }

    public class PBXGroupData : PBXObjectData
    {
        internal PBXGroupData(string guid, NSDictionary dict) : base(guid, dict) { }

        public string name => m_Dict.Str("name");
        public string path => m_Dict.Str("path");

        public GUIDList children
        {
            get { return new GUIDList(m_Dict.Arr("children")); }
            set { m_Dict["children"] = value.m_Array; }
        }
    }

    public class PBXFileReferenceData : PBXObjectData
    {
        internal PBXFileReferenceData(string guid, NSDictionary dict) : base(guid, dict) { }

        public string name => m_Dict.Str("name");
        public string path => m_Dict.Str("path");
    }

    public class PBXCopyFilesBuildPhaseData : PBXObjectData
    {
        internal PBXCopyFilesBuildPhaseData(string guid, NSDictionary dict) : base(guid, dict) { }

        public GUIDList files => new GUIDList(m_Dict.Arr("files"));
    }

    public class PBXBuildFileData : PBXObjectData
    {
        internal PBXBuildFileData(string guid, NSDictionary dict) : base(guid, dict) { }

        public string fileRef => m_Dict.Str("fileRef");

        // The GUID is provisional: PBXProject.BuildFilesAdd gives another one if it is taken.
        public static PBXBuildFileData CreateFromFile(string fileGuid, bool weak, string compileFlags)
        {
            return Create(PBXGUID.Generate("PBXBuildFile:" + fileGuid), fileGuid, weak, compileFlags);
        }

        internal static PBXBuildFileData Create(string guid, string fileGuid, bool weak, string compileFlags)
        {
            var buildFile = new PBXBuildFileData(guid, NSExt.Make("isa", "PBXBuildFile", "fileRef", fileGuid));
            if (weak)
                buildFile.SetAttribute("Weak", true);
            buildFile.SetCompileFlags(compileFlags);
            return buildFile;
        }

        public void SetCompileFlags(string compileFlags)
        {
            SetSetting("COMPILER_FLAGS", string.IsNullOrEmpty(compileFlags) ? null : new NSString(compileFlags));
        }

        public bool codeSignOnCopy
        {
            get { return Attributes.Contains("CodeSignOnCopy"); }
            set
            {
                SetAttribute("CodeSignOnCopy", value);
                SetAttribute("RemoveHeadersOnCopy", value);
            }
        }

        List<string> Attributes =>
            (m_Dict.ObjectForKey("settings") as NSDictionary)?.ObjectForKey("ATTRIBUTES") is NSArray a ? a.Strings().ToList() : new List<string>();

        void SetAttribute(string attribute, bool on)
        {
            var list = Attributes;
            list.Remove(attribute);
            if (on)
                list.Add(attribute);
            SetSetting("ATTRIBUTES", list.Count > 0 ? list.ToNSArray() : null);
        }

        // settings disappears when it has nothing left.
        void SetSetting(string key, NSObject value)
        {
            var settings = m_Dict.ObjectForKey("settings") as NSDictionary ?? new NSDictionary();
            if (value == null)
                settings.Remove(key);
            else
                settings[key] = value;
            if (settings.Count > 0)
                m_Dict["settings"] = settings;
            else
                m_Dict.Remove("settings");
        }
    }

    // Objects of one kind by GUID, looked up when indexed (so one made after the section was taken is found).
    public class PBXObjectSection<T> where T : PBXObjectData
    {
        readonly Func<string, T> m_Get;

        internal PBXObjectSection(Func<string, T> get)
        {
            m_Get = get;
        }

        public T this[string guid] => m_Get(guid);
    }

    public class GUIDList : IEnumerable<string>
    {
        internal readonly NSArray m_Array;

        internal GUIDList(NSArray array)
        {
            m_Array = array;
        }

        public GUIDList(List<string> list)
        {
            m_Array = list.ToNSArray();
        }

        public void AddGUID(string guid)
        {
            m_Array.Add(new NSString(guid));
        }

        public IEnumerator<string> GetEnumerator() => m_Array.Strings().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal static class NSExt
    {
        internal static string Str(this NSDictionary dict, string key) => (dict.ObjectForKey(key) as NSString)?.Content;

        // The array or dictionary under key, made when missing.
        internal static NSArray Arr(this NSDictionary dict, string key)
        {
            if (!(dict.ObjectForKey(key) is NSArray array))
                dict[key] = array = new NSArray();
            return array;
        }

        internal static NSDictionary Sub(this NSDictionary dict, string key)
        {
            if (!(dict.ObjectForKey(key) is NSDictionary sub))
                dict[key] = sub = new NSDictionary();
            return sub;
        }

        // A snapshot, so the array may change while it is walked.
        internal static List<string> Strings(this NSArray array) => array.Select(o => ((NSString)o).Content).ToList();

        internal static NSArray ToNSArray(this IEnumerable<string> values)
        {
            var array = new NSArray();
            foreach (var value in values)
                array.Add(new NSString(value));
            return array;
        }

        // A dictionary from key, value pairs: a string, a list of strings or a plist object; null values are left out.
        internal static NSDictionary Make(params object[] pairs)
        {
            var dict = new NSDictionary();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                var value = pairs[i + 1];
                if (value != null)
                    dict[(string)pairs[i]] = value as NSObject ?? (value is string s ? new NSString(s) : ((IEnumerable<string>)value).ToNSArray());
            }
            return dict;
        }
    }
}
