using System.Linq;
using Bee.Core;

public static class Program
{
    /// <summary>
    /// Run from the project folder; args[0] is the settings folder. Sets up the player build and
    /// has the backend build its outputs.
    /// </summary>
    public static void Main(string[] args)
    {
        var program = new iOSPlayerBuildProgram(args);
        Backend.Current.Build(program.SetupPlayerBuild().ToArray());
    }
}
