using System.Text.Json.Nodes;

namespace ObneRel.Services;

/// <summary>Режимы «Игра/Работа/Ночь»: взаимоисключающие пресеты, жёсткие только в режимах.</summary>
public sealed class Modes(AppHost app)
{
    public string Active => app.Settings.Current.Modes.Active;
    /// <summary>
    /// Game and work are the quiet modes. Night only caps the volume.
    /// </summary>
    public bool Quiet => Active is "game" or "work";   // без оповещений, Всегда-сверху, рекомендера
    public int VolumeCap => Active == "night" ? app.Settings.Current.Modes.NightMaxVolume : 100;
    public bool OverlayForced => Active == "game";     // поверх полноэкранных игр

    /// <summary>Звать после смены режима пользователем.</summary>
    public void Apply(string previous)
    {
        var now = Active;
        if (now == previous) return;

        if (now == "night")
        {
            // при входе жёстко гасим до порога, чтобы не будить
            if (app.Player.Snap.Vol > VolumeCap) app.Player.Command("vol", JsonValue.Create(VolumeCap));
            // A sleep timer the user has already set is kept. Otherwise night mode starts a
            // 60-minute timer.
            if (!app.Sleep.Active) app.Sleep.Start(60);
        }
        // Leaving night mode cancels the sleep timer silently, including one the user started
        // themselves.
        if (previous == "night" && app.Sleep.Active) app.Sleep.Cancel(silent: true);

        app.Overlay?.ApplySettings();
        var name = now switch { "game" => "«Игра»", "work" => "«Работа»", "night" => "«Ночь»", _ => null };
        app.Toast(name is null ? "Обычный режим" : "Режим " + name);
    }
}
