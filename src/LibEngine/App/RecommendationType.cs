/*
 * Four recommendation kinds; None is first, so it is the default value.
 */
namespace MelsaRa.AppBuster.LibEngine.App
{
    public enum RecommendationType
    {
        None,
        Optional,
        Remove,
        Used
    }
}
