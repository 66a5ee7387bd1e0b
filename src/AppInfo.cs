namespace AutoBaodeng
{
    /// <summary>
    /// Full repeats Name and Ver as literals and must be edited alongside them.
    /// </summary>
    internal static class AppInfo
    {
        public const string Name = "自动爆灯";
        public const string Ver = "v7.2";
        public const string Full = "自动爆灯 v7.2";
    }
}
