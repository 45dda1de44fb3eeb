/*
 * Carries one removal request's options to ScatterUninstallFlow: the product ID, quiet and
 * confirmation flags, the owner window for dialogs, and a completion callback. Confirmation starts
 * on and quiet starts off, so a new request prompts unless changed.
 */
using System;
using System.Windows;
using Localization;

namespace App;

/// <summary>
/// 單筆移除請求：指定產品、是否靜默、是否需要確認，以及對話框擁有者與完成後回呼。
/// </summary>
internal sealed class LaunchRequest
{
    private bool _quiet;
    private bool _confirmRemoval = true;
    private Window? _ownerWindow;
    private Action? _callback;

    /// <summary>
    /// ProductId is init-only, so it is fixed once the request is built; the flow trims it before
    /// use.
    /// </summary>
    public string ProductId { get; init; } = StringTable.LocalizedText18();

    public bool IsQuiet()
    {
        return _quiet;
    }

    public void SetQuiet(bool value)
    {
        _quiet = value;
    }

    public bool IsConfirmRemoval()
    {
        return _confirmRemoval;
    }

    public void SetConfirmRemoval(bool value)
    {
        _confirmRemoval = value;
    }

    public Window? GetOwnerWindow()
    {
        return _ownerWindow;
    }

    public void SetOwnerWindow(Window? window)
    {
        _ownerWindow = window;
    }

    public Action? GetCallback()
    {
        return _callback;
    }

    public void SetCallback(Action? callback)
    {
        _callback = callback;
    }
}
