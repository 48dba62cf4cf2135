// Stand-in for the host's feature checks: the features a platform declares, each with the script APIs
// whose use shows that the feature is needed.
namespace PlayerBuildProgramLibrary
{
    public abstract class FeatureChecks
    {
        public abstract Feature[] Features { get; }
    }

    public class Feature
    {
        public string Name;
        public string[] Apis;
    }
}
