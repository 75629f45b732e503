/*
 * Exposes WPF attached properties that let XAML hand windows, buttons and check boxes to the
 * shared SkinService.Current instance. Each change callback acts only when the target has the
 * expected type and the new value is true or a non-empty id; setting a property back to false or
 * null does nothing. The click handlers call SkinService when clicked, so they act on whatever
 * skin state exists at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MColor = System.Windows.Media.Color;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Themes;

/// <summary>
/// 给窗口一键接入皮肤渐变刷(Attach)、给按钮一个全局染色开关(Apply)。
///
/// XAML 用法:
/// <Window xmlns:sk="clr-namespace:KeyMouseMapper.Themes" sk:Skin.Attach="True">
///   <Button sk:Skin.Apply="indigo" Content="图规划" />
///   <CheckBox sk:Skin.ToggleTexture="True" Content="启用UI图片" />
///   <Button sk:Skin.PickBackground="True" Content="更换背景图" />
/// </Window>
/// </summary>
public static class Skin
{
    // ---- attached: Attach(Window) ----
    public static readonly DependencyProperty AttachProperty =
        DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(Skin),
            new PropertyMetadata(false, OnAttachChanged));

    public static void SetAttach(DependencyObject d, bool v) => d.SetValue(AttachProperty, v);
    public static bool GetAttach(DependencyObject d) => (bool)d.GetValue(AttachProperty);

    private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attaches on each change to true; the property has to be set on the Window itself, since
        // other elements are ignored.
        if (d is Window w && e.NewValue is true) SkinService.Current.Attach(w);
    }

    // ---- attached: Apply(ChipKey) ----
    public static readonly DependencyProperty ApplyProperty =
        DependencyProperty.RegisterAttached("Apply", typeof(string), typeof(Skin),
            new PropertyMetadata(null, OnApplyChanged));

    public static void SetApply(DependencyObject d, string? v) => d.SetValue(ApplyProperty, v);
    public static string? GetApply(DependencyObject d) => (string?)d.GetValue(ApplyProperty);

    // 保存上一个 handler 的引用,重复绑定时先解绑,避免重复触发。
    private static readonly DependencyProperty ClickHandlerProperty =
        DependencyProperty.RegisterAttached("ClickHandler", typeof(RoutedEventHandler), typeof(Skin));

    private static void OnApplyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button b || e.NewValue is not string id || string.IsNullOrEmpty(id)) return;

        // Tag 为空时同步为 id。
        if (b.Tag is null) b.Tag = id;

        b.Cursor = Cursors.Hand;
        SkinService.Current.RegisterChip(b);

        // 移除上一个 handler
        if (b.GetValue(ClickHandlerProperty) is RoutedEventHandler old)
            b.Click -= old;

        // The lambda captures this id, so a later change to Apply has to replace the handler. The
        // previous one is found through the private ClickHandler property and removed above, which
        // leaves one subscription per button.
        RoutedEventHandler h = (_, _) => SkinService.Current.ApplySkin(id, true);
        b.Click += h;
        b.SetValue(ClickHandlerProperty, h);

        // 让"是否选中"的粗描边立刻生效。
        SkinService.Current.RefreshChipsOnly();
    }

    // ---- attached: ToggleTexture(CheckBox) ----
    public static readonly DependencyProperty ToggleTextureProperty =
        DependencyProperty.RegisterAttached("ToggleTexture", typeof(bool), typeof(Skin),
            new PropertyMetadata(false, OnToggleTextureChanged));

    public static void SetToggleTexture(DependencyObject d, bool v) => d.SetValue(ToggleTextureProperty, v);
    public static bool GetToggleTexture(DependencyObject d) => (bool)d.GetValue(ToggleTextureProperty);

    private static void OnToggleTextureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CheckBox cb || e.NewValue is not true) return;

        // The initial state is set before the handlers are attached, so syncing the box does not
        // call SetTexture back.
        cb.IsChecked = SkinService.Current.TextureEnabled;
        SkinService.Current.RegisterTextureCheck(cb);
        cb.Checked   += (_, _) => SkinService.Current.SetTexture(true);
        cb.Unchecked += (_, _) => SkinService.Current.SetTexture(false);
    }

    // ---- attached: PickBackground(Button) ----
    public static readonly DependencyProperty PickBackgroundProperty =
        DependencyProperty.RegisterAttached("PickBackground", typeof(bool), typeof(Skin),
            new PropertyMetadata(false, OnPickBackgroundChanged));

    public static void SetPickBackground(DependencyObject d, bool v) => d.SetValue(PickBackgroundProperty, v);
    public static bool GetPickBackground(DependencyObject d) => (bool)d.GetValue(PickBackgroundProperty);

    private static void OnPickBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button b || e.NewValue is not true) return;
        b.Cursor = Cursors.Hand;
        // The owning window is looked up at click time, so the button may get this property before
        // it is placed in a window; GetWindow returns null if it never is.
        b.Click += (_, _) => SkinService.Current.PickBackground(Window.GetWindow(b));
    }

    // ---- attached: ClearBackground(Button) ----
    public static readonly DependencyProperty ClearBackgroundProperty =
        DependencyProperty.RegisterAttached("ClearBackground", typeof(bool), typeof(Skin),
            new PropertyMetadata(false, OnClearBackgroundChanged));

    public static void SetClearBackground(DependencyObject d, bool v) => d.SetValue(ClearBackgroundProperty, v);
    public static bool GetClearBackground(DependencyObject d) => (bool)d.GetValue(ClearBackgroundProperty);

    private static void OnClearBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button b || e.NewValue is not true) return;
        b.Cursor = Cursors.Hand;
        // Calls the shared service directly, without passing a window.
        b.Click += (_, _) => SkinService.Current.ClearBackground();
    }
}
