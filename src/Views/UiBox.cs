/*
 * Wraps MessageBox.Show so every caller has one entry point: a given owner is used only while it
 * is visible, otherwise an ownerless box appears, and any exception becomes MessageBoxResult.None.
 */
using System.Windows;

namespace KeyMouseMapper.Views;

/// <summary>统一的消息框入口：有可见的所有者窗口就挂在它上面，没有也照样弹出；从不抛异常。</summary>
public static class UiBox
{
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        => Show(null, text, caption, button, image);

    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        try
        {
            return owner != null && owner.IsVisible
                ? MessageBox.Show(owner, text, caption, button, image)
                : MessageBox.Show(text, caption, button, image);
        }
        catch { return MessageBoxResult.None; }
    }
}
