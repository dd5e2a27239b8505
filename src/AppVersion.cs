/// <summary>
/// Holds the application's version number as a compile-time string constant.
/// </summary>
static class AppVersion
{
    public const string Value = "1.4.0";
}
