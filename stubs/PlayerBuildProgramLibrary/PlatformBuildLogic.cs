// Stand-in for the host's il2cpp platform build logic types; empty, they only type an override.
namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class PlatformBuildLogic
    {
    }

    public class EnvironmentData
    {
    }
}
