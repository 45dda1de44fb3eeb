/*
 * Sends removal log messages to a delegate the host assigns; by default they are discarded.
 */
namespace DORROLIX.Shared.ScatterRemove;

/// <summary>移除流程的記錄輸出；預設不輸出任何內容。</summary>
public static class ScatterRemoveLog
{
    public static Action<string> Write { get; set; } = _ => { };
}
