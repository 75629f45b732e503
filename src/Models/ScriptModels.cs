namespace KeyMouseMapper.Models;

/// <summary>组件类型枚举（值与 C ABI 一致，SPEC §11.5）。</summary>
public enum ComponentType
{
    /// <summary>
    /// Values must stay equal to WmComponentType and the native ABI; renumbering changes the
    /// meaning of stored ints.
    /// </summary>
    Tap         = 0,
    Joystick    = 1,
    View        = 2,
    Fire        = 3,
    Aim         = 4,
    Skill       = 5,
    Macro       = 6,
    Wheel       = 7,
    ModeSwitch  = 8,
    SwitchPattern = 9,
}

/// <summary>触发模式（WmComponent.triggerMode，SPEC §11.5）。</summary>
public enum TriggerMode
{
    /// <summary>
    /// Mirrors WmTriggerMode value for value.
    /// </summary>
    PressHold   = 0,
    ReleaseTap  = 1,
    LongPress   = 2,
    DoubleTap   = 3,
    Repeat      = 4,
}

/// <summary>鼠标输入通路模式（SPEC §7.6）。</summary>
public enum MouseMode
{
    /// <summary>
    /// Mirrors WmMouseMode; keep both in step.
    /// </summary>
    Auto = 0,   // 能 Raw 就 Raw，否则自动降级 Hook
    Raw  = 1,   // 仅 Raw
    Hook = 2,   // 纯 Hook
}

/// <summary>指针 / 视角模式（SPEC §7.6）。</summary>
public enum PointerMode
{
    View    = 0,   // 转动视角
    Pointer = 1,   // 控制系统指针（菜单滑动）
}

/// <summary>宏动作指令模板（SPEC §11.5）。</summary>
public enum MacroOp
{
    Tap        = 0,
    Down       = 1,
    Up         = 2,
    Wait       = 3,
    Swipe      = 4,
    Recoil     = 5,
    ResetView  = 6,
    ResetStick = 7,
    Stick      = 8,
}
