namespace KeyMouseMapper.Services;

internal static class EngineName
{
    /// <summary>
    /// A const so it can be used in DllImport attributes; must match the engine library's file
    /// name.
    /// </summary>
    public const string DllName = "qmp_f861b137";
}
