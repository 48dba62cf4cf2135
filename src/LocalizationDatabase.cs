/// <summary>
/// Both methods return their argument unchanged, including null, so text passes through
/// untranslated.
/// </summary>
class LocalizationDatabase
{
    public static string MarkForTranslation(string value) => value;

    public static string GetLocalizedString(string value) => value;

}
