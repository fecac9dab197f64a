/*
 * Drives a time-of-day sky. Apply takes an hour, interpolates the Keys table through Sample, and
 * sets the directional sun's pose, colour and energy. It also updates the sky shader, the
 * environment's ambient light and fog colour, and Warmth. _Ready must run first: it builds the
 * shader material, loads any day, golden and night panoramas, creates the environment and sun as
 * children, and applies hour 6. Panoramas and the fade-material list are static, so every instance
 * and every material passed to RegisterFade share them. Sky and environment writes are skipped
 * while the hour stays within 0.08 of the last write.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaltaFen.Game
{
    // 天空 & 光照控制器。
    // 程序化天空：8 个色标按小时（5.5–24）插值，驱动太阳位置/颜色、天空材质、环境光与雾，
    // 并输出 Warmth（温暖度，给草/落叶/玩家卡片用）。
    // 全景纹理（若 assets/generated/sky_<时段>.<扩展名> 存在）按 day/golden/night 权重混合。
    public partial class SkyController : Node3D
    {
        // ---- 日出 → 夜的色标（小时刻 5.5–24）----
        private static readonly (float Hour, Color Sun, float Energy, Color Top, Color Horizon, Color Tint, float ambientMul)[] Keys =
        {
            (5.5f,  new Color(1.00f, 0.70f, 0.55f), 0.40f, new Color(0.35f, 0.45f, 0.80f), new Color(1.00f, 0.75f, 0.60f), new Color(0.92f, 0.85f, 0.85f), 0.30f), // 日出
            (8.0f,  new Color(1.00f, 0.93f, 0.82f), 0.68f, new Color(0.25f, 0.55f, 1.00f), new Color(0.75f, 0.90f, 1.00f), new Color(1.00f, 1.00f, 1.00f), 0.36f), // 晨
            (13.0f, new Color(1.00f, 0.98f, 0.94f), 0.72f, new Color(0.20f, 0.50f, 1.00f), new Color(0.72f, 0.88f, 1.00f), new Color(1.00f, 1.00f, 1.00f), 0.38f), // 正午
            (16.5f, new Color(1.00f, 0.90f, 0.75f), 0.72f, new Color(0.28f, 0.52f, 0.95f), new Color(0.90f, 0.85f, 0.80f), new Color(1.00f, 1.00f, 1.00f), 0.36f), // 午後
            (18.2f, new Color(1.00f, 0.74f, 0.50f), 0.80f, new Color(0.45f, 0.45f, 0.85f), new Color(1.00f, 0.62f, 0.38f), new Color(1.00f, 1.00f, 1.00f), 0.34f), // 金色
            (19.0f, new Color(1.00f, 0.55f, 0.42f), 0.50f, new Color(0.30f, 0.25f, 0.60f), new Color(0.95f, 0.45f, 0.35f), new Color(1.00f, 0.97f, 0.97f), 0.30f), // 日落
            (19.6f, new Color(0.35f, 0.53f, 1.00f), 0.55f, new Color(0.05f, 0.09f, 0.30f), new Color(0.10f, 0.28f, 0.55f), new Color(1.00f, 1.00f, 1.00f), 0.30f), // 月亮蓝
            (24.0f, new Color(0.35f, 0.53f, 1.00f), 0.50f, new Color(0.04f, 0.08f, 0.26f), new Color(0.09f, 0.25f, 0.50f), new Color(1.00f, 1.00f, 1.00f), 0.28f), // 夜
        };

        public SkyController()
        {
        }

        public DirectionalLight3D Sun { get; private set; }
        public WorldEnvironment WorldEnv { get; private set; }
        /// <summary>
        /// Only Apply sets this, so it stays 0 until the first Apply. WarmthFor keeps it between 0
        /// and 1.
        /// </summary>
        public float Warmth { get; private set; } = 0f;
        /// <summary>
        /// Multiplies both sun energy and ambient energy. A change shows on the next Apply, and the
        /// ambient part only when that Apply also rewrites the sky.
        /// </summary>
        public float EnergyScale { get; set; } = 1.0f;

        private ShaderMaterial _skyMat;
        private Godot.Environment _env;
        public const string PanoDir = "res://assets/generated";
        /// <summary>
        /// Static and keyed by day, golden and night. LoadPano fills it and RegisterFade and Apply
        /// read it, so panoramas loaded by one instance are seen by all.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Panos = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Materials that receive the fade_* parameters. Apply drops any that are no longer valid
        /// Godot objects before writing to the rest.
        /// </summary>
        private static readonly List<ShaderMaterial> FadeMaterials = new List<ShaderMaterial>();
        /// <summary>
        /// Starts as full day weight, so materials registered before any Apply still get a usable
        /// blend.
        /// </summary>
        private static Vector3 _fadeWeights = new Vector3(1f, 0f, 0f);
        private static Color _fadeTint = Colors.White;
        private float _lastSkyHour = -100f; // < 0 保证首次 Apply 即写入

        public override void _Ready()
        {
            // Must exist before the LoadPano calls, which write the pano_ and has_ parameters into
            // it.
            _skyMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/sky_blend.gdshader") };
            LoadPano("day");
            LoadPano("golden");
            LoadPano("night");
            _env = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Sky,
                Sky = new Sky { SkyMaterial = _skyMat, ProcessMode = Sky.ProcessModeEnum.Automatic, RadianceSize = Sky.RadianceSizeEnum.Size32 },
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
                AmbientLightColor = new Color(0.8f, 0.85f, 1f),
                TonemapMode = Godot.Environment.ToneMapper.Linear,
                TonemapExposure = 1.0f,
                GlowEnabled = true,
                GlowIntensity = 0.35f,
                GlowBloom = 0.02f,
                GlowHdrThreshold = 1.25f,
                AdjustmentEnabled = true,
                AdjustmentContrast = 1.05f,
                AdjustmentSaturation = 1.12f,
                FogEnabled = false,
                FogDensity = 0.0005f,
                FogSkyAffect = 0f,
            };
            WorldEnv = new WorldEnvironment { Environment = _env };
            AddChild(WorldEnv);

            Sun = new DirectionalLight3D
            {
                ShadowEnabled = true,
                DirectionalShadowMaxDistance = 40f,
                DirectionalShadowMode = DirectionalLight3D.ShadowMode.Orthogonal,
                ShadowBias = 0.05f,
                ShadowBlur = 1.5f,
            };
            AddChild(Sun);
            // The sun and environment must already exist, because Apply writes to both. 6 is the
            // starting hour.
            Apply(6f);
        }

        private void LoadPano(string name)
        {
            // A user argument such as --dev-sky-day=<path> replaces the base path. Everything
            // after the first '=' is kept, and an extension is still appended below.
            var dev = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith($"--dev-sky-{name}="));
            string p = dev != null ? dev.Substring(dev.IndexOf('=') + 1) : $"{PanoDir}/sky_{name}";
            // 按扩展名依次尝试，先资源再文件系统。
            foreach (var ext in new[] { "png", "jpg", "jpeg", "webp" })
            {
                string r = $"{p}.{ext}";
                Texture2D tex = null;
                // Imported resources are checked first; otherwise the globalized path is read as a
                // raw image file.
                if (ResourceLoader.Exists(r)) tex = GD.Load<Texture2D>(r);
                else if (System.IO.File.Exists(ProjectSettings.GlobalizePath(r)))
                {
                    var img = Image.LoadFromFile(ProjectSettings.GlobalizePath(r));
                    if (img != null) tex = ImageTexture.CreateFromImage(img);
                }
                // The first extension that yields a texture wins. If none does, nothing is set and
                // the name stays absent from Panos.
                if (tex == null) continue;
                _skyMat.SetShaderParameter("pano_" + name, tex);
                _skyMat.SetShaderParameter("has_" + name, 1f);
                Panos[name] = tex;
                break;
            }
        }
        // 把全景纹理与当前混合权重交给共享 ShaderMaterial
        public static void RegisterFade(ShaderMaterial mat)
        {
            // Receives the panoramas and current weights right away, so it matches the sky without
            // waiting for the next Apply.
            FadeMaterials.Add(mat);
            foreach (var kv in Panos) mat.SetShaderParameter("fade_pano_" + kv.Key, kv.Value);
            mat.SetShaderParameter("fade_weights", _fadeWeights);
            mat.SetShaderParameter("fade_tint", new Vector3(_fadeTint.R, _fadeTint.G, _fadeTint.B));
        }

        public void Apply(float hour)
        {
            // Compared with the last hour that rewrote the sky, not the last call, so small time
            // steps add up until they pass 0.08.
            bool viewDirty = Mathf.Abs(hour - _lastSkyHour) > 0.08f;
            var (sunCol, sunE, topC, horC, tintC, ambMul) = Sample(hour);
            // Maps 5.8–19.4 onto 0..1. At 12.6, frac is 0.5, azimuth π/2 and elevation
            // sin(π/2)·62° = 62°.
            float frac = Mathf.Clamp((hour - 5.8f) / 13.6f, 0f, 1f);
            float azimuth = frac * Mathf.Pi;
            float maxEl = Mathf.DegToRad(62f);
            float el = Mathf.Sin(frac * Mathf.Pi) * maxEl;
            // 19.4 点后太阳锁在固定高度（55°）
            bool set = hour >= 19.4f;
            if (set) el = Mathf.DegToRad(55f);
            // Adding 0.35 to z before normalizing tilts the sun's path off the plane of the
            // azimuth arc.
            var toSun = new Vector3(Mathf.Cos(azimuth) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Sin(azimuth) * Mathf.Cos(el) + 0.35f).Normalized();
            // LookingAt points the light's -Z along -toSun, so light travels from the sun's side
            // into the scene.
            Sun.GlobalTransform = new Transform3D(Basis.LookingAt(-toSun, Vector3.Up), Vector3.Zero);
            Sun.LightColor = sunCol;
            Sun.LightEnergy = sunE * EnergyScale;
            // Sun pose, colour and energy change on every call. When the sky is not dirty, only
            // Warmth is refreshed as well.
            if (!viewDirty)
            {
                Warmth = WarmthFor(hour);
                return;
            }
            _lastSkyHour = hour;
            _skyMat.SetShaderParameter("top_color", topC);
            _skyMat.SetShaderParameter("horizon_color", horC);
            _skyMat.SetShaderParameter("tint", tintC);
            _skyMat.SetShaderParameter("sun_color", sunCol);

            // Golden rises over 16.5–18 and fades over 19.0–19.6 as night rises. At 17.25 golden
            // and day are each 0.5; at 19.3 golden and night are each 0.5 and day is 0.
            float wGolden = Mathf.Clamp((hour - 16.5f) / 1.5f, 0f, 1f) * (1f - Mathf.Clamp((hour - 19.0f) / 0.6f, 0f, 1f));
            float wNight = Mathf.Clamp((hour - 19.0f) / 0.6f, 0f, 1f);
            float wDay = Mathf.Max(0f, 1f - wGolden - wNight);
            // w_day goes to the sky shader without the availability mask; only the fade weights
            // below are zeroed for missing panoramas.
            _skyMat.SetShaderParameter("w_day", wDay);
            // 缺失的全景不参与混合
            var avail = (Panos.ContainsKey("day") ? 1f : 0f, Panos.ContainsKey("golden") ? 1f : 0f, Panos.ContainsKey("night") ? 1f : 0f);
            _fadeWeights = new Vector3(wDay * avail.Item1, wGolden * avail.Item2, wNight * avail.Item3);
            _fadeTint = tintC;
            FadeMaterials.RemoveAll(m => !GodotObject.IsInstanceValid(m));
            foreach (var mat in FadeMaterials)
            {
                // A material registered before the panoramas loaded has no day texture, so it gets
                // every loaded panorama here.
                if (mat.GetShaderParameter("fade_pano_day").VariantType == Variant.Type.Nil)
                    foreach (var kv in Panos) mat.SetShaderParameter("fade_pano_" + kv.Key, kv.Value);
                mat.SetShaderParameter("fade_weights", _fadeWeights);
                mat.SetShaderParameter("fade_tint", new Vector3(tintC.R, tintC.G, tintC.B));
            }
            _skyMat.SetShaderParameter("w_golden", wGolden);
            _skyMat.SetShaderParameter("w_night", wNight);
            // At noon, ambientMul 0.38 gives 0.38 × 1.6 = 0.608 with EnergyScale 1.
            _env.AmbientLightEnergy = ambMul * EnergyScale * 1.6f;
            // Moves 55% of the way from top to horizon colour, then 35% toward white.
            _env.AmbientLightColor = topC.Lerp(horC, 0.55f).Lerp(Colors.White, 0.35f);
            _env.FogLightColor = horC;
            Warmth = WarmthFor(hour);
        }

        // 暖度：16.5–18 点渐升，19.2–19.6 点渐降
        private static float WarmthFor(float hour)
        {
            // At 19.4 the rise is 1 and the fall is (19.4 − 19.2) / 0.4 = 0.5, giving 0.5. Before
            // 16.5 and from 19.6 on, the result is 0.
            return Mathf.Clamp((hour - 16.5f) / 1.5f, 0f, 1f) * (1f - Mathf.Clamp((hour - 19.2f) / 0.4f, 0f, 1f));
        }

        // 色标采样：相邻两键线性插值，两端钳住。
        private static (Color, float, Color, Color, Color, float) Sample(float hour)
        {
            var first = Keys[0];
            if (hour <= first.Hour) return (first.Sun, first.Energy, first.Top, first.Horizon, first.Tint, first.ambientMul);
            for (int i = 0; i < Keys.Length - 1; i++)
            {
                var a = Keys[i]; var b = Keys[i + 1];
                if (hour <= b.Hour)
                {
                    // Relies on Keys being in ascending Hour order. At 18.6, between 18.2 and
                    // 19.0, t = 0.5 and energy = lerp(0.80, 0.50, 0.5) = 0.65.
                    float t = (hour - a.Hour) / (b.Hour - a.Hour);
                    return (a.Sun.Lerp(b.Sun, t), Mathf.Lerp(a.Energy, b.Energy, t),
                            a.Top.Lerp(b.Top, t), a.Horizon.Lerp(b.Horizon, t), a.Tint.Lerp(b.Tint, t), Mathf.Lerp(a.ambientMul, b.ambientMul, t));
                }
            }
            // Reached only when the hour is past the last key's 24.
            var last = Keys[Keys.Length - 1];
            return (last.Sun, last.Energy, last.Top, last.Horizon, last.Tint, last.ambientMul);
        }
    }
}
