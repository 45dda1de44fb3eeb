/*
 * Stops the product's service and reports a successful scatter removal to the shared state,
 * ignoring blank product IDs.
 */
namespace App;

/// <summary>
/// 移除成功後停止該產品的服務並通知共用狀態。
/// </summary>
internal static class ScatterSuccessNotifier
{
    public static void NotifySuccess(string productId)
    {
        if (string.IsNullOrWhiteSpace(productId))
        {
            return;
        }

        WebStartLauncher.StopServiceFor(productId);
        SharedState.Current()?.NotifyScatterRemoveSuccess(productId);
    }
}
