namespace VelveNia;

/// <summary>How much effort the till spends on drawing itself.</summary>
public enum EffectsChoice { Auto, Full, Reduced }

/// <summary>
/// Aspect ratio of the till's screen.
/// </summary>
public enum ScreenShape
{
    /// <summary>
    /// Auto is the zero value, so an unset ScreenShape means Auto.
    /// </summary>
    Auto,
    Wide16x9,
    Wide16x10,
    Classic4x3,
    Classic5x4,
    Ultrawide21x9
}

/// <summary>Which GPU the till should render on.</summary>
public enum GpuPreference
{
    /// <summary>Leave the choice to Windows — no forced GPU preference.</summary>
    Windows,
    PowerSaving,
    HighPerformance
}

/// <summary>How the window is drawn.</summary>
public enum RenderChoice { Auto, Gpu, Cpu }
