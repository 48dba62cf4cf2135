/*
 * Holds one file's copy settings (source, destination and project paths, compile flags and
 * inclusion flags), defaults to a symlink, and prints as its link type plus mapping.
 */
using NiceIO;

internal class IncludedFile
{
    public string targetGuid;
    public NPath sourcePath;
    public NPath destinationPath;

    public NPath projectPath;
    public string compileFlags;

    public bool shouldAddToProject = true;
    public bool shouldAddToEmbeddedBinaries = false;
    public bool isPlugin;

    public SymlinkType symlinkType;

    public IncludedFile()
    {
        sourcePath = null;
        destinationPath = null;
        projectPath = null;
        compileFlags = null;

        symlinkType = SymlinkType.Symlink;
    }

    public override string ToString()
    {
        string resultString = "(" + symlinkType.ToString() + ") ";
        // With no source only the destination prints, e.g. "(Symlink) out/a.h"; otherwise
        // "(Symlink) a.h -> out/a.h".
        if (sourcePath == null)
            resultString += string.Format("{0}", destinationPath);
        else
            resultString += string.Format("{0} -> {1}", sourcePath, destinationPath);
        return resultString;
    }
}
