/*
 * Holds the application's display name, version and their combined title string.
 */
namespace AutoBaodeng
{
    internal static class AppInfo
    {
        public const string Name = "自动爆灯";
        public const string Ver = "v7.2";
        public const string Full = Name + " " + Ver;
    }
}
