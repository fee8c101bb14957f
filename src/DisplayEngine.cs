using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace VelveNia;

/// <summary>
/// Applies DisplaySettings at startup and on change. Rendering tier is applied
/// at the WPF pipeline-mode level (affects all windows in the process); the
/// graphics toggle (software force / reduced effects) and the GPU preference
/// are applied live. Nothing in this class mutates Theme.Dark — the display
/// settings are orthogonal to the palette.
/// </summary>
public static class DisplayEngine
{
    // Effects the reduced-effects policy knocks off Application resources and
    // re-adds (captured at startup) when disabled — so the toggle never fights
    // whatever defaults the fragment ships.
    private static readonly string[] EffectKeys = ["SoftShadow", "LiftShadow", "CardShadow"];
    private static readonly System.Collections.Generic.Dictionary<string, object> Effects = new();

    public static void Startup()
    {
        var device = DeviceInfo.Current;

        // Smart first boot: if this device has never been configured, seed the
        // recommendation from the measured device once and persist it.
        if (!DisplaySettings.Saved)
        {
            DisplaySettings.Current = DisplaySettings.Recommend(device);
            DisplaySettings.Current.Save();
        }

        Apply(DisplaySettings.Current);
        ApplyGpuPreference(DisplaySettings.Current.Gpu);
    }

    /// <summary>Applies the graphics toggle to every open window.</summary>
    public static void Apply(DisplaySettings s)
    {
        var device = DeviceInfo.Current;
        bool software = s.UseSoftware(device);

        // One switch for the whole process: software renders through the CPU
        // backend; otherwise the default (hardware where available) is used.
        RenderOptions.ProcessRenderMode = software ? RenderMode.SoftwareOnly : RenderMode.Default;

        if (Application.Current is { } app)
        {
            foreach (Window w in app.Windows)
            {
                ApplyWindow(w, software);
            }

            // Reduced effects: drop the drop-shadow/lift effect resources so any
            // element still referencing them draws without the GPU shader; the
            // captured originals restore the full set on toggle.
            var resources = app.Resources;
            bool reduced = s.ReducedEffects(device);
            foreach (var key in EffectKeys)
            {
                // Originals are captured only the first time a key is seen, so a later call made
                // after removal never records the missing state. A key absent on every call is
                // never captured and so is never restored.
                if (!Effects.ContainsKey(key) && resources.Contains(key))
                {
                    Effects[key] = resources[key];
                }

                if (reduced)
                {
                    resources.Remove(key);
                }
                else if (!resources.Contains(key) && Effects.TryGetValue(key, out var original))
                {
                    // Restores only when the key is absent, so a value put back by other code is
                    // not overwritten.
                    resources[key] = original;
                }
            }
        }
    }

    /// <summary>
    /// Per-window composition mode. <see cref="RenderOptions.ProcessRenderMode"/>
    /// doesn't reliably retro-apply to windows that already exist, so live
    /// switching also sets the HWND target directly — no restart needed when
    /// moving between hardware and software rendering.
    /// </summary>
    public static void ApplyWindow(Window w, bool software)
    {
        // A window with no HWND yet yields no HwndSource and is skipped. It relies on
        // ProcessRenderMode instead.
        if (PresentationSource.FromVisual(w) is HwndSource source
            && source.CompositionTarget is { } target)
        {
            target.RenderMode = software ? RenderMode.SoftwareOnly : RenderMode.Default;
        }
    }

    /// <summary>Writes the per-app DirectX GPU preference for releases that
    /// honour it (1 = power saving / iGPU, 2 = high performance / discrete).
    /// Best effort: returns true only when the stored value was changed.</summary>
    public static bool ApplyGpuPreference(GpuPreference p)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                // Without a process path there is no value name to key on.
                return false;
            }

            // The subkey is opened or created. The value name is the full executable path, so the
            // preference follows that exact path.
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\DirectX\UserGpuPreferences");
            var current = key.GetValue(exe) as string;
            var wanted = p switch
            {
                GpuPreference.PowerSaving => "GpuPreference=1;",
                GpuPreference.HighPerformance => "GpuPreference=2;",
                _ => null, // Automatic: remove the override
            };
            // Automatic with no stored value compares null to null and reports no change. A
            // non-string value reads as null and is left in place.
            if (current == wanted)
            {
                return false;
            }

            if (wanted is null)
            {
                // Passing false means a value that is already missing does not throw.
                key.DeleteValue(exe, false);
            }
            else
            {
                key.SetValue(exe, wanted);
            }
            return true;
        }
        catch
        {
            // Any registry failure, such as denied access, is reported as unchanged rather than
            // thrown.
            return false;
        }
    }

    /// <summary>Opens the given target through the shell.</summary>
    public static void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
            /* display settings are a convenience, never fatal */
        }
    }
}
