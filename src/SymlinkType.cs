/// <summary>
/// How an included file reaches the exported project when sources are symlinked: copied (None), as
/// a symbolic link in the output (Symlink), or referenced in place by the Xcode project without a
/// file in the output (XcodeReference).
/// </summary>
public enum SymlinkType
{
    None,
    Symlink,
    XcodeReference,
}
