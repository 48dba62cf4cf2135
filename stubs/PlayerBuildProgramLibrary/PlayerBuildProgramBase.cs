// Stand-in for the host's base build program that every platform's build program derives from: reads the
// settings, copies the staged data and plugins, and stands in for the managed linker and the il2cpp step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Bee.Core;
using Bee.Serialization;
using Bee.Tools;
using BeeBuildProgramCommon.Data;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary
{
    public abstract class PlayerBuildProgramBase
    {
        public class Context
        {
            public ObjectsFromDisk InputData;
        }

        protected Context m_Context;
        protected List<string> m_FeaturesCheckedList = new List<string>();

        protected PlayerBuildProgramBase(string[] args)
        {
            Backend.Current = new Backend();
            m_Context = new Context { InputData = new ObjectsFromDisk(args[0]) };
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<ConfigurationData>();
            // The editor hands its source code path on as an absolute path.
            EditorConfig.UnitySourceCodePath = Path.GetFullPath(EditorConfig.UnitySourceCodePath);
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected ConfigurationData EditorConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath PlatformBuildTargetDir => PlayerBuildConfig.PlayerPackage;
        protected NPath m_Artifacts => $"Library/Bee/artifacts/{ArtifactsSubFolderName}";
        protected NPath LinkerToEditorData => m_Artifacts.Combine("LinkerToEditorData.json");
        protected string GameAssemblyName => "GameAssembly";

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string StreamingAssetsFolderName { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract string Il2CppPlatformName { get; }
        protected abstract string LinkerArchitecture { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract bool SupportsEngineStripping { get; }
        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract string[] AdditionalCppFilesForIl2Cpp { get; }
        protected abstract FeatureChecks FeatureChecks { get; }
        protected abstract string[] GetPlatformLinkXmls();

        public static void EmitWarning(string message) => Console.WriteLine("Warning: " + message);

        // Eager, so m_FeaturesCheckedList is filled when this returns.
        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var outputs = FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir, $"{PlayerBuildConfig.StagingArea}/Data").ToList();
            foreach (var plugin in PlayerBuildConfig.Plugins)
                outputs.AddRange(SetupCopyPlugin(plugin.AssetPath, PlayerPluginsDir.Combine(((NPath)plugin.AssetPath).FileName), plugin));
            SetupLinker();
            return outputs.ToArray();
        }

        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin)
        {
            return new[] { CopyTool.Instance().Setup(pluginDest, pluginPath) };
        }

        // Linker stand-in: a feature is used when one of its APIs' names occurs in a managed assembly.
        private void SetupLinker()
        {
            var assemblies = ((NPath)$"{PlayerBuildConfig.StagingArea}/Data/Managed").FilesIfExists("*.dll", false)
                .Select(dll => File.ReadAllText(dll.ToString(), Encoding.Latin1)).ToArray();
            foreach (var feature in FeatureChecks.Features)
            {
                if (feature.Apis.Any(api => assemblies.Any(text => text.Contains(api))))
                    m_FeaturesCheckedList.Add(feature.Name);
            }
            TextFile.Setup(LinkerToEditorData, JsonSerializer.Serialize(m_FeaturesCheckedList));
        }

        // il2cpp stand-in: converts nothing, hands on what {StagingArea}/il2cppOutput holds.
        protected Il2CppSetup SetupIl2Cpp(string name)
        {
            NPath output = $"{PlayerBuildConfig.StagingArea}/il2cppOutput";
            NPath data = output.Combine("Data");
            return new Il2CppSetup
            {
                ConversionResult = new Il2CppConversionResult
                {
                    GeneratedCode = new GeneratedCode { Sources = new FileSet { Files = output.Files().Where(f => f.HasExtension("cpp", "h")).ToArray() } },
                    MetadataFiles = data.DirectoryExists() ? new FileSet { Files = data.Files(true).ToArray() } : null,
                },
            };
        }
    }

    public class Il2CppSetup
    {
        public Il2CppConversionResult ConversionResult;
    }

    public class Il2CppConversionResult
    {
        public GeneratedCode GeneratedCode;
        public FileSet MetadataFiles;
    }

    public class GeneratedCode
    {
        public FileSet Sources;
    }

    public class FileSet
    {
        public NPath[] Files;

        public IEnumerable<NPath> ForAny() => Files;
    }
}
