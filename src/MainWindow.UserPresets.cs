/*
 * Turns the selected layer's effects and keyframes into a named user preset whose times are
 * relative to the layer's in-point, and applies such presets back onto selected layers by shifting
 * those times to each target's in-point. Presets can also be renamed, deleted and listed in the
 * "My Presets" section of the effects browser. The userPresets cache is shared by all of these:
 * after any change to a preset file it is set to null, and BuildFxBrowser is called so the list
 * reloads from disk.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;

namespace MotionStudio;

public partial class MainWindow {

    /// <summary>The presets this user saved, loaded on first use. Setting the backing field to null
    /// makes the next read load them again, so a newly saved preset shows up without restarting.</summary>
    private List<UserPreset> UserPresets => userPresets ??= UserPreset.LoadAll();

    /// <summary>Deep-copies an object graph through JSON, so an applied preset never shares
    /// keyframe or effect objects with the library entry.</summary>
    private static T Clone<T>(T x) => System.Text.Json.JsonSerializer.Deserialize<T>(
        System.Text.Json.JsonSerializer.Serialize(x))!;

    /// <summary>Shifts every keyframe time by <paramref name="dt"/> — a preset's times are
    /// relative to the layer start, so they land in the right place whenever they're applied.</summary>
    private static List<Keyframe> Shift(IEnumerable<Keyframe> keys, double dt) =>
        keys.Select(k => { var c = Clone(k); c.Time += dt; return c; }).ToList();

    /// <summary>
    /// Asks which parts to keep, builds the preset from copies of the layer's data, confirms any
    /// name clash, writes the preset and refreshes the browser.
    /// </summary>
    private void SaveUserPreset() {
        if (selected is null) { Status("Select a layer first: its effects and animation become the preset."); return; }
        var src = selected;
        // Counts keyframes on the layer's own properties and on its effects' properties, for the
        // checkbox labels and the empty check.
        int moves = src.Props.Values.Sum(p => p.Keys.Count);
        int fxKeys = src.Effects.Sum(e => e.Props.Values.Sum(p => p.Keys.Count));
        // A layer with no effects and no keyframes has nothing to save. Keyframes that sit only on
        // effects cannot occur here, because they need an effect.
        if (src.Effects.Count == 0 && moves == 0) {
            Dlg.Info(this, "Nothing to save yet",
                "Add effects or keyframes to this layer first, then save it as a preset to reuse on other layers.");
            return;
        }

        var dlg = new FormWindow("Save as preset",
            $"Save the look and motion of \"{src.Name}\" so you can apply it to any layer with one click.",
            "\uE734", Hex(MyPresetsColor), "Save preset");
        var name = dlg.AddField("Preset name", $"{src.Name} look", hint: "e.g. Neon title pop");
        // Each checkbox starts ticked only when its part has content.
        var withFx   = dlg.AddCheck($"Effects ({src.Effects.Count}{(fxKeys > 0 ? $", {fxKeys} animated values" : "")})",
                                    src.Effects.Count > 0, src.Effects.Count > 0);
        var withKeys = dlg.AddCheck($"Animation ({moves} keyframe{(moves == 1 ? "" : "s")} on position, scale, rotation, opacity…)",
                                    moves > 0, moves > 0);
        dlg.AddNote("Timing is saved relative to the layer's start, so the preset plays from wherever the target layer begins.");
        // A message blocks the dialog from closing; null accepts it.
        dlg.Validate = () => name.Text.Trim().Length == 0 ? "Give the preset a name."
                           : (withFx.IsChecked != true && withKeys.IsChecked != true) ? "Choose effects, animation, or both."
                           : null;
        if (!dlg.Ask(this)) return;

        var preset = new UserPreset { Name = name.Text.Trim() };
        double off = -src.InPoint;   // absolute project time → seconds since layer start
        if (withFx.IsChecked == true)
            foreach (var fx in src.Effects) {
                // Effects are cloned before shifting so the source layer keeps its absolute
                // keyframe times.
                var c = Clone(fx);
                foreach (var p in c.Props.Values) p.Keys = Shift(p.Keys, off);
                preset.Effects.Add(c);
            }
        // Only properties that actually have keyframes become key tracks, so applying the preset
        // leaves other properties alone.
        if (withKeys.IsChecked == true)
            foreach (var kv in src.Props.Where(kv => kv.Value.Keys.Count > 0))
                preset.Keys[kv.Key] = Shift(kv.Value.Keys, off);

        // Matches by SafeName and ignores case, so two names that map to the same safe name count
        // as the same preset.
        var existing = UserPresets.FirstOrDefault(p => string.Equals(UserPreset.SafeName(p.Name),
                                                                     UserPreset.SafeName(preset.Name), StringComparison.OrdinalIgnoreCase));
        if (existing is not null && !Dlg.Confirm(this, "Replace preset?",
            $"A preset called \"{existing.Name}\" already exists. Replace it?", "Replace")) return;
        // On failure nothing is cached or rebuilt and the dialog's result is lost.
        try { preset.Save(); }
        catch (Exception ex) { Dlg.Error(this, "Couldn't save the preset", ex.Message); return; }
        userPresets = null;                       // pick up the new one next time the browser builds
        // Expands the section so the new preset is visible straight away.
        collapsedCategories.Remove("My Presets");
        BuildFxBrowser();
        ShowToast($"Saved preset \"{preset.Name}\"  ·  {preset.Summary()}");
    }

    /// <summary>
    /// Example: a preset key at 0.5 s applied to a layer starting at 3 s lands at 3.5 s.
    /// </summary>
    private void ApplyUserPreset(UserPreset preset) {
        var layers = SelectedLayers();
        if (layers.Count == 0) { Status("Select a layer first, then click your preset."); return; }
        foreach (var layer in layers) {
            double off = layer.InPoint;
            // Effects are appended rather than replaced, so applying the preset twice adds a
            // second copy of each effect.
            foreach (var fx in preset.Effects) {
                var c = Clone(fx);
                foreach (var p in c.Props.Values) p.Keys = Shift(p.Keys, off);
                layer.Effects.Add(c);
            }
            // A key track REPLACES that property's keyframes — applying twice doesn't stack them.
            foreach (var kv in preset.Keys) {
                // Creates the property track if the layer has none yet, so key tracks can add
                // animation to properties that were static.
                if (!layer.Props.TryGetValue(kv.Key, out var ap)) layer.Props[kv.Key] = ap = new AnimProp();
                ap.Keys = Shift(kv.Value, off);
            }
        }
        AfterEdit();
        Status($"Applied your preset \"{preset.Name}\" to {(layers.Count == 1 ? layers[0].Name : $"{layers.Count} layers")}  (Ctrl+Z to undo)");
    }

    private void RenameUserPreset(UserPreset p) {
        var dlg = new FormWindow("Rename preset", $"New name for \"{p.Name}\".",
            "\uE8AC", Hex(MyPresetsColor), "Rename");
        var name = dlg.AddField("Preset name", p.Name);
        dlg.Validate = () => name.Text.Trim().Length == 0 ? "Give the preset a name." : null;
        if (!dlg.Ask(this)) return;
        // Skips p itself, so changing only the letter case of a name does not ask about replacing.
        var existing = UserPresets.FirstOrDefault(o => o != p && string.Equals(UserPreset.SafeName(o.Name),
                                                                               UserPreset.SafeName(name.Text.Trim()), StringComparison.OrdinalIgnoreCase));
        if (existing is not null && !Dlg.Confirm(this, "Replace preset?",
            $"A preset called \"{existing.Name}\" already exists. Replace it?", "Replace")) return;
        try {
            // The path is read before the name changes because FilePath follows the name. After
            // saving under the new path, the old file is deleted so the preset is not listed
            // twice.
            string oldPath = p.FilePath;
            p.Name = name.Text.Trim();
            p.Save();
            if (!string.Equals(oldPath, p.FilePath, StringComparison.OrdinalIgnoreCase) && File.Exists(oldPath))
                File.Delete(oldPath);          // the file name follows the preset name
        } catch (Exception ex) { Dlg.Error(this, "Couldn't rename the preset", ex.Message); }
        // Reloads even after a failed rename, because p.Name has already changed in memory.
        userPresets = null;
        BuildFxBrowser();
    }

    private void DeleteUserPreset(UserPreset p) {
        if (!Dlg.Confirm(this, "Delete preset?", $"\"{p.Name}\" will be removed from My Presets.", "Delete", danger: true)) return;
        // A file that is already gone counts as deleted.
        try { if (File.Exists(p.FilePath)) File.Delete(p.FilePath); }
        catch (Exception ex) { Dlg.Error(this, "Couldn't delete the preset", ex.Message); return; }
        userPresets = null;
        BuildFxBrowser();
        Status($"Deleted preset \"{p.Name}\"");
    }

    private void OpenPresetFolder() {
        try {
            // Creates the folder first so Explorer opens an existing location before any preset
            // has been saved. Any failure is ignored.
            Directory.CreateDirectory(UserPreset.Dir);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{UserPreset.Dir}\"") { UseShellExecute = true });
        } catch { }
    }

    /// <summary>Builds the "My Presets" section of the browser. <paramref name="match"/> is the
    /// same filter the built-in lists use (name + description when searching).</summary>
    private void AddUserPresetsToBrowser(Func<string, string, bool> match, bool searching) {
        // Appending " user preset" to the name lets a search for those words list every saved
        // preset.
        var mine = UserPresets.Where(p => match(p.Name + " user preset", $"{p.Summary()} · your preset")).ToList();
        // During a search an empty section is hidden; otherwise the header always shows, with its
        // count.
        if (searching && mine.Count == 0) return;
        // A search forces the section open even if the user collapsed it.
        bool open = searching || !collapsedCategories.Contains("My Presets");
        FxBrowser.Children.Add(BrowserHeader("My Presets", MyPresetsColor, mine.Count, open));
        if (!open) return;

        // The library shows even with nothing saved yet, so the feature is discoverable and
        // the first click is "save this layer", not "dig through menus".
        var save = BrowserItem("＋  Save selected layer as preset…", null,
            "Saves the selected layer's effects and animation as your own preset (Ctrl+Alt+P).",
            SaveUserPreset);
        save.Foreground = new SolidColorBrush(Hex(MyPresetsColor));
        FxBrowser.Children.Add(save);

        // Each item gets its own context menu; the lambdas capture that iteration's preset.
        foreach (var p in mine) {
            var item = BrowserItem(p.Name, "MINE", $"{p.Summary()}  ·  saved {p.Created:d MMM yyyy}\nClick to apply to the selected layer(s). Right-click to rename or delete.",
                                   () => ApplyUserPreset(p));
            var menu = new ContextMenu();
            // A local helper that adds one entry with its click action to the current item's menu.
            void MenuItem(string header, Action onClick) {
                var mi = new System.Windows.Controls.MenuItem { Header = header };
                mi.Click += (_, _) => onClick();
                menu.Items.Add(mi);
            }
            MenuItem("Apply to selected layer", () => ApplyUserPreset(p));
            MenuItem("Rename…", () => RenameUserPreset(p));
            MenuItem("Delete", () => DeleteUserPreset(p));
            menu.Items.Add(new Separator());
            MenuItem("Open presets folder", OpenPresetFolder);
            item.ContextMenu = menu;
            FxBrowser.Children.Add(item);
        }
    }

}
