/*
 * The login flow in use; its member name is sent as LoginFlowMetric's result.
 */
namespace CalvaVan.Reporter
{
    public enum LoginFlow
    {
        IE11,
        WebView2
    }
}
