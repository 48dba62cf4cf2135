// Stand-in for the host's Xcode plist API: PlistDocument and its elements, read from and written to XML
// property lists through plist-cil.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode
{
    public class PlistDocument
    {
        public PlistElementDict root = new PlistElementDict();

        public void ReadFromFile(string path)
        {
            ReadFromString(File.ReadAllText(path));
        }

        public void ReadFromString(string text)
        {
            root = (PlistElementDict)PlistElement.FromNS(XmlPropertyListParser.ParseString(text));
        }

        public string WriteToString()
        {
            return root.ToNS().ToXmlPropertyList();
        }
    }

    public abstract class PlistElement
    {
        internal abstract NSObject ToNS();

        internal static PlistElement FromNS(NSObject obj)
        {
            switch (obj)
            {
                case NSDictionary d:
                    var dict = new PlistElementDict();
                    foreach (var kv in d)
                        dict.values[kv.Key] = FromNS(kv.Value);
                    return dict;
                case NSArray a:
                    var array = new PlistElementArray();
                    array.values.AddRange(a.Select(FromNS));
                    return array;
                case NSString s:
                    return new PlistElementString(s.Content);
                case NSNumber n when n.isBoolean():
                    return new PlistElementBoolean(n.ToBool());
                case NSNumber n when n.isInteger():
                    return new PlistElementInteger(n.ToLong());
                // In this stub, reals and dates become an internal element that callers cannot
                // read, unlike Unity, which gives PlistElementReal and PlistElementDate.
                default:
                    // reals, dates, <data> and other kinds are passed through unchanged
                    return new PlistElementOther(obj);
            }
        }
    }

    public class PlistElementDict : PlistElement
    {
        public IDictionary<string, PlistElement> values = new OrderedDictionary<string, PlistElement>();

        public PlistElement this[string key]
        {
            get { return values.TryGetValue(key, out var value) ? value : null; }
            set { values[key] = value; }
        }

        public void SetString(string key, string val) { values[key] = new PlistElementString(val); }
        public void SetBoolean(string key, bool val) { values[key] = new PlistElementBoolean(val); }
        public void SetInteger(string key, long val) { values[key] = new PlistElementInteger(val); }

        public PlistElementArray CreateArray(string key)
        {
            var array = new PlistElementArray();
            values[key] = array;
            return array;
        }

        public PlistElementDict CreateDict(string key)
        {
            var dict = new PlistElementDict();
            values[key] = dict;
            return dict;
        }

        internal override NSObject ToNS()
        {
            var dict = new NSDictionary();
            foreach (var kv in values)
                dict.Add(kv.Key, kv.Value.ToNS());
            return dict;
        }
    }

    public class PlistElementArray : PlistElement
    {
        public List<PlistElement> values = new List<PlistElement>();

        public void AddString(string val) { values.Add(new PlistElementString(val)); }

        public PlistElementDict AddDict()
        {
            var dict = new PlistElementDict();
            values.Add(dict);
            return dict;
        }

        internal override NSObject ToNS() { return new NSArray(values.Select(v => v.ToNS()).ToArray()); }
    }

    public class PlistElementString : PlistElement
    {
        public string value;
        public PlistElementString(string v) { value = v; }
        internal override NSObject ToNS() { return new NSString(value); }
    }

    public class PlistElementBoolean : PlistElement
    {
        public bool value;
        public PlistElementBoolean(bool v) { value = v; }
        internal override NSObject ToNS() { return new NSNumber(value); }
    }

    public class PlistElementInteger : PlistElement
    {
        public long value;
        public PlistElementInteger(long v) { value = v; }
        internal override NSObject ToNS() { return new NSNumber(value); }
    }

    class PlistElementOther : PlistElement
    {
        readonly NSObject m_Value;
        public PlistElementOther(NSObject v) { m_Value = v; }
        internal override NSObject ToNS() { return m_Value; }
    }
}
