/*
 * Checks how DisplaySettings turns a DeviceInfo into render and effects decisions, and how
 * DeviceInfo.Checks rates each part. Pc builds a device that passes every check, and each case
 * changes one value. An explicit Render or Effects choice overrides the automatic result, and
 * choosing Cpu rendering also reduces effects. Check levels are 0 on the default device, with 1
 * and 2 for weaker values.
 */
using VelveNia;

namespace Jalvizo.Tests;

public class DisplayTests
{
    static readonly GpuInfo Intel = new("Intel UHD Graphics 620", "Intel", 1L << 30, "31.0", "2024-05-01");
    /// <summary>
    /// This adapter has no dedicated memory and is the case treated as driverless. Even on a tier-2
    /// device it forces software rendering and a level-2 graphics check.
    /// </summary>
    static readonly GpuInfo Basic = new("Microsoft Basic Display Adapter", "Microsoft", 0, "10.0", "2006-06-21");
    static readonly MonitorInfo FullHd = new("Display 1", 1920, 1080, 60, 1, true);

    /// <summary>
    /// Defaults are tier 2, 16 GB, 8 threads, the Intel GPU and one 1080p screen, so changing one
    /// argument isolates the rule under test.
    /// </summary>
    static DeviceInfo Pc(int tier = 2, double ramGb = 16, int threads = 8, bool remote = false, GpuInfo? gpu = null,
        MonitorInfo? monitor = null) => new()
    {
        RenderTier = tier, RamGb = ramGb, Threads = threads, RemoteSession = remote,
        Gpus = [gpu ?? Intel], Monitors = [monitor ?? FullHd]
    };

    [Fact]
    public void Software_rendering_on_a_weak_or_driverless_GPU_unless_the_staff_chose()
    {
        var auto = new DisplaySettings();

        Assert.False(auto.UseSoftware(Pc()));
        Assert.True(auto.UseSoftware(Pc(tier: 0)));
        Assert.True(auto.UseSoftware(Pc(gpu: Basic)));
        Assert.True(new DisplaySettings { Render = RenderChoice.Cpu }.UseSoftware(Pc()));
        // An explicit Gpu choice wins even on tier 0, so the automatic rule applies only while
        // Render is left at Auto.
        Assert.False(new DisplaySettings { Render = RenderChoice.Gpu }.UseSoftware(Pc(tier: 0)));
    }

    [Fact]
    public void Effects_are_reduced_on_modest_hardware_and_remote_sessions_unless_the_staff_chose()
    {
        var auto = new DisplaySettings();

        Assert.False(auto.ReducedEffects(Pc()));
        Assert.True(auto.ReducedEffects(Pc(tier: 1)));
        Assert.True(auto.ReducedEffects(Pc(ramGb: 4)));
        Assert.True(auto.ReducedEffects(Pc(threads: 2)));
        Assert.True(auto.ReducedEffects(Pc(remote: true)));
        Assert.True(new DisplaySettings { Render = RenderChoice.Cpu }.ReducedEffects(Pc()));
        // An explicit Effects choice is followed in both directions, even against what the
        // hardware suggests.
        Assert.False(new DisplaySettings { Effects = EffectsChoice.Full }.ReducedEffects(Pc(tier: 0)));
        Assert.True(new DisplaySettings { Effects = EffectsChoice.Reduced }.ReducedEffects(Pc()));
    }

    [Fact]
    public void Recommendation_draws_on_the_CPU_only_where_the_GPU_cannot()
    {
        // Tier 1 reduces effects but not rendering, so the recommendation stays Auto. Tier 0 and
        // the basic adapter both move it to Cpu.
        Assert.Equal(RenderChoice.Auto, DisplaySettings.Recommend(Pc(tier: 1)).Render);
        Assert.Equal(RenderChoice.Cpu, DisplaySettings.Recommend(Pc(tier: 0)).Render);
        Assert.Equal(RenderChoice.Cpu, DisplaySettings.Recommend(Pc(gpu: Basic)).Render);
    }

    [Fact]
    public void Checks_rate_each_part_against_the_minimum_and_the_recommended()
    {
        // Single throws unless exactly one check has this name, so the item names are part of what
        // is tested.
        int Level(DeviceInfo d, string item) => d.Checks().Single(c => c.Item == item).Level;

        Assert.All(Pc().Checks(), c => Assert.Equal(0, c.Level));
        Assert.Equal((1, 2), (Level(Pc(threads: 2), "Processor"), Level(Pc(threads: 1), "Processor")));
        Assert.Equal((1, 2), (Level(Pc(ramGb: 6), "Memory"), Level(Pc(ramGb: 3.5), "Memory")));
        Assert.Equal((1, 2, 2), (Level(Pc(tier: 1), "Graphics"), Level(Pc(tier: 0), "Graphics"), Level(Pc(gpu: Basic), "Graphics")));
        // 1920 x 1080 at 150% leaves 1280 x 720 to lay out; at 200%, 960 x 540.
        Assert.Equal(1, Level(Pc(monitor: FullHd with { Scale = 1.5 }), "Main screen"));
        Assert.Equal(2, Level(Pc(monitor: FullHd with { Scale = 2 }), "Main screen"));
        // With no monitors at all, the main screen is rated 2, the same as a screen left too small
        // to lay out.
        Assert.Equal(2, Level(new DeviceInfo { RenderTier = 2, RamGb = 16, Threads = 8, Gpus = [Intel] }, "Main screen"));
    }
}
