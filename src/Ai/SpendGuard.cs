using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaltaFen.Ai;

/// <summary>
/// Per-service spend gate. In batch mode SetBatchCaps() maps service → approved
/// credit ceiling and every Authorize counts against it. Live calls outside a
/// batch are capped per day (ai_budget.cfg overrides, -1 = uncapped).
/// Everything appends to the ledger.
/// </summary>
public static class SpendGuard
{
    static readonly Dictionary<string, double> BatchCaps = new();
    static readonly Dictionary<string, double> Reserved = new();
    static readonly Dictionary<string, double> BatchSpent = new();

    static bool _batchMode;
    public static string LedgerPath => ProjectSettings.GlobalizePath("user://ai_spend.csv");

    /// <summary>Arm batch mode with per-service approved credit caps.</summary>
    public static void SetBatchCaps(IDictionary<string, double> caps)
    {
        _batchMode = true;
        // Caps are merged over earlier ones; services not listed keep their previous cap.
        foreach (var (service, value) in caps) BatchCaps[service] = value;
    }

    /// <summary>Credits this service has spent in the current batch.</summary>
    public static double SpentThisBatch(string service) => BatchSpent.GetValueOrDefault(service);

    /// <summary>Reserve credits before dispatch: throws AiException when the
    /// service would exceed its cap. Pair with Record() (actual cost)
    /// or Release() (failed job).</summary>
    public static void Authorize(string service, double estimate, string what)
    {
        double cap, used;
        if (_batchMode)
        {
            // In batch mode a service with no cap gets 0, so any positive estimate is refused.
            cap = BatchCaps.GetValueOrDefault(service);
            used = BatchSpent.GetValueOrDefault(service) + Reserved.GetValueOrDefault(service);
        }
        else
        {
            cap = LiveCapPerDay(service);
            // Only today's live ledger rows count, together with reservations still outstanding.
            used = SpentToday(service, "live") + Reserved.GetValueOrDefault(service);
        }
        if (used + estimate > cap)
            throw new AiException(service,
                $"budget guard: {what} (~{estimate} credits) would exceed the approved cap ({used:0}/{cap:0} used)");
        // The reservation holds until Record or Release takes it back.
        Reserved[service] = Reserved.GetValueOrDefault(service) + estimate;
    }

    public static void Release(string service, double estimate)
        => Reserved[service] = Math.Max(0, Reserved.GetValueOrDefault(service) - estimate);

    public static void Record(string service, string job, double credits)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss},{service},{(_batchMode ? "batch" : "live")}," +
                       $"{job.Replace(',', ' ')},{credits.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            System.IO.File.AppendAllText(LedgerPath, line + System.Environment.NewLine);
        }
        catch { }
        // At least one credit is released even for a zero-cost record; the Max with 0 stops the
        // reservation from going negative.
        Reserved[service] = Math.Max(0, Reserved.GetValueOrDefault(service) - Math.Max(credits, 1));
        if (_batchMode) BatchSpent[service] = BatchSpent.GetValueOrDefault(service) + credits;
        GD.Print($"[spend] {service} {job}: {credits} credits");
    }

    public static double LiveCapPerDay(string service)
    {
        if (service == "WorldLabs")
            return RaltaFen.Game.GameSettings.MemoryPanorama ? double.PositiveInfinity : 0;
        var cfg = new ConfigFile();
        // When the config file exists, a missing key means 0, which blocks live calls; only with
        // no file does the bundled cap apply.
        double v = cfg.Load("user://ai_budget.cfg") == Error.Ok
            ? cfg.GetValue("live", service.ToLowerInvariant() + "_per_day", 0).AsDouble()
            : ApiKeys.BundledLiveCap(service);
        // Any negative setting means uncapped.
        return v < 0 ? double.PositiveInfinity : v;
    }

    public static double SpentToday(string service, string mode)
    {
        if (!System.IO.File.Exists(LedgerPath)) return 0;
        // Dates use local time, matching the timestamps Record writes.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        return System.IO.File.ReadLines(LedgerPath)
            .Select(l => l.Split(','))
            .Where(p => p.Length >= 5 && p[0].StartsWith(today) && p[1] == service && p[2] == mode)
            .Sum(p => double.TryParse(p[4], System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : 0);
    }
}
