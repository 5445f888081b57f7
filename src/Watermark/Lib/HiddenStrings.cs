// Holders of the obfuscator's hidden strings that LicenseRecord, UpdateCheckService and
// WindowPlacement ask for by number. The strings are not decoded here: every call returns an empty
// value (string.Empty for strings), so what hangs on them (the licence file format, the window
// geometry keywords) never matches and the log lines are blank.
internal static class Module1
{
    public static T ao<T>(uint id) => Empty<T>();
    public static T ap<T>(uint id) => Empty<T>();
    public static T aq<T>(uint id) => Empty<T>();
    public static T ar<T>(uint id) => Empty<T>();

    internal static T Empty<T>() => typeof(T) == typeof(string) ? (T) (object) string.Empty : default(T);
}

internal static class ModuleContainer
{
    public static T ao<T>(uint id) => Module1.Empty<T>();
    public static T ap<T>(uint id) => Module1.Empty<T>();
    public static T aq<T>(uint id) => Module1.Empty<T>();
    public static T ar<T>(uint id) => Module1.Empty<T>();
    public static T at<T>(uint id) => Module1.Empty<T>();
}
