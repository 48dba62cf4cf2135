// Stand-in for the host's Xcode scheme API: XcScheme edits the run action (LaunchAction) of an .xcscheme
// file through System.Xml.Linq.
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace UnityEditor.iOS.Xcode
{
    public class XcScheme
    {
        public enum MetalValidation { Disabled, Enabled, Extended }
        public enum FrameCaptureMode { Disabled, Metal }

        XDocument m_Doc;

        public void ReadFromString(string text)
        {
            m_Doc = XDocument.Parse(text);
        }

        public string WriteToString()
        {
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true,
                IndentChars = "   ",
                NewLineOnAttributes = true,
                NewLineChars = "\n",
            };
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, settings))
                m_Doc.Root.WriteTo(writer);
            return (m_Doc.Declaration != null ? m_Doc.Declaration + "\n" : "") + text + "\n";
        }

        public void SetBuildConfiguration(string name)
        {
            LaunchAction.SetAttributeValue("buildConfiguration", name);
        }

        // enableGPUValidationMode: absent = API validation on (the default), "1" = off, "2" = extended.
        public void SetMetalValidationOnRun(MetalValidation mode)
        {
            LaunchAction.SetAttributeValue("enableGPUValidationMode",
                mode == MetalValidation.Enabled ? null : mode == MetalValidation.Disabled ? "1" : "2");
        }

        // enableGPUFrameCaptureMode: absent = chosen automatically, "1" = Metal, "3" = off.
        public void SetFrameCaptureModeOnRun(FrameCaptureMode mode)
        {
            LaunchAction.SetAttributeValue("enableGPUFrameCaptureMode", mode == FrameCaptureMode.Metal ? "1" : "3");
        }

        XElement LaunchAction => m_Doc.Root.Element("LaunchAction");
    }
}
