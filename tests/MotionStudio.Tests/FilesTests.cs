/*
 * Checks the app's file-backed state: the recent projects list, JSON round trips of a project
 * tree, user presets, plugin switches and autosaves. Tests that touch disk sit in the xUnit
 * collection "AppData", so they never run in parallel with each other. Each test opens a
 * TempAppData that is disposed when the test ends.
 */
using System.Text.Json;

namespace MotionStudio.Tests;

/// <summary>Recent projects, project files, user presets, plugin state and autosaves.</summary>
[Collection("AppData")]
public class FilesTests
{
    [Fact]
    public void RecentProjectsKeepsNewestFirstOnceEachBoundedAndRemoves()
    {
        using var data = new TempAppData();
        Assert.Empty(RecentProjects.Load());
        RecentProjects.Add("/p/a.msproj");
        RecentProjects.Add("/p/b.msproj");
        RecentProjects.Add("/p/A.msproj");          // the same file again moves to the top
        // Only two entries remain and the upper-case spelling replaced the first, so the two
        // paths, differing only in case, count as one file.
        Assert.Equal(new[] { "/p/A.msproj", "/p/b.msproj" }, RecentProjects.Load());
        // Adding Max + 3 more pushes every older entry out. The list holds exactly Max entries,
        // with the last one added, number Max + 2, first.
        for (int i = 0; i < RecentProjects.Max + 3; i++) RecentProjects.Add($"/p/{i}.msproj");
        var list = RecentProjects.Load();
        Assert.Equal(RecentProjects.Max, list.Count);
        Assert.Equal($"/p/{RecentProjects.Max + 2}.msproj", list[0]);
        RecentProjects.Remove(list[1]);
        Assert.DoesNotContain(list[1], RecentProjects.Load());
        // Removing one entry drops the count to Max − 1.
        Assert.Equal(RecentProjects.Max - 1, RecentProjects.Load().Count);
    }

    [Fact]
    public void ProjectRoundTripsThroughJsonAsSavedAndRead()
    {
        // A project with a nested comp, a keyed text layer with a Bezier key, an effect with a
        // keyed parameter, and a light, so that nested layers, keys and effects all pass through
        // the serializer.
        var proj = new Project { Width = 640, Height = 360, Fps = 24, Duration = 4, WorkStart = 1, WorkEnd = 3 };
        proj.Markers.Add(new Marker { Time = 2, Name = "1" });
        var comp = new Layer { Type = LayerType.Comp, Name = "Comp 1", Width = 640, Height = 360 };
        var text = new Layer { Type = LayerType.Text, Text = "Hi", Label = 3, Matte = MatteMode.Luma, Is3D = true };
        text.Props["Opacity"].SetKey(0, 0, 0.01);
        text.Props["Opacity"].SetKey(1, 100, 0.01);
        text.Props["Opacity"].Keys[0].Interp = KeyInterp.Bezier;
        var glow = EffectInstance.Create(EffectType.DeepGlow);
        glow.Props["Radius"].SetKey(0.5, 80, 0.01);
        text.Effects.Add(glow);
        comp.Children.Add(text);
        proj.Layers.Add(comp);
        proj.Layers.Add(new Layer { Type = LayerType.Light, Light = LightKind.Spot });

        string saved = JsonSerializer.Serialize(proj, new JsonSerializerOptions { WriteIndented = true });
        var read = JsonSerializer.Deserialize<Project>(saved)!;
        // The project is saved indented but compared compact, so the check is on content:
        // re-serializing the read project must give the same JSON as the original.
        Assert.Equal(JsonSerializer.Serialize(proj), JsonSerializer.Serialize(read));
        var readText = read.Layers[0].Children[0];
        Assert.Equal(KeyInterp.Bezier, readText.Props["Opacity"].Keys[0].Interp);
        // The effect's keyed Radius value at 0.5 s survives the round trip.
        Assert.Equal(80, readText.Effects[0].V("Radius", 0.5));
    }

    [Fact]
    public void UserPresetsSaveLoadSortedSkipBrokenFilesAndUseSafeNames()
    {
        using var data = new TempAppData();
        // SafeName turns '/' into '_' and a blank name into "Preset".
        Assert.Equal("a_b", UserPreset.SafeName("a/b"));
        Assert.Equal("Preset", UserPreset.SafeName("  "));
        var zed = new UserPreset { Name = "zed" };
        zed.Effects.Add(EffectInstance.Create(EffectType.Invert));
        zed.Keys["Opacity"] = new List<Keyframe> { new() { Time = 0, Value = 0 }, new() { Time = 1, Value = 100 } };
        zed.Save();
        new UserPreset { Name = "Alpha/Beta" }.Save();
        // A file that is not JSON, which LoadAll must skip rather than fail on.
        File.WriteAllText(Path.Combine(UserPreset.Dir, "broken.mepreset"), "{ not json");
        var all = UserPreset.LoadAll();
        // Names come back sorted and keep their original form, while the file name uses the safe
        // form.
        Assert.Equal(new[] { "Alpha/Beta", "zed" }, all.Select(p => p.Name));
        Assert.True(File.Exists(Path.Combine(UserPreset.Dir, "Alpha_Beta.mepreset")));
        // zed has one effect and two Opacity keyframes.
        Assert.Equal("1 effect + 2 keyframes", all[1].Summary());
    }

    [Fact]
    public void PluginSwitchPersistsAndOnlyEffectSuitesHideTheirCategory()
    {
        using var data = new TempAppData();
        var glow = Plugins.All.First(s => s.Id == "glow");
        var flow = Plugins.All.First(s => s.Tool == "flow");
        // The switches persist to plugins.json, so the finally block turns both back on even if an
        // assertion fails.
        try
        {
            Plugins.SetEnabled(glow, false);
            Plugins.SetEnabled(flow, false);
            Assert.Contains("glow", File.ReadAllText(Path.Combine(ProjectFiles.AppDir, "plugins.json")));
            Assert.True(Plugins.IsCategoryHidden(EffectCatalog.GlowSuite));
            Assert.False(Plugins.IsCategoryHidden(EffectCatalog.Stylize));
            // Disabling the flow tool suite hides no category; only the glow effect suite hides
            // its own category.
            Assert.All(EffectCatalog.Categories.Where(c => c != EffectCatalog.GlowSuite), c => Assert.False(Plugins.IsCategoryHidden(c)));
        }
        finally
        {
            Plugins.SetEnabled(glow, true);
            Plugins.SetEnabled(flow, true);
        }
        Assert.DoesNotContain("glow", File.ReadAllText(Path.Combine(ProjectFiles.AppDir, "plugins.json")));
    }

    [Fact]
    public void AutoSavesListNewestFirstWithTheirOriginAndDeleteWithIt()
    {
        using var data = new TempAppData();
        Directory.CreateDirectory(ProjectFiles.AutoSaveDir);
        string older = Path.Combine(ProjectFiles.AutoSaveDir, "a.msproj"), newer = Path.Combine(ProjectFiles.AutoSaveDir, "b.msproj");
        File.WriteAllText(older, "{}");
        File.WriteAllText(older + ".origin", "/home/me/Title.msproj\n");
        File.WriteAllText(newer, "{}");
        File.WriteAllText(newer + ".origin", "");
        // The older file is dated five minutes back so the order is certain.
        File.SetLastWriteTime(older, DateTime.Now.AddMinutes(-5));
        var list = ProjectFiles.ListAutoSaves();
        Assert.Equal(new[] { newer, older }, list.Select(a => a.File));
        // An empty origin file reads as null, and the trailing newline is trimmed from the other.
        Assert.Null(list[0].Origin);
        Assert.Equal("/home/me/Title.msproj", list[1].Origin);
        ProjectFiles.DeleteAutoSave(older);
        // Deleting an autosave also removes its .origin file.
        Assert.False(File.Exists(older) || File.Exists(older + ".origin"));
        Assert.Single(ProjectFiles.ListAutoSaves());
    }
}
