using Godot;

namespace RaltaFen.Game;
// User preferences, persisted to user://settings.cfg.
public static class GameSettings
{
    const string Path = "user://settings.cfg";

    // Whether the gift moment becomes a World Labs memory panorama. Stored in the settings file so
    // it outlives the run.
    public static bool MemoryPanorama
    {
        // A missing or unreadable settings file leaves the config empty, so the getter falls back
        // to false.
        get => Load().GetValue("ai", "memory_panorama", false).AsBool();
        set
        {
            // Reloads before writing so other keys already in the file are kept when it is saved
            // again.
            var c = Load();
            c.SetValue("ai", "memory_panorama", value);
            c.Save(Path);
        }
    }

    static ConfigFile Load()
    {
        var c = new ConfigFile();
        c.Load(Path);
        return c;
    }
}
