namespace ISOCraft.Android.Utils
{
    public static class Config
    {
        public static readonly bool EnableAds = true;
        public static readonly bool EnableAdsTest = true;
        // The production ad unit id is not in the sources.
        public const string AdUnitId = "";
        // Google's public test banner unit.
        public const string AdUnitIdTest = "ca-app-pub-3940256099942544/6300978111";
    }
}
