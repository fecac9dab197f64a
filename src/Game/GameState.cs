using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace RaltaFen.Game;

#pragma warning disable IDE1006
// Autoload. Holds everything that must survive a scene change on a single device:
// which ingredients have been found, whether the truffle has been dug, which ending played.
public partial class GameState : Node
{
    public static GameState Instance { get; private set; } = null!;

    public string RecipientName => "Rosie";
    public FoodPlan Food { get; private set; } = FoodPlanner.Default;
    public FoodPipeline? FoodAssets { get; private set; }
    public bool[] IngredientFound { get; } = new bool[3];

    public bool AllIngredients => IngredientFound[0] && IngredientFound[1] && IngredientFound[2];
    public int IngredientCount => (IngredientFound[0] ? 1 : 0) + (IngredientFound[1] ? 1 : 0) + (IngredientFound[2] ? 1 : 0);
    public bool HasTruffle { get; set; }
    public bool HasDish { get; set; }
    public EndingKind Ending { get; set; }

    // Rerolled at the start of every day.
    public int RunSeed { get; private set; }
    // Day counter within the run: BeginRun resets it, BeginDay advances it.
    public int DayNumber { get; private set; }
    public bool IntroSeen { get; set; }

    // Explored-area memory, one L8 byte per cell.
    public Image? Explored { get; private set; }
    public ImageTexture? ExploredTexture { get; private set; }

    byte[] _explored = Array.Empty<byte>();

    int _exploredW, _exploredH;

    public void EnsureExplored(int width, int height)
    {
        // Allocated once; later calls keep the existing memory.
        if (Explored != null) return;
        // Width and height must match the image allocated here; Reveal indexes the buffer as z *
        // width + x.
        _exploredW = width; _exploredH = height;
        _explored = new byte[width * height];
        Explored = Image.CreateFromData(width, height, false, Image.Format.L8, _explored);
        ExploredTexture = ImageTexture.CreateFromImage(Explored);
    }

    // Stamp a soft-edge disc at each point, max-blended so the memory never fades.
    public void Reveal(IReadOnlyList<Vector3> points, float radius)
    {
        if (Explored == null || ExploredTexture == null) return;
        int r = (int)Mathf.Ceil(radius);
        bool changed = false;
        foreach (var p in points)
        {
            // Shifts world X/Z into cell space, so world (-160, -300) maps to cell (0, 0); one
            // cell per world unit.
            float cx = p.X - Terrain.MountainDesign.MinX, cz = p.Z - Terrain.MountainDesign.MinZ;
            for (int z = (int)cz - r; z <= (int)cz + r; z++)
            {
                for (int x = (int)cx - r; x <= (int)cx + r; x++)
                {
                    if (x < 0 || z < 0 || x >= _exploredW || z >= _exploredH) continue;
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz));
                    // Full brightness inside radius - 1.5, then a linear ramp to zero at the
                    // radius; with radius 4, d = 3.25 gives 0.5, stored as 127.
                    byte v = (byte)(Mathf.Clamp((radius - d) / 1.5f, 0f, 1f) * 255f);
                    int i = z * _exploredW + x;
                    // Max-blend: a cell only ever brightens, so revisiting or a smaller radius
                    // never darkens memory.
                    if (v <= _explored[i]) continue;
                    _explored[i] = v; changed = true;
                }
            }
        }
        // Skips the image and texture upload when no cell brightened.
        if (!changed) return;
        Explored.SetData(_exploredW, _exploredH, false, Image.Format.L8, _explored);
        ExploredTexture.Update(Explored);
    }

    public override void _ExitTree() => AssetLibrary.ClearTemplates();

    public override void _EnterTree()
    {
        // Use one culture everywhere so number formatting and parsing don't depend on the OS locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        // Sets the current thread as well, since the defaults above only apply to threads that
        // have not set a culture yet.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        Instance = this;
        InputSetup.Register();
    }

    public void BeginRun(FoodPlan food)
    {
        // Keeps the existing pipeline when the same dish is chosen again, so its assets are not
        // rebuilt.
        if (FoodAssets == null || FoodAssets.Plan.Slug != food.Slug) FoodAssets = new FoodPipeline(food);
        Food = food;
        FoodAssets.Start();
        // BeginDay increments before play, so the first day is 1.
        DayNumber = 0;
    }

    public void BeginDay()
    {
        HasTruffle = false; HasDish = false;
        Array.Clear(IngredientFound);
        Ending = EndingKind.None;
        // Masked to keep the seed non-negative.
        RunSeed = (int)GD.Randi() & 0x7fffffff;
        // Covers a day started without BeginRun, using the current or default food plan; it runs
        // first because BeginRun resets the day count.
        if (FoodAssets == null) BeginRun(Food);
        DayNumber++;
    }
}
