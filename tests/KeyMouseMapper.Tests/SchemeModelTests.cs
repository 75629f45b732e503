/*
 * Exercises SchemeModel's self-repair routines and the viewport mapping that turn a loaded or
 * edited scheme into a consistent one. Each test builds a SchemeModel in memory with deliberate
 * defects, runs one routine (NormalizeDynRecoil, NormalizeUniqueSingletons, FromJson or
 * ViewportTransform.ApplyToScheme) and checks the repaired fields. The normalizers return a log
 * when they change something and null when there is nothing to fix, so calling one a second time
 * shows the first pass left nothing behind.
 */
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;
using Xunit;

namespace KeyMouseMapper.Tests;

public class SchemeModelTests
{
    [Fact]
    public void NormalizeDynRecoil_FixesIdsAndDanglingActive()
    {
        var a = new DynRecoilConfig { Id = "same", Name = "A" };
        var b = new DynRecoilConfig { Id = "same", Name = "B" };
        var c = new DynRecoilConfig { Id = " ", Name = "C" };
        // The null entry, the repeated "same" id, the blank id and an active id that matches no
        // entry give the normalizer four separate faults to repair in one pass.
        var s = new SchemeModel { DynRecoils = { a, null!, b, c }, DynRecoilActiveId = "gone" };

        var log = s.NormalizeDynRecoil();

        Assert.NotNull(log);
        // The null entry is dropped, the first holder of a duplicate id keeps it, the later one
        // gets a fresh id and the blank id is replaced by a 32-character one.
        Assert.Equal(3, s.DynRecoils.Count);
        Assert.Equal("same", a.Id);
        Assert.NotEqual("same", b.Id);
        Assert.Equal(32, c.Id.Length);
        Assert.Equal("", s.DynRecoilActiveId);
        Assert.Null(s.ActiveDynConfig);

        s.DynRecoilActiveId = b.Id;
        // With every id unique and the active id pointing at b, a second pass finds nothing to
        // change and returns null.
        Assert.Null(s.NormalizeDynRecoil());
        Assert.Same(b, s.ActiveDynConfig);
        Assert.Contains("ActiveName=B", s.DynStateDigest());
    }

    [Fact]
    public void NormalizeUniqueSingletons_KeepsTheFirstFireAndAim()
    {
        var s = new SchemeModel
        {
            Components =
            {
                new ComponentModel { Type = ComponentType.Fire, Name = "后开火", Index = 3 },
                new ComponentModel { Type = ComponentType.Fire, Name = "先开火", Index = 1 },
                new ComponentModel { Type = ComponentType.Aim, Name = "瞄准", Index = 2 },
                new ComponentModel { Type = ComponentType.Fire, Name = "停用的", Index = 0, Enabled = false },
            },
        };

        // The enabled Fire with the lowest Index (1, listed second) is kept over the one listed
        // first; the disabled Fire at Index 0 does not count, and the lone Aim stays enabled.
        var log = s.NormalizeUniqueSingletons();

        Assert.Contains("保留「先开火」", log);
        Assert.False(s.Components[0].Enabled);
        Assert.True(s.Components[1].Enabled);
        Assert.True(s.Components[2].Enabled);
        Assert.Null(s.NormalizeUniqueSingletons());
    }

    [Fact]
    public void FromJson_NormalisesComponentsAndIndexes()
    {
        // The Replace relies on ToJson writing a space after the colon; it turns the empty
        // MacroActs lists into nulls so that FromJson has to rebuild them.
        var json = new SchemeModel
        {
            Components =
            {
                new ComponentModel { Type = ComponentType.View, Shape = 2, Index = 7, WheelPointMode = 3 },
                new ComponentModel { Type = ComponentType.Joystick, WheelMode = 0, Index = 7 },
            },
        }.ToJson().Replace("\"MacroActs\": []", "\"MacroActs\": null");

        var m = SchemeModel.FromJson(json);

        Assert.Equal(0, m.Components[0].Shape);
        Assert.Equal(0, m.Components[0].WheelPointMode);
        Assert.Equal(1, m.Components[1].WheelMode);
        // Both components arrived with Index 7, so FromJson renumbers them 0, 1 in list order.
        Assert.Equal(new[] { 0, 1 }, m.Components.Select(c => c.Index));
        Assert.All(m.Components, c => Assert.NotNull(c.MacroActs));
        Assert.Throws<System.IO.InvalidDataException>(() => SchemeModel.FromJson("null"));
    }

    [Fact]
    public void ApplyToScheme_MapsCoordinatesIntoTheCaptureFrame()
    {
        var s = new SchemeModel
        {
            RefWidth = 2400, RefHeight = 1080, CaptureFrameW = 1920, CaptureFrameH = 1080, CaptureParamEnabled = true,
            Components =
            {
                new ComponentModel { X = 0.5f, Y = 0.5f, W = 0.1f, H = 0.1f },
                new ComponentModel { X = 0f, Y = 0f, W = 0.1f, H = 0.1f },
            },
        };

        ViewportTransform.ApplyToScheme(s);

        // 2400×1080 fits 1920×1080 at scale 0.8, leaving 108 px bars above and below.
        Assert.Equal(0.5f, s.Components[0].X, 4);
        Assert.Equal(0.5f, s.Components[0].Y, 4);
        Assert.Equal(0.1f, s.Components[0].W, 4);
        // Worked: H 0.1 of the 864 px content height is 86.4 px, which is 0.08 of 1080, while X
        // and W stay unchanged because the content fills the full 1920 px width.
        Assert.Equal(0.08f, s.Components[0].H, 4);
        Assert.Equal(0f, s.Components[1].X, 4);
        // Y 0 lands at the bottom edge of the top bar: 108 / 1080 = 0.1.
        Assert.Equal(0.1f, s.Components[1].Y, 4);

        // Without CaptureParamEnabled set, ApplyToScheme leaves the stored coordinates exactly as
        // they were.
        var off = new SchemeModel { RefWidth = 2400, RefHeight = 1080, Components = { new ComponentModel { X = 0.3f } } };
        ViewportTransform.ApplyToScheme(off);
        Assert.Equal(0.3f, off.Components[0].X);
    }
}
