/*
 * Success or failure, sent by member name as result in several metrics.
 */
namespace CalvaVan.Reporter
{
    public enum Result
    {
        Success,
        Error
    }
}
