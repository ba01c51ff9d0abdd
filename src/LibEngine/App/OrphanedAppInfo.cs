namespace MelsaRa.AppBuster.LibEngine.App
{
    public enum OrphanedAppConfidence
    {
        Unknown,
        Low,
        Medium,
        High
    }

    /// <summary>Classification of an orphaned app; its texts are resources named ResourceKeyPrefix + suffix.</summary>
    public class OrphanedAppInfo
    {
        public OrphanedAppConfidence Confidence { get; set; }
        public string ResourceKeyPrefix { get; set; }
        public string OriginalIdentifier { get; set; }
    }
}
