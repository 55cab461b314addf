using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using ObneRel.Core;
using ObneRel.Core.Audio;
using static ObneRel.Core.Json;
using ObneRel.Core.Model;

#pragma warning disable VSTHRD100
namespace ObneRel.Services;

/// <summary>
/// Владелец локального источника: очередь, текущий трек, сохранение позиции,
/// переключение железа. Сидит между Library (данные) и Player (UI-состояние)
/// и двигает оба.
///
/// Почему это НЕ в <see cref="LocalQueue"/>: тот — чистая логика без звука и
/// путей. Здесь то, что знает про файлы на диске и про следующий трек, уже
/// заряженный в движок.
/// </summary>
public sealed class LocalSource(AppHost app)
{
    private readonly AppHost _app = app;
    private readonly LocalQueue _q = new();

    /// <summary>Трек в движке прямо сейчас; null — играет stream/blank.</summary>
    private TrackRow? _current;
    private double _lastPos;
    /// <summary>Системный плейлист «нравится» — хранится обычным плейлистом,
    /// но кнопки «сердечко» и «сохранить» жмут именно его.</summary>
    private long _likedId = -1;
    private HashSet<long>? _liked;
    private const string LikedPlaylist = "Понравившиеся";

    // ------------------------------------------------------------- ввод

    public bool HasQueue => !_q.IsEmpty;
    public bool HasAnyMusic => _app.Library.Count() > 0;
    public string Repeat => _q.Repeat;
    public bool Shuffle => _q.Shuffle;

    /// <summary>Начать играть выборку треков (из раздела «Моя музыка» с любым
    /// поиском/сортировкой/перемешиванием).</summary>
    public void PlayIds(IReadOnlyList<long> ids, int start = 0, bool shuffle = false, bool play = true)
    {
        if (ids.Count == 0) { _app.Toast("Здесь нет треков"); return; }
        _q.Load(ids, shuffle ? -1 : Math.Clamp(start, 0, ids.Count - 1), shuffle);
        _app.Player.Activate("local");
        LoadCurrent(play, 0);
        _app.Player.OnLocalQueue();
    }

    public void PlayAll(string q, string sort, string dir, int start, bool shuffle)
        => PlayIds(_app.Library.QueryIds(q, sort, dir), start, shuffle);

    public void PlayOne(long id) => PlayIds([id]);

    public void PlaySmart(string kind)
        => PlayIds(_app.Library.Smart(kind, 200).Select(t => t.Id).ToList(),
            0, kind != "recent");

    /// <summary>«Слушать» офлайн: старую очередь не чиним, играем то, что есть.</summary>
    public void StartOfflineFallback(bool play)
    {
        if (_q.IsEmpty)
        {
            var all = _app.Library.Query(null, "added", "desc", 0, 500).Rows;
            _q.Load(all.Select(t => t.Id), 0, shuffle: true);
            LoadCurrent(play, 0);
        }
        else if (play) Command("play", null);
        _app.Player.OnLocalQueue();
    }

    // ------------------------------------------------------- движение


    private void LoadCurrent(bool play, double at)
    {
        _current = _q.Current is { } id ? _app.Library.Get(id) : null;
        if (_current is not null && !File.Exists(_current.Path))
        {
            // Файл ушёл (диск отключили, папку удалили снаружи) — выкидываем и
            // играем следующий, а из библиотеки убираем.
            _app.Library.RemovePaths([_current.Path]);
            // Drop the missing track from the queue as well as from the library; otherwise the
            // same dead entry would come up again on the next pass.
            _q.RemoveAt(_q.View().Pos);
            // Recurse into the next entry. Each missing file shortens the queue by one, so this
            // always stops, with at most one call per dead entry.
            if (!_q.IsEmpty && _q.View().Pos >= 0) { LoadCurrent(play, 0); return; }
            _current = null;
        }
        if (_current is null)
        {
            // Очередь пуста — движку нечего заряжать; UI должен об этом знать.
            _app.Player.OnLocalTrack(null);
            _app.Ui.Channel.Cmd("stop");
            return;
        }
        // The next track is preloaded into the engine along with the current one so it can move on
        // without a gap; the engine then reports "advanced" instead of "ended".
        var next = NextRow();
        _app.Ui.Channel.Cmd("load", new
        {
            url = _app.Ui.UrlFor(_current.Path),
            at,
            play,
            next = next is null ? null : new { url = _app.Ui.UrlFor(next.Path) }
        });
        // A track with no stored gain gets 0, so the previous track's correction never carries
        // over.
        _app.Ui.Channel.Cmd("audio", new { gain = _current.Gain ?? 0d });
        _app.Player.OnLocalTrack(ToInfo(_current));
        _app.Player.OnLocalQueue();
        // The saved state holds the queue and index only; the playback position is kept up to date
        // by RememberPosition.
        Persist();
    }

    private TrackRow? NextRow() => _q.PeekNext() is { } id ? _app.Library.Get(id) : null;

    public static TrackInfo ToInfo(TrackRow t) => new()
        {
            Src = "local", LocalId = t.Id, Id = "local:" + t.Id, Title = t.Title,
            Artist = t.Artist, Album = t.Album, Cover = t.Cover ?? "",
            Dur = t.Dur, Path = t.Path, Url = t.Path
        };

    // ------------------------------------------------------ команды UI

    /// <summary>Команды, которые player.js шлёт про АКТИВНУЮ вкладку. Spotify
    /// принимает их ради remote; локальный источник — свой, со своим весом.</summary>
    public void Command(string c, JsonNode? a = null)
    {
        switch (c)
        {
            case "play":
                // After a restore or a library change the queue may have no loaded track, so play
                // reloads the track from the last remembered position instead of sending play to
                // an empty engine.
                if (_current is null && !_q.IsEmpty) { LoadCurrent(true, _lastPos); break; }
                _app.Ui.Channel.Cmd("play"); break;
            case "pause": _app.Ui.Channel.Cmd("pause"); break;
            case "toggle":
                if (_current is null && !_q.IsEmpty) { LoadCurrent(true, _lastPos); break; }
                _app.Ui.Channel.Cmd("toggle"); break;
            case "next": Advance(user: true); break;
            case "prev":
                // Как везде: в первые 4 сек — к предыдущему, иначе — в начало.
                if (_app.Player.Snap.Pos > 4) { _app.Ui.Channel.Cmd("seek", 0); break; }
                if (_q.Prev() is not null) LoadCurrent(true, 0);
                break;
            case "seek":
                _app.Ui.Channel.Cmd("seek", a); break;
            case "seekBy":
                // The argument is a relative offset; with no argument it is 0 and the seek goes to
                // the current position.
                _app.Ui.Channel.Cmd("seek", _app.Player.Snap.Pos + (a?.GetValue<double>() ?? 0));
                break;
            case "vol": _app.Ui.Channel.Cmd("vol", a); break;
            case "mute": _app.Ui.Channel.Cmd("mute", a); break;
            case "rate": _app.Ui.Channel.Cmd("rate", a); break;

            case "repeat":
                _q.Repeat = a?.GetValue<string>() ?? "NONE";
                _app.Player.RefreshLocalFlags();
                // Changing repeat can change which track comes next, so the preloaded next track
                // has to be replaced.
                RefreshNext();                      // следующим сыграет другой
                Persist(); break;
            case "shuffle":
                // Включение шаффла собирает ПОРЯДОК заново; текущая дорожка сохраняется.
                _q.SetShuffle(!_q.Shuffle, keepCurrent: true);
                _app.Player.RefreshLocalFlags();
                RefreshNext();
                _app.Player.OnLocalQueue(); Persist(); break;
            case "playQueue":
                if (_q.JumpTo(a?.GetValue<int>() ?? -1) is not null) LoadCurrent(true, 0);
                break;

            // Кроссфейд/звук — те же параметры, что у Spotify: кнопки
            // «Кроссфейд»/«Автовыравнивание громкости» в своей вкладке имеют то
            // же действие, что во вкладке Spotify.
            case "fade": _app.Ui.Channel.Cmd("fade", a); break;
            case "audio": _app.Ui.Channel.Cmd("audio", a); break;
            case "vis": _app.Ui.Channel.Cmd("vis", a); break;
            case "sink": _app.Ui.Channel.Cmd("sink", a); break;   // кнопка «⤴» в своей вкладке
            // These are swallowed here; otherwise the default branch would pass them on to the
            // engine.
            case "skipAd" or "stillThereYes": break;              // рекламы здесь нет, но UI шлёт
            // Any other command goes straight to the engine unchanged.
            default: _app.Ui.Channel.Cmd(c, a); break;
        }
    }

    /// <summary>Следующий трек: шаффл/повтор, а если конец — и бесконечная
    /// очередь, когда включена (подтягивает похожее).</summary>
    private void Advance(bool user)
    {
        var n = _q.Next(user);
        // Endless queue only runs when there is a track to find similar ones for; the ids already
        // queued are excluded so nothing is repeated.
        if (n is null && _app.Settings.Current.Sound.EndlessQueue && _current is not null)
        {
            var have = new HashSet<long>(_q.View().Ids);
            var more = _app.Library.Similar(_current, 25, have);
            if (more.Count > 0)
            {
                _q.Add(more);
                // Use user=true so that the step onto the added tracks is not stopped by the
                // end-of-queue rule for automatic advances.
                n = _q.Next(true);
            }
        }
        // The end of the queue with nothing more to add leaves the engine paused at 0 rather than
        // stopped, so the last track can be played again.
        if (n is null) { _app.Ui.Channel.Cmd("pause"); _app.Ui.Channel.Cmd("seek", 0); return; }
        LoadCurrent(true, 0);
    }

    private void RefreshNext()
    {
        var n = NextRow();
        _app.Ui.Channel.Cmd("setNext", n is null ? null : new { url = _app.Ui.UrlFor(n.Path) });
    }

    // ---------------------------------------------------- события движка

    public void OnEvent(JsonObject m)
    {
        switch (Str(m, "e"))
        {
            case "status":
                if (m["s"] is JsonObject s) _app.Player.OnLocalStatus(s);
                break;
            case "pos":
                _app.Player.OnLocalPos(Num(m, "pos") ?? 0, Num(m, "dur") ?? 0,
                    Bool(m, "seek") == true);
                break;
            case "ended":
                Advance(user: false); break;

            case "advanced":
                // The engine has already started the preloaded track itself, so the queue is only
                // moved along and nothing is reloaded; calling LoadCurrent here would restart it.
                _q.Next(userAction: false);
                _current = _q.Current is { } id ? _app.Library.Get(id) : null;
                // Its own gain, as LoadCurrent sends, so the previous track's correction never
                // carries over.
                _app.Ui.Channel.Cmd("audio", new { gain = _current?.Gain ?? 0d });
                _app.Player.OnLocalTrack(_current is null ? null : ToInfo(_current));
                _app.Player.OnLocalQueue(); RefreshNext(); Persist();
                break;

            case "error":
                Log.Warn("local player: " + Str(m, "msg"));
                // Битый файл — не стоп: к следующему, как делает каждый плеер.
                _app.Toast("Не удалось воспроизвести файл — играем следующий");
                // user=true moves on even where repeat would replay a broken file on an automatic
                // advance.
                Advance(user: true);
                break;

            case "vis":
                if (m["b"] is JsonArray b) _app.Player.OnLocalBands(b);
                break;

            case "devicechange":
                // Pause only when the removed device was the one in use and this source is
                // actually playing; otherwise the event is ignored.
                if (_app.Player.Active == "local"
                    && _app.Settings.Current.Sound.PauseOnDisconnect
                    && Bool(m, "removedCurrent") == true
                    && _app.Player.Snap.Playing)
                {
                    Command("pause", null);
                    _app.Toast("Наушники отключены — музыка на паузе");
                }
                break;
        }
    }

    // --------------------------------------------------- Q.* (UI очереди)

    public void QueueCommand(string c, JsonNode? a)
    {
        switch (c)
        {
            case "playAt":
                if (_q.JumpTo(a?.GetValue<int>() ?? -1) is not null) LoadCurrent(true, 0);
                return;
            case "removeAt":
                var ri = a?.GetValue<int>() ?? -1;
                // The current index is read before the removal, because RemoveAt shifts the
                // indices.
                var cur = _q.View().Pos;
                _q.RemoveAt(ri);
                // Removing the playing track loads whatever takes its place, and keeps the playing
                // or paused state it had.
                if (ri == cur) LoadCurrent(_app.Player.Snap.Playing, 0);
                else RefreshNext();
                break;
            case "move":
                _q.Move((int?)Num(a, "from") ?? -1, (int?)Num(a, "to") ?? -1);
                RefreshNext(); break;
            case "clearQueue": _q.ClearUpcoming(); RefreshNext(); break;
            case "saveQueue":
                var name = "Очередь " + DateTime.Now.ToString("d MMM HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
                _app.Library.CreatePlaylist(name, _q.View().Ids);
                _app.Toast("Сохранено как плейлист «" + name + "»");
                // The return skips the shared queue refresh and save at the end of the method.
                return;                                                 // плейлист сам обновится
            case "playAll":
                PlayAll(Str(a, "q"), Str(a, "sort") ?? "artist", Str(a, "dir") ?? "asc",
                    (int?)Num(a, "start") ?? 0, Bool(a, "shuffle") == true);
                return;                                                 // сам поднимет вид
            case "playOne":
                if (a?.GetValue<long>() is { } pid) PlayOne(pid);
                return;                                                 // сам поднимет вид
            case "playSmart":
                PlaySmart(Str(a, "kind") ?? "often"); return;
            case "reveal":
                var p = a?.GetValue<string>();
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + p + "\"");
                return;
            case "action":
                TrackAction(a as JsonObject);
                return;
        }
        _app.Player.OnLocalQueue(); Persist();
    }

    private void TrackAction(JsonObject? a)
    {
        var act = Str(a, "action");
        // With no track id (0), the action applies to the track that is playing now.
        var tid = (long?)Num(a?["track"] as JsonObject, "id") ?? 0;
        var row = tid > 0 ? _app.Library.Get(tid) : _current;
        if (row is null) return;
        switch (act)
        {
            case "playNext":
                _q.PlayNext(row.Id); _app.Toast("Сыграет следующим"); break;
            case "addToQueue":
                _q.Add([row.Id]); _app.Toast("Добавлено в очередь"); break;
            case "saveToPlaylist":
                EnsureLiked();
                _app.Library.AddToPlaylist(_likedId, row.Id);
                // Keep the in-memory set in step with the playlist in the database so IsLiked
                // needs no query.
                _liked!.Add(row.Id);
                _app.Toast("Добавлено в «Понравившиеся»");
                break;
            case "radio":
                // Похожие треки из своей библиотеки — своя «волна».
                var seed = new List<long> { row.Id };
                seed.AddRange(_app.Library.Similar(row, 40, new HashSet<long> { row.Id }));
                PlayIds(seed);
                return;                                        // сам поднимет вид
            case "goToArtist":
                _app.Ui.Post(new { type = "view", view = "downloads" });
                _app.Toast("Исполнитель: " + row.Artist);
                return;
            case "goToAlbum":
                _app.Ui.Post(new { type = "view", view = "downloads" });
                _app.Toast("Альбом: " + row.Album);
                return;
        }
        _app.Player.OnLocalQueue();
        RefreshNext();
        Persist();
    }

    private void EnsureLiked()
    {
        // The playlist is looked up once, by name, and then cached. If it is renamed it is only
        // found again after a restart, when a new one is created.
        if (_likedId > 0) return;
        var existing = _app.Library.Playlists().FirstOrDefault(p => p.Name == LikedPlaylist);
        // The default tuple from FirstOrDefault has id 0, which means not found, so the playlist
        // is created.
        _likedId = existing.Id > 0 ? existing.Id : _app.Library.CreatePlaylist(LikedPlaylist, []);
        _liked = _app.Library.PlaylistTracks(_likedId).ToHashSet();
    }

    public bool IsLiked(long id) { EnsureLiked(); return _liked!.Contains(id); }

    public void ToggleLike()
    {
        if (_current is null) return;
        EnsureLiked();
        if (_liked!.Contains(_current.Id))
        {
            _app.Database.Db.Execute(
                "DELETE FROM playlist_items WHERE playlist_id=? AND track_id=?", _likedId, _current.Id);
            _liked.Remove(_current.Id);
        }
        else
        {
            _app.Library.AddToPlaylist(_likedId, _current.Id);
            _liked.Add(_current.Id);
        }
        _app.Player.RefreshLocalFlags();
    }

    /// <summary>Очередь для UI: строки из индекса; треки, которых уже нет в
    /// библиотеке, показываются прочерком.</summary>
    public (List<QueueEntry> items, int current) QueueView()
    {
        var (ids, idx) = _q.View();
        var rows = _app.Library.GetMany(ids).ToDictionary(r => r.Id);
        var items = ids.Select((id, i) =>
        {
            if (!rows.TryGetValue(id, out var t))
                return new QueueEntry { Id = id, Title = "—", Current = i == idx };
            return new QueueEntry
            {
                Id = t.Id, Title = t.Title, Artist = t.Artist, Album = t.Album,
                Dur = t.Dur, Cover = t.Cover, Path = t.Path, Current = i == idx
            };
        }).ToList();
        return (items, idx);
    }

    // ----------------------------------------------- сохранение/возобновление

    /// <summary>Движок шлёт pos часто — пишем только в состояние сессии,
    /// файл сессии не трогаем покадрово.</summary>
    public void RememberPosition(double pos)
    {
        _lastPos = pos;
        if (_app.Session.State.Local is { } l) l.T = pos;
    }

    private void Persist()
    {
        var (ids, order, idx) = _q.Save();
        // Persist only replaces the in-memory session state; writing the file is left to the
        // session itself.
        _app.Session.State.Local = new LocalResume { Ids = ids, Order = order, Index = idx, T = _lastPos };
        _app.Session.State.Shuffle = _q.Shuffle;
    }

    /// <summary>Восстановление: ставим current без звука (как для Spotify с
    /// play=false) — пользователь нажмёт ▶ сам.</summary>
    public void Restore(LocalResume? r, string repeat, bool shuffle, bool makeCurrent)
    {
        if (r is null || r.Ids.Count == 0) return;
        _q.Restore(r.Ids, r.Order, r.Index, shuffle);
        _q.Repeat = repeat;
        // Tracks deleted from the library while the app was closed are removed before anything is
        // loaded.
        _q.Retain(id => _app.Library.Get(id) is not null);
        _lastPos = r.T;
        // Loaded with play=false: the engine is ready at the saved position but stays silent.
        if (makeCurrent && !_q.IsEmpty) LoadCurrent(false, r.T);
    }

    /// <summary>Заново зарядить текущий трек очереди в движок с последней
    /// позиции.</summary>
    public void Reattach(bool play)
    {
        if (!_q.IsEmpty) LoadCurrent(play, _lastPos);
    }

    /// <summary>После импорта/ремонта: если текущего трека больше нет в
    /// библиотеке — забываем его.</summary>
    public void OnLibraryChanged()
    {
        // Only the reference is cleared; the queue is left as it is, and the next play reloads
        // from the queue.
        if (_current is not null && _app.Library.Get(_current.Id) is null) _current = null;
    }
}
