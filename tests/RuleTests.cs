/*
 * Unit tests for two static helpers of iOSPlayerBuildProgram.
 */
using Xunit;
using P = iOSPlayerBuildProgram;

public class RuleTests
{
    [Fact]
    public void ReplaceCppMacroRewritesOnlyThatMacrosOneLineDefinitions()
    {
        // A similar name, a multi-line definition, a leading comment and extra spacing after # are
        // the edge cases; the expected result shows that matching lines are rewritten in plain
        // form.
        var lines = new[] { "#define FOO_BAR 0", "#define FOO 0 \\", "/* x */ #define FOO 0", "#  define FOO 0" };
        P.ReplaceCppMacro(lines, "FOO", "1");
        Assert.Equal(new[] { "#define FOO_BAR 0", "#define FOO 0 \\", "#define FOO 1", "#define FOO 1" }, lines);
    }

    [Fact]
    public void PathMatchesFilterTakesWhatIsUnderAStarFolderElseTheExactPath()
    {
        Assert.True(P.PathMatchesFilter("Classes/Native/Bulk/a.cpp", "Classes/Native/*"));
        // A star filter matches only a whole folder, so a sibling folder that merely shares the
        // prefix does not match.
        Assert.False(P.PathMatchesFilter("Classes/NativeX/a.cpp", "Classes/Native/*"));
        Assert.True(P.PathMatchesFilter("Classes/Preprocessor.h", "Classes/Preprocessor.h"));
        Assert.False(P.PathMatchesFilter("Other/Preprocessor.h", "Classes/Preprocessor.h"));
    }
}
