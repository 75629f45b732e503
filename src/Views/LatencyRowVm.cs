/*
 * Holds one bound row of latency figures: a fixed name, label and hint, the max and
 * 95th-percentile values in microseconds, a pending flag and a scale. Each setter returns early
 * when the value is unchanged, so PropertyChanged fires only on real changes. MaxText and P95Text
 * are derived, so the setters they depend on also raise change events for them.
 */
using System.ComponentModel;
using System.Globalization;

namespace KeyMouseMapper.Views;

public sealed class LatencyRowVm : INotifyPropertyChanged
{
    public string Name { get; }
    public string Label { get; }
    public string Hint { get; }

    private uint _max;
    private uint _p95;
    private bool _pending;
    private uint _scale = 1;

    public LatencyRowVm(string name, string label, string hint)
    {
        Name = name;
        Label = label;
        Hint = hint;
    }

    public uint MaxUs
    {
        get => _max;
        set { if (_max == value) return; _max = value; Raise(nameof(MaxUs)); Raise(nameof(MaxText)); }
    }

    public uint P95Us
    {
        get => _p95;
        set { if (_p95 == value) return; _p95 = value; Raise(nameof(P95Us)); Raise(nameof(P95Text)); }
    }

    public uint Scale
    {
        get => _scale;
        set { if (_scale == value) return; _scale = value; Raise(nameof(Scale)); }
    }

    public bool Pending
    {
        get => _pending;
        set { if (_pending == value) return; _pending = value; Raise(nameof(Pending)); Raise(nameof(MaxText)); Raise(nameof(P95Text)); }
    }

    /// <summary>
    /// While Pending is true both texts show a dash instead of the value. Otherwise 1234 becomes
    /// "1234 μs", and invariant culture keeps the digits independent of the user's locale.
    /// </summary>
    public string MaxText => _pending ? "—" : _max.ToString(CultureInfo.InvariantCulture) + " μs";
    public string P95Text => _pending ? "—" : _p95.ToString(CultureInfo.InvariantCulture) + " μs";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
