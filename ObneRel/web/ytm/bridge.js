// Bridge between the music.youtube.com page and the host.
// Reports track / status / pos / queue / vis (PlaybackCoordinator.OnYtm reads them) and carries
// out {t:"ytm.cmd"} commands. Runs at document creation, so everything waits for the DOM.
(function () {
  'use strict';
  if (window.top !== window || location.hostname !== 'music.youtube.com') return;
  if (window.__ROG_BRIDGE) return;           // one bridge per document
  window.__ROG_BRIDGE = true;

  var SEL = window.__ROG_SEL || {};
  var TICK_MS = 500;
  var MODES = ['NONE', 'ALL', 'ONE'];
  var wv = window.chrome && window.chrome.webview;

  function post(m) {
    if (wv && typeof wv.postMessage === 'function') {
      try { wv.postMessage(m); } catch (e) { /* view is closing */ }
    }
  }
  function log(msg, e) { console.debug('[rog] ' + msg, e || ''); }

  // --- DOM helpers

  function sels(key) { var v = SEL[key]; return v == null ? [] : Array.isArray(v) ? v : [v]; }
  function q(key, root) {
    var list = sels(key);
    for (var i = 0; i < list.length; i++) {
      try { var el = (root || document).querySelector(list[i]); if (el) return el; } catch (e) { /* bad selector */ }
    }
    return null;
  }
  function text(el) { return el ? (el.textContent || '').replace(/\s+/g, ' ').trim() : ''; }
  function label(el) { return el ? (el.getAttribute('aria-label') || el.getAttribute('title') || '') : ''; }
  function sleep(ms) { return new Promise(function (r) { setTimeout(r, ms); }); }
  function round(x, d) { var k = Math.pow(10, d || 0); return Math.round((Number(x) || 0) * k) / k; }
  function shown(el) {
    for (var n = el; n && n.nodeType === 1; n = n.parentElement) {
      if (n.hidden) return false;
      var cs = getComputedStyle(n);
      if (cs.display === 'none' || cs.visibility === 'hidden') return false;
    }
    return !!el;
  }
  // Calls fn once ready() holds; at document creation there is no <html> yet.
  function when(ready, fn) {
    if (ready()) return fn();
    var mo = new MutationObserver(function () {
      if (ready()) { mo.disconnect(); fn(); }
    });
    mo.observe(document, { childList: true, subtree: true });
  }

  // The html5 player exposes an API on its element; every call is optional.
  function playerMethod(name) {
    var p = q('player');
    return p && typeof p[name] === 'function' ? p[name].bind(p) : null;
  }
  function tryCall(name) {
    var f = playerMethod(name);
    if (!f) return undefined;
    try { return f.apply(null, [].slice.call(arguments, 1)); } catch (e) { return undefined; }
  }

  // --- theme and fonts

  var FACES = [['ROG Plex Sans', 400, 'sans400'], ['ROG Plex Sans', 500, 'sans500'],
               ['ROG Plex Sans', 600, 'sans600'], ['ROG Plex Mono', 400, 'mono400']];

  function injectStyle() {
    if (document.getElementById('rog-theme')) return;
    var F = window.__ROG_FONTS || {};
    var css = FACES.filter(function (f) { return F[f[2]]; }).map(function (f) {
      return '@font-face{font-family:"' + f[0] + '";font-style:normal;font-weight:' + f[1] +
        ';font-display:swap;src:url(data:font/woff2;base64,' + F[f[2]] + ') format("woff2")}';
    }).join('\n');
    if (typeof window.__ROG_THEME_CSS === 'string') css += '\n' + window.__ROG_THEME_CSS;
    var st = document.createElement('style');
    st.id = 'rog-theme';
    st.textContent = css;
    (document.head || document.documentElement).appendChild(st);
  }

  // --- video and audio engine

  var video = null, buffering = false, lastPosAt = 0;
  var eng = null, engTried = false;
  var VIDEO_EVENTS = ['play', 'pause', 'playing', 'waiting', 'stalled', 'canplay', 'seeking', 'seeked', 'ratechange',
                      'volumechange', 'durationchange', 'loadedmetadata', 'ended', 'emptied', 'timeupdate'];

  function engine() {
    if (eng || engTried) return eng;
    engTried = true;
    if (!window.AudioEngine || !(window.AudioContext || window.webkitAudioContext)) return null;
    try { eng = window.AudioEngine.create(); } catch (e) { eng = null; log('engine', e); }
    return eng;
  }

  function onVideo(e) {
    switch (e.type) {
      case 'timeupdate':
        if (Date.now() - lastPosAt >= TICK_MS - 50 && !video.paused) postPos(false);
        return;
      case 'waiting': case 'stalled': buffering = true; break;
      case 'playing': case 'canplay': case 'pause': case 'emptied': buffering = false; break;
      case 'seeked': postPos(true); break;
    }
    if ((e.type === 'play' || e.type === 'playing') && eng) eng.resume();
    soon();
  }

  function findVideo() {
    var v = q('video');
    if (v === video) return;
    if (video) VIDEO_EVENTS.forEach(function (t) { video.removeEventListener(t, onVideo); });
    video = v;
    buffering = false;
    if (!v) return;
    VIDEO_EVENTS.forEach(function (t) { v.addEventListener(t, onVideo); });
    var en = engine();
    if (en) try { en.attach(v); } catch (e) { log('attach', e); }
    soon();
  }

  // --- reading the page

  function isAd() { return !!q('adShowing'); }
  function stillThereDialog() {
    var list = sels('stillThereDialog'), re = SEL.stillThereText;
    for (var i = 0; re && i < list.length; i++) {
      var all = document.querySelectorAll(list[i]);
      for (var j = 0; j < all.length; j++) if (shown(all[j]) && re.test(text(all[j]))) return all[j];
    }
    return null;
  }
  function skipButton() { var b = q('adSkip'); return b && shown(b) ? b : null; }

  function duration() {
    var d = video && video.duration;
    if (!(d > 0 && isFinite(d))) d = Number(tryCall('getDuration')) || 0;
    if (!(d > 0)) {                                   // "1:02 / 3:45"
      var m = /\/\s*([\d:]+)/.exec(text(q('timeInfo')));
      if (m) d = m[1].split(':').reduce(function (a, x) { return a * 60 + (+x || 0); }, 0);
    }
    return d > 0 && isFinite(d) ? round(d, 3) : 0;
  }

  function volume() {
    var v = tryCall('getVolume');
    if (typeof v === 'number' && isFinite(v)) return Math.round(v);
    return video ? Math.round(video.volume * 100) : 100;
  }
  function muted() {
    var m = tryCall('isMuted');
    return typeof m === 'boolean' ? m : !!(video && video.muted);
  }

  function liked() {
    var r = q('likeRenderer');
    if (!r) return 'INDIFFERENT';
    var s = (r.getAttribute('like-status') || r.likeStatus || '').toUpperCase();
    if (s === 'LIKE' || s === 'DISLIKE' || s === 'INDIFFERENT') return s;
    var pressed = function (b) { return !!b && b.getAttribute('aria-pressed') === 'true'; };
    return pressed(q('like', r)) ? 'LIKE' : pressed(q('dislike', r)) ? 'DISLIKE' : 'INDIFFERENT';
  }

  // null when the mode cannot be read at all.
  function repeatMode() {
    var bar = q('playerBar');
    if (bar) {
      var a = (bar.getAttribute('repeat-mode') || bar.getAttribute('repeat-mode_') || bar.repeatMode_ || '').toString().toUpperCase();
      if (MODES.indexOf(a) >= 0) return a;
    }
    var l = label(q('repeat')).toLowerCase();
    if (!l) return null;
    if (/\boff\b|выкл|отключ|не повтор/.test(l)) return 'NONE';
    if (/\bone\b|одн|трек|песн/.test(l)) return 'ONE';
    if (/\ball\b|все|плейлист|очеред/.test(l)) return 'ALL';
    return null;
  }

  function videoData() {
    var d = tryCall('getVideoData');
    return d && typeof d === 'object' ? d : {};
  }

  function bigCover(u) {
    return u.replace(/=w\d+-h\d+/, '=w544-h544').replace(/=s\d+(?=[-&]|$)/, '=s544')
      .replace(/\/(default|mqdefault)\.jpg/, '/hqdefault.jpg');
  }
  function cover(id) {
    var img = q('cover'), src = img ? (img.currentSrc || img.src || '') : '';
    if (/^https:/.test(src)) return bigCover(src);
    var md = navigator.mediaSession && navigator.mediaSession.metadata;
    var art = md && md.artwork && md.artwork.length ? md.artwork[md.artwork.length - 1].src : '';
    if (/^https:/.test(art)) return art;
    return id ? 'https://i.ytimg.com/vi/' + id + '/hqdefault.jpg' : '';
  }

  function readTrack() {
    var vd = videoData(), params = new URLSearchParams(location.search);
    var id = (location.pathname === '/watch' && params.get('v')) || vd.video_id || params.get('v') || '';
    if (!id) return null;
    var list = params.get('list') || vd.list || tryCall('getPlaylistId') || '';
    var md = (navigator.mediaSession && navigator.mediaSession.metadata) || {};
    // Byline: "Artist, Artist & Artist • Album • 2021" for songs, "Artist • 1M views • ..." for videos.
    var by = q('byline'), parts = text(by).split(/\s+•\s+/), albumA = by && q('albumLink', by);
    var album = text(albumA) || (parts.length > 2 && /^\d{4}$/.test(parts[parts.length - 1]) ? parts[1] : '') || md.album || '';
    return {
      id: id,
      title: text(q('title')) || md.title || vd.title || '',
      artist: parts[0] || md.artist || vd.author || '',
      album: album,
      cover: cover(id),
      dur: duration(),
      url: 'https://music.youtube.com/watch?v=' + encodeURIComponent(id) + (list ? '&list=' + encodeURIComponent(list) : ''),
      list: String(list)
    };
  }

  function readStatus() {
    var v = video, ad = isAd();
    return {
      playing: !!v && !v.paused && !v.ended,
      pos: v ? round(v.currentTime, 2) : 0,
      dur: duration(),
      vol: volume(),
      muted: muted(),
      rate: v ? v.playbackRate : 1,
      liked: liked(),
      repeat: repeatMode() || 'NONE',
      ad: ad,
      adSkippable: ad && !!skipButton(),
      buffering: !!v && !v.paused && (buffering || !!v.seeking)
    };
  }

  // --- queue

  function queueRows() {
    var root = q('queue');
    if (!root) return [];
    var twin = sels('queueTwin')[0];
    return [].slice.call(root.querySelectorAll(sels('queueItem').join(','))).filter(function (r) {
      return !(twin && r.closest(twin));
    });
  }

  function rowCover(r) {
    var img = q('queueThumb', r), src = img ? (img.currentSrc || img.src || '') : '';
    if (/^https:/.test(src)) return src;
    var d = r.data || {};                             // the renderer's data, when Polymer exposes it
    return d.videoId ? 'https://i.ytimg.com/vi/' + d.videoId + '/default.jpg' : '';
  }

  function isCurrent(r) {
    var s = r.getAttribute('play-button-state');
    return r.hasAttribute('selected') || (!!s && s !== 'default');
  }

  function readQueue() {
    var index = -1;
    var items = queueRows().map(function (r, i) {
      if (index < 0 && isCurrent(r)) index = i;
      return { title: text(q('queueTitle', r)), artist: text(q('queueByline', r)),
               dur: text(q('queueDuration', r)), cover: rowCover(r), current: false };
    });
    if (index >= 0) items[index].current = true;
    return { items: items, index: index };
  }

  var queueRoot = null, queueObs = null, queueTimer = 0;
  function watchQueue() {
    var root = q('queue');
    if (root === queueRoot) return;
    if (queueObs) queueObs.disconnect();
    queueRoot = root;
    if (!root) return;
    queueObs = new MutationObserver(function () {
      clearTimeout(queueTimer);
      queueTimer = setTimeout(postQueue, 400);
    });
    queueObs.observe(root, { childList: true, subtree: true, characterData: true,
                             attributes: true, attributeFilter: ['selected', 'play-button-state', 'src'] });
    postQueue();
  }

  // --- posting

  var lastTrack = null, lastTrackKey = '', seenId = '', seenAt = 0, lastStatusKey = '', lastQueueKey = '';

  function postTrack() {
    if (isAd()) return;                                 // the ad's own video is no track
    var t = readTrack();
    if (!t || !t.title) return;                         // player bar not rendered yet
    if (t.id !== seenId) { seenId = t.id; seenAt = Date.now(); }
    // Right after a change the bar may still show the old song: give it a moment.
    if (lastTrack && t.id !== lastTrack.id && t.title === lastTrack.title && Date.now() - seenAt < 2500) return;
    var key = JSON.stringify([t.id, t.title, t.artist, t.album, t.cover, Math.round(t.dur), t.list]);
    if (key === lastTrackKey) return;
    lastTrackKey = key;
    lastTrack = t;
    post({ t: 'track', track: t });
  }

  function postStatus() {
    var s = readStatus();
    var key = JSON.stringify([s.playing, Math.round(s.dur), s.vol, s.muted, s.rate, s.liked, s.repeat, s.ad, s.adSkippable, s.buffering]);
    if (key === lastStatusKey) return s;
    lastStatusKey = key;
    post({ t: 'status', s: s });
    return s;
  }

  function postPos(seek) {
    if (!video || isAd()) return;
    lastPosAt = Date.now();
    var m = { t: 'pos', pos: round(video.currentTime, 2), dur: duration() };
    if (seek) m.seek = true;
    post(m);
  }

  function postQueue() {
    if (!q('queue')) return;
    var qu = readQueue(), key = JSON.stringify(qu);
    if (key === lastQueueKey) return;
    lastQueueKey = key;
    post({ t: 'queue', items: qu.items, index: qu.index });
  }

  var soonTimer = 0;
  function soon() {
    if (soonTimer) return;
    soonTimer = setTimeout(function () { soonTimer = 0; postTrack(); postStatus(); }, 150);
  }

  function tick() {
    try {
      findVideo();
      watchQueue();
      postTrack();
      var s = postStatus();
      if (s.playing && Date.now() - lastPosAt >= TICK_MS - 50) postPos(false);
    } catch (e) { log('tick', e); }
  }

  // --- vis

  var visTimer = 0;
  function setVis(on) {
    clearInterval(visTimer);
    visTimer = 0;
    if (!on) return false;
    if (!engine()) throw new Error('no audio engine');
    var idle = false;
    visTimer = setInterval(function () {
      var playing = video && !video.paused;
      if (!playing && idle) return;
      idle = !playing;
      post({ t: 'vis', b: playing ? eng.bands(36) : new Array(36).fill(0) });
    }, 33);
    return true;
  }

  // --- commands

  function needVideo() { if (!video) findVideo(); if (!video) throw new Error('no video element'); return video; }
  function press(key, root) {
    var b = q(key, root);
    if (!b) throw new Error(key + ' button not found');
    b.click();
    return true;
  }
  function play() {
    var v = video || (findVideo(), video);
    if (!v) return press('playPause');
    if (eng) eng.resume();
    try {
      var p = v.play();
      if (p && p.catch) p.catch(function (e) { log('play', e); });
    } catch (e) { log('play', e); }
    return true;
  }
  function pause() { if (video) video.pause(); else tryCall('pauseVideo'); return true; }
  async function waitFor(test, ms) {
    for (var t = 0; t < ms; t += 50) { if (test()) return true; await sleep(50); }
    return test();
  }

  var cmds = {
    play: play,
    pause: pause,
    toggle: function () { return video && !video.paused ? pause() : play(); },
    stop: function () { pause(); if (video) video.currentTime = 0; return true; },
    seek: function (a) {
      var v = needVideo(), s = Math.max(0, Number(a) || 0), d = duration();
      v.currentTime = d > 0 ? Math.min(s, d) : s;
      return true;
    },
    vol: function (a) {
      var n = Math.max(0, Math.min(100, Math.round(Number(a) || 0)));
      if (playerMethod('setVolume')) tryCall('setVolume', n);
      else needVideo().volume = n / 100;
      var sl = q('volumeSlider');
      if (sl && 'value' in sl) try { sl.value = n; } catch (e) { /* cosmetic only */ }
      return n;
    },
    mute: function (a) {
      var on = a === undefined ? !muted() : !!a;
      if (playerMethod(on ? 'mute' : 'unMute')) tryCall(on ? 'mute' : 'unMute');
      else needVideo().muted = on;
      return on;
    },
    rate: function (a) {
      var r = Number(a) > 0 ? Number(a) : 1;
      tryCall('setPlaybackRate', r);
      needVideo().playbackRate = r;
      return r;
    },
    fade: function (a) {
      if (!engine()) throw new Error('no audio engine');
      a = a || {};
      return eng.fade(a.to, a.ms);
    },
    audio: function (a) {
      if (!engine()) throw new Error('no audio engine');
      return eng.setGainDb(a && typeof a === 'object' ? a.gain : a);
    },
    sink: function (a) {
      if (engine()) return eng.setSink(a || '');
      var v = needVideo();
      if (typeof v.setSinkId !== 'function') throw new Error('setSinkId is not supported');
      return v.setSinkId(a || '').then(function () { return true; });
    },
    vis: function (a) { return setVis(!!a); },
    next: function () { return press('next'); },
    prev: function () { return press('prev'); },
    shuffle: function () { return press('shuffle'); },
    like: async function () {
      var r = q('likeRenderer');
      press('like', r || undefined);
      await sleep(250);
      return liked();
    },
    repeat: async function (a) {
      var want = String(a || 'NONE').toUpperCase();
      if (MODES.indexOf(want) < 0) throw new Error('bad repeat mode: ' + a);
      for (var i = 0; i < 3 && repeatMode() !== want; i++) {
        var before = repeatMode();
        press('repeat');
        await waitFor(function () { return repeatMode() !== before; }, 800);
      }
      var got = repeatMode();
      if (got !== want) throw new Error('repeat mode is ' + got);
      return got;
    },
    playQueue: function (a) {
      var rows = queueRows(), n = Number(a), row = rows[n];
      if (!row) throw new Error('no queue row ' + a + ' of ' + rows.length);
      // Clicking the current row's play button would pause it.
      if (isCurrent(row)) return play();
      (q('queuePlay', row) || row).click();
      return n;
    },
    skipAd: function () {
      var b = skipButton();
      if (!b) return false;
      b.click();
      return true;
    },
    stillThereYes: function () {
      var b = q('stillThereYes'), words = SEL.stillThereYesText;
      if (b && !shown(b)) b = null;
      if (!b && words) {
        // Fallback: an open dialog that reads like the prompt, and its "Yes" button.
        var dlg = stillThereDialog();
        b = dlg && [].slice.call(dlg.querySelectorAll('button, tp-yt-paper-button, [role="button"]'))
          .filter(function (x) { return words.test(text(x) || label(x)); })[0];
      }
      if (!b) return false;
      b.click();
      if (video && video.paused) setTimeout(play, 300);
      return true;
    }
  };

  function onMessage(e) {
    var m = e && e.data;
    if (typeof m === 'string') { try { m = JSON.parse(m); } catch (err) { return; } }
    if (!m || m.t !== 'ytm.cmd') return;
    var h = Object.prototype.hasOwnProperty.call(cmds, m.c) ? cmds[m.c] : null;
    Promise.resolve().then(function () {
      if (!h) throw new Error('unknown command: ' + m.c);
      return h(m.a);
    }).then(function (r) {
      if (m.id != null) post({ t: 'ytm.res', id: m.id, ok: true, r: r === undefined ? null : r });
      soon();
    }, function (err) {
      log('cmd ' + m.c, err);
      if (m.id != null) post({ t: 'ytm.res', id: m.id, ok: false, r: String((err && err.message) || err) });
    });
  }

  // --- start

  if (wv && typeof wv.addEventListener === 'function') wv.addEventListener('message', onMessage);
  when(function () { return !!document.head; }, injectStyle);
  when(function () { return !!document.body; }, function () {
    tick();
    setInterval(tick, TICK_MS);
    // YTM is a single-page app: a navigation may swap the player or the queue.
    window.addEventListener('yt-navigate-finish', function () { setTimeout(tick, 300); });
  });
})();
