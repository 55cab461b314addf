// ObneRel main page: the window's UI and the local audio engine.
// Talks to the host only through chrome.webview (see the page/host protocol).
(() => {
  "use strict";

  // ---------------------------------------------------------------- host bridge

  var wv = window.chrome && window.chrome.webview;

  function post(msg) {
    if (wv && typeof wv.postMessage === "function") {
      try { wv.postMessage(msg); } catch (e) { console.debug("post failed", e); }
    } else {
      console.debug("post (no host)", msg);
    }
  }

  function cmd(c, a) { post(a === undefined ? { t: "cmd", c: c } : { t: "cmd", c: c, a: a }); }

  // ---------------------------------------------------------------- helpers

  var $ = (id) => document.getElementById(id);

  // Tiny element builder: h("div", {class: "x", onclick: fn}, "text", child...)
  function h(tag, attrs) {
    var el = document.createElement(tag);
    if (attrs) for (var k in attrs) {
      var v = attrs[k];
      if (v == null || v === false) continue;
      if (k.slice(0, 2) === "on") el.addEventListener(k.slice(2), v);
      else if (k === "class") el.className = v;
      else if (k === "text") el.textContent = v;
      else if (k in el && typeof v !== "string") el[k] = v;
      else el.setAttribute(k, v === true ? "" : v);
    }
    (function add(list) {
      for (var i = 0; i < list.length; i++) {
        var c = list[i];
        if (c == null || c === false) continue;
        if (Array.isArray(c)) add(c);
        else el.appendChild(typeof c === "object" ? c : document.createTextNode(String(c)));
      }
    })([].slice.call(arguments, 2));
    return el;
  }

  function clear(el) { while (el.firstChild) el.removeChild(el.firstChild); return el; }

  function debounce(fn, ms) {
    var t = 0;
    return (...args) => { clearTimeout(t); t = setTimeout(() => fn(...args), ms); };
  }

  function fmtTime(s) {
    if (typeof s === "string") return s;
    s = Math.max(0, Math.floor(Number(s) || 0));
    var hh = Math.floor(s / 3600), mm = Math.floor(s / 60) % 60, ss = s % 60;
    return (hh ? hh + ":" + (mm < 10 ? "0" : "") : "") + mm + ":" + (ss < 10 ? "0" : "") + ss;
  }

  function fmtMs(ms) {
    var m = Math.round((Number(ms) || 0) / 60000);
    return m >= 60 ? Math.floor(m / 60) + " ч " + (m % 60) + " мин" : m + " мин";
  }

  function fmtDate(d) {
    if (d == null || d === "") return "";
    if (typeof d === "number") d = new Date(d < 1e12 ? d * 1000 : d);
    else if (!isNaN(Date.parse(d)) && /^\d{4}-/.test(d)) d = new Date(d);
    else return String(d);
    return d.toLocaleDateString("ru-RU", { day: "numeric", month: "short", year: "numeric" });
  }

  function fmtWhen(ms) {
    var d = new Date(Number(ms) || 0);
    return d.toLocaleDateString("ru-RU", { day: "numeric", month: "short" }) + " " +
      d.toLocaleTimeString("ru-RU", { hour: "2-digit", minute: "2-digit" });
  }

  // A stable colour per title for covers that have no picture.
  function tint(s) {
    var n = 0; s = String(s || "");
    for (var i = 0; i < s.length; i++) n = (n * 31 + s.charCodeAt(i)) | 0;
    return "hsl(" + (Math.abs(n) % 360) + ",35%,32%)";
  }

  function coverEl(url, seed, cls) {
    var box = h("div", { class: "cover " + (cls || "") });
    box.style.background = tint(seed);
    if (url) box.appendChild(h("img", { src: url, alt: "", loading: "lazy", onerror: (e) => e.target.remove() }));
    return box;
  }

  // Inline SVG icons (24×24, filled with the text colour): symbols like ⏮ are missing from many fonts.
  var ICONS = {
    play: "M8 5v14l11-7z",
    pause: "M6 5h4v14H6zm8 0h4v14h-4z",
    prev: "M6 6h2v12H6zm3.5 6 8.5 6V6z",
    next: "M16 6h2v12h-2zM6 18l8.5-6L6 6z",
    vol: "M3 9v6h4l5 5V4L7 9zm13.5 3A4.5 4.5 0 0 0 14 8v8a4.5 4.5 0 0 0 2.5-4zM14 3.2v2.1a7 7 0 0 1 0 13.4v2.1a9 9 0 0 0 0-17.6z",
    muted: "M3 9v6h4l5 5V4L7 9zm13.6.4 1.4-1.4 2.1 2.1 2.1-2.1 1.4 1.4-2.1 2.1 2.1 2.1-1.4 1.4-2.1-2.1-2.1 2.1-1.4-1.4 2.1-2.1z",
    mini: "M2 5h20v14H2zm2 2v10h16V7zm7 4h7v5h-7z"
  };

  function setIcon(el, name) {
    if (el.dataset.icon === name && el.firstChild) return;
    el.dataset.icon = name;
    el.innerHTML = '<svg viewBox="0 0 24 24" width="18" height="18" aria-hidden="true"><path fill="currentColor" fill-rule="evenodd" d="' +
      ICONS[name] + '"/></svg>';
  }

  // ---- local engine
  // Two <audio> elements: `cur` plays, `nxt` holds the preloaded next track.

  var Engine = (() => {
    var web = window.AudioEngine ? window.AudioEngine.create() : null;
    var cur = mk(), nxt = mk();
    var nextUrl = null, pendingAt = null, buffering = false;
    var vol = 1, muted = false, rate = 1;
    var lastPos = 0, visTimer = 0;

    function mk() {
      var a = document.createElement("audio");
      a.crossOrigin = "anonymous";
      a.preload = "auto";
      document.body.appendChild(a);
      ["play", "pause", "playing", "waiting", "volumechange", "ratechange", "loadedmetadata",
        "durationchange", "canplay", "timeupdate", "seeked", "ended", "error", "stalled"].forEach((ev) => {
        a.addEventListener(ev, (e) => onMedia(a, e.type));
      });
      if (web) web.attach(a);
      return a;
    }

    function evt(e, extra) {
      var m = { t: "local.evt", e: e };
      if (extra) for (var k in extra) m[k] = extra[k];
      post(m);
    }

    function loaded(a) { return !!a.getAttribute("src"); }
    function pos() { return pendingAt != null ? pendingAt : (Number(cur.currentTime) || 0); }
    function dur() { var d = Number(cur.duration); return isFinite(d) && d > 0 ? d : 0; }
    function playing() { return loaded(cur) && !cur.paused && !cur.ended; }

    function state() {
      return { playing: playing(), pos: pos(), dur: dur(), vol: Math.round(vol * 100),
        muted: muted, rate: rate, buffering: buffering };
    }

    var lastStatus = "";
    function status() {
      var s = state(), key = JSON.stringify(s);
      if (key !== lastStatus) { lastStatus = key; evt("status", { s: s }); }
    }

    function onMedia(a, type) {
      if (a !== cur) {
        // A preload that fails is dropped, so the end of the current track reports "ended".
        if (a === nxt && type === "error" && loaded(a)) nextUrl = null;
        return;
      }
      switch (type) {
        case "loadedmetadata":
          if (pendingAt != null) {
            var at = pendingAt; pendingAt = null;
            try { cur.currentTime = Math.min(at, dur() || at); } catch (e) { /* not seekable */ }
          }
          status(); break;
        case "timeupdate":
          var now = Date.now();
          if (playing() && now - lastPos >= 250) { lastPos = now; evt("pos", { pos: pos(), dur: dur() }); }
          break;
        case "seeked":
          evt("pos", { pos: pos(), dur: dur(), seek: true }); break;
        case "waiting": case "stalled":
          buffering = true; status(); break;
        case "playing": case "canplay":
          buffering = false; status(); break;
        case "pause":
          buffering = false; status(); break;
        case "ended":
          onEnded(); break;
        case "error":
          if (!loaded(cur)) return;
          var err = cur.error;
          evt("error", { msg: err ? "media error " + err.code + (err.message ? ": " + err.message : "") : "media error" });
          break;
        default:
          status();
      }
    }

    // Gapless-ish hand-over: the preloaded element becomes the current one.
    function swap() {
      var old = cur;
      cur = nxt; nxt = old;
      nextUrl = null; pendingAt = null;
      apply(cur);
      try { old.pause(); } catch (e) { /* ignore */ }
      unload(old);
    }

    function onEnded() {
      if (nextUrl && loaded(nxt)) {
        swap();
        start();
        evt("advanced");
        status();
      } else {
        status();
        evt("ended");
      }
    }

    function apply(a) {
      a.volume = vol;
      a.muted = muted;
      a.defaultPlaybackRate = rate;
      a.playbackRate = rate;
    }

    function unload(a) {
      if (!loaded(a)) return;
      a.removeAttribute("src");
      try { a.load(); } catch (e) { /* ignore */ }
    }

    function start() {
      if (!loaded(cur)) return;
      if (web) web.resume();
      var p;
      try { p = cur.play(); } catch (e) { p = null; }
      if (p && typeof p.catch === "function") p.catch((e) => {
        // AbortError just means the source changed before playback began.
        if (e && e.name !== "AbortError") { buffering = false; status(); }
      });
    }

    function stopPlay() { try { cur.pause(); } catch (e) { /* ignore */ } }

    function setNext(a) {
      var url = a && a.url ? String(a.url) : null;
      if (url === nextUrl && (url === null || loaded(nxt))) return;
      nextUrl = url;
      if (url) { nxt.src = url; apply(nxt); } else unload(nxt);
    }

    function load(a) {
      a = a || {};
      var url = String(a.url || "");
      if (url && url === nextUrl && loaded(nxt)) swap();
      else if (!url) { stopPlay(); pendingAt = null; unload(cur); }
      else {
        stopPlay();
        pendingAt = null;
        cur.src = url;
        apply(cur);
      }
      var at = Number(a.at) || 0;
      if (at > 0) {
        if (cur.readyState >= 1) { try { cur.currentTime = at; } catch (e) { pendingAt = at; } }
        else pendingAt = at;
      }
      setNext(a.next || null);
      if (a.play) start();
      status();
    }

    function setVis(on) {
      clearInterval(visTimer); visTimer = 0;
      if (!on) return;
      visTimer = setInterval(() => {
        if (playing()) evt("vis", { b: web ? web.bands(36) : new Array(36).fill(0) });
      }, 40);
    }

    // Each command returns its result (or a Promise of it) for requests that carry an id.
    function run(c, a) {
      switch (c) {
        case "load": load(a); break;
        case "setNext": setNext(a); break;
        case "play": start(); break;
        case "pause": stopPlay(); break;
        case "toggle": if (playing()) stopPlay(); else start(); break;
        case "stop":
          stopPlay(); pendingAt = null; unload(cur); setNext(null); buffering = false; status(); break;
        case "seek":
          var s = Math.max(0, Number(a) || 0);
          if (cur.readyState >= 1) { try { cur.currentTime = s; } catch (e) { pendingAt = s; } }
          else if (loaded(cur)) pendingAt = s;
          break;
        case "vol":
          vol = Math.max(0, Math.min(100, Number(a) || 0)) / 100;
          apply(cur); apply(nxt); status(); break;
        case "mute":
          muted = !!a; apply(cur); apply(nxt); status(); break;
        case "rate":
          rate = Number(a) > 0 ? Number(a) : 1; apply(cur); apply(nxt); status(); break;
        case "fade":
          // Answered at once: a long ramp would outlast the host's request timeout.
          if (web) web.fade(a && a.to, a && a.ms);
          break;
        case "audio":
          if (web) web.setGainDb(a && a.gain);
          break;
        case "vis": setVis(!!a); break;
        case "sink":
          if (!web) throw new Error("Web Audio недоступен");
          return web.setSink(a || "");
        default:
          throw new Error("unknown command: " + c);
      }
      return state();
    }

    function handle(m) {
      var p;
      try { p = Promise.resolve(run(m.c, m.a)); } catch (e) { p = Promise.reject(e); }
      if (m.id == null) { p.catch((e) => console.debug("local.cmd", m.c, e)); return; }
      p.then((r) => { post({ t: "local.res", id: m.id, ok: true, r: r === undefined ? null : r }); },
        (e) => { post({ t: "local.res", id: m.id, ok: false, r: String(e && e.message || e) }); });
    }

    if (web) web.onDeviceChange((removed) => { evt("devicechange", { removedCurrent: !!removed }); });

    return { handle: handle };
  })();

  // ---- window chrome

  // Buttons that only notify the host: <button data-post="win.min">
  document.querySelectorAll("[data-post]").forEach((b) => b.addEventListener("click", () => post({ t: b.dataset.post })));

  // Only the bare strip drags; tabs and buttons keep their clicks.
  var isStrip = (e) => e.target.classList.contains("drag") || e.target.id === "titlebar";
  // The host's drag runs a modal move loop that swallows the dblclick, so the second press decides.
  $("titlebar").addEventListener("mousedown", (e) => {
    if (e.button === 0 && isStrip(e)) post({ t: e.detail === 2 ? "win.max" : "win.drag" });
  });
  // Thin resize zones on every edge and corner.
  ["top", "bottom", "left", "right", "topleft", "topright", "bottomleft", "bottomright"].forEach((edge) => {
    document.body.appendChild(h("div", { class: "edge", "data-edge": edge, onmousedown: (e) => {
      if (e.button === 0) { e.preventDefault(); post({ t: "win.resize", edge: edge }); }
    } }));
  });

  // ---- YouTube Music area + holes

  var ytmArea = $("ytm-area");
  var lastPlace = "", lastHoles = "", lastRect = { x: 0, y: 0, w: 0, h: 0 };

  function ytmVisible() { return view === "ytm" && !document.hidden; }

  function placeYtm() {
    var vis = ytmVisible();
    if (vis) {
      var r = ytmArea.getBoundingClientRect();
      if (r.width > 0 && r.height > 0)
        lastRect = { x: Math.round(r.left), y: Math.round(r.top), w: Math.round(r.width), h: Math.round(r.height) };
      else vis = false;
    }
    var m = { t: "ytm.place", x: lastRect.x, y: lastRect.y, w: lastRect.w, h: lastRect.h, visible: vis };
    var key = JSON.stringify(m);
    if (key !== lastPlace) { lastPlace = key; post(m); }
    updateHoles();
  }

  // Our own popups and toasts that lie over the native YouTube Music view.
  function updateHoles() {
    var rects = [];
    if (ytmVisible()) {
      var a = lastRect;
      document.querySelectorAll(".pop:not([hidden]), .toast").forEach((el) => {
        var r = el.getBoundingClientRect();
        if (r.width < 1 || r.height < 1) return;
        if (r.right <= a.x || r.left >= a.x + a.w || r.bottom <= a.y || r.top >= a.y + a.h) return;
        rects.push({ x: Math.floor(r.left), y: Math.floor(r.top), w: Math.ceil(r.width), h: Math.ceil(r.height) });
      });
    }
    var key = JSON.stringify(rects);
    if (key !== lastHoles) { lastHoles = key; post({ t: "ytm.holes", rects: rects }); }
  }

  if (typeof window.ResizeObserver === "function") new ResizeObserver(() => placeYtm()).observe(ytmArea);
  window.addEventListener("resize", placeYtm);
  document.addEventListener("visibilitychange", placeYtm);
  setInterval(() => { if (view === "ytm") placeYtm(); }, 1000);   // catches moves without a resize

  // ---- views

  var view = "";
  var VIEWS = ["ytm", "downloads", "podcasts", "dl", "history", "settings"];
  var dlTimer = 0;

  function showView(id) {
    if (VIEWS.indexOf(id) < 0) return;
    var changed = id !== view;
    view = id;
    VIEWS.forEach((v) => $("v-" + v).classList.toggle("active", v === id));
    document.querySelectorAll("#tabs button").forEach((b) => b.classList.toggle("active", b.dataset.view === id));
    closeMenus();
    placeYtm();
    if (changed) onOpen(id);
  }

  function onOpen(id) {
    clearInterval(dlTimer); dlTimer = 0;
    if (id === "downloads") {
      if (!lib.loaded || lib.dirty) libQuery(0);
      post({ t: "lib.folders" }); post({ t: "lib.playlists" });
    } else if (id === "podcasts") post({ t: "pod.list" });
    else if (id === "dl") { post({ t: "dl.list" }); dlTimer = setInterval(pollDl, 2000); }
    else if (id === "history") { histList(); post({ t: "hist.stats", period: hist.period }); }
  }

  document.querySelectorAll("#tabs button").forEach((b) => {
    b.onclick = () => showView(b.dataset.view);
  });

  // ---- menus & toasts

  function closeMenus() {
    document.querySelectorAll(".menu").forEach((m) => { m.hidden = true; });
    updateHoles();
  }

  // Opens a menu next to an anchor, kept inside the window.
  function openMenu(menu, anchor) {
    closeMenus();
    menu.hidden = false;
    var r = anchor.getBoundingClientRect(), mw = menu.offsetWidth, mh = menu.offsetHeight;
    var x = Math.min(r.left, window.innerWidth - mw - 8);
    var y = r.bottom + mh + 8 > window.innerHeight ? r.top - mh - 4 : r.bottom + 4;
    menu.style.left = Math.max(8, x) + "px";
    menu.style.top = Math.max(8, y) + "px";
    updateHoles();
  }

  document.addEventListener("mousedown", (e) => {
    if (!e.target.closest(".menu") && !e.target.closest("[data-menu]")) closeMenus();
  });
  document.addEventListener("keydown", (e) => { if (e.key === "Escape") closeMenus(); });

  function toast(text) {
    var t = h("div", { class: "toast", text: text });
    $("toasts").appendChild(t);
    updateHoles();
    setTimeout(() => { t.remove(); updateHoles(); }, 4000);
  }

  // ---- player bar

  var P = { playing: false, repeat: "NONE", muted: false, vol: 100, dur: 0, liked: "INDIFFERENT" };
  var seeking = false, volDrag = false;
  var REPEAT_NEXT = { NONE: "ALL", ALL: "ONE", ONE: "NONE" };

  function renderPlayer(p) {
    P = p || {};
    var t = P.track;
    $("p-title").textContent = t ? t.title || "Без названия" : "Ничего не играет";
    $("p-artist").textContent = t ? [t.artist, t.album].filter(Boolean).join(" — ") : "";
    var img = $("cover-img");
    $("cover").style.background = tint(t ? t.title + t.artist : "");
    if (t && t.cover) { if (img.getAttribute("src") !== t.cover) img.src = t.cover; img.hidden = false; }
    else { img.hidden = true; img.removeAttribute("src"); }
    var play = $("p-play");
    setIcon(play, P.playing ? "pause" : "play");
    play.title = P.playing ? "Пауза" : "Играть";
    play.classList.toggle("busy", !!P.buffering);
    var liked = P.liked === "LIKE";
    $("p-like").innerHTML = liked ? "&#x2665;" : "&#x2661;";
    $("p-like").classList.toggle("on", liked);
    var rep = P.repeat || "NONE";
    $("p-repeat").innerHTML = rep === "ONE" ? "&#x21BB;<sup>1</sup>" : "&#x21BB;";
    $("p-repeat").classList.toggle("on", rep !== "NONE");
    $("p-repeat").title = { NONE: "Повтор выключен", ALL: "Повтор всех", ONE: "Повтор трека" }[rep] || "Повтор";
    $("p-shuffle").classList.toggle("on", !!P.shuffle);
    setIcon($("p-mute"), P.muted || !P.vol ? "muted" : "vol");
    if (!volDrag) $("p-vol").value = P.vol == null ? 100 : P.vol;
    $("p-skipad").hidden = !(P.ad && P.adSkippable);
    document.body.classList.toggle("ad", !!P.ad);
    renderPos(P.pos, P.dur);
    if (!P.playing) renderVis([]);
  }

  // Four bars over the cover from the host's spectrum bands (0..255): each watches one band
  // picked on a 36-band scale, rises at once and falls back smoothly.
  var visLevels = [0, 0, 0, 0];
  function renderVis(b) {
    var bars = $("p-vis").children;
    [2, 6, 12, 20].forEach((pick, i) => {
      var v = b.length ? (Number(b[Math.min(b.length - 1, Math.floor(pick * b.length / 36))]) || 0) / 255 : 0;
      visLevels[i] = v > visLevels[i] || !b.length ? v : visLevels[i] * 0.8 + v * 0.2;
      bars[i].style.height = (3 + 9 * visLevels[i]) + "px";
    });
  }

  function renderPos(pos, dur) {
    pos = Number(pos) || 0; dur = Number(dur) || 0;
    P.pos = pos; P.dur = dur;
    if (seeking) return;
    var s = $("p-seek");
    s.max = Math.max(0, Math.floor(dur));
    s.value = Math.min(Math.floor(pos), s.max);
    $("p-pos").textContent = fmtTime(pos);
    $("p-dur").textContent = fmtTime(dur);
  }

  $("p-play").onclick = () => cmd("toggle");
  $("p-prev").onclick = () => cmd("prev");
  $("p-next").onclick = () => cmd("next");
  $("p-like").onclick = () => cmd("like");
  $("p-shuffle").onclick = () => cmd("shuffle");
  $("p-repeat").onclick = () => cmd("repeat", REPEAT_NEXT[P.repeat] || "ALL");
  $("p-mute").onclick = () => cmd("mute", !P.muted);
  $("p-skipad").onclick = () => cmd("skipAd");

  var seek = $("p-seek");
  seek.addEventListener("input", () => { seeking = true; $("p-pos").textContent = fmtTime(Number(seek.value)); });
  seek.addEventListener("change", () => { seeking = false; cmd("seek", Number(seek.value)); });

  var volEl = $("p-vol"), volSent = 0;
  volEl.addEventListener("input", () => {
    volDrag = true;
    var now = Date.now();
    if (now - volSent > 80) { volSent = now; cmd("vol", Number(volEl.value)); }
  });
  volEl.addEventListener("change", () => { volDrag = false; cmd("vol", Number(volEl.value)); });

  // Sleep timer
  $("p-sleep").setAttribute("data-menu", "");
  $("p-sleep").onclick = () => {
    var m = $("sleep-menu");
    if (m.hidden) openMenu(m, $("p-sleep")); else closeMenus();
  };
  $("sleep-menu").querySelectorAll("button").forEach((b) => {
    b.onclick = () => {
      post({ t: "sleep", kind: b.dataset.sleep, minutes: Number(b.dataset.min) || 0 });
      closeMenus();
    };
  });

  function renderSleep(d) {
    $("sleep-label").textContent = d && d.label ? d.label : "";
    $("p-sleep").classList.toggle("on", !!d);
  }

  // ---- queue panel

  var Q = { items: [], index: -1, src: "ytm" };

  $("p-queue").onclick = () => {
    var q = $("queue");
    q.hidden = !q.hidden;
    $("p-queue").classList.toggle("on", !q.hidden);
    placeYtm();
  };

  function renderQueue(m) {
    Q = { items: m.items || [], index: m.index == null ? -1 : m.index, src: m.src || "ytm" };
    var local = Q.src === "local";
    $("q-save").hidden = $("q-clear").hidden = !local;
    $("q-count").textContent = Q.items.length ? String(Q.items.length) : "";
    var list = clear($("q-list")), curRow = null, n = Q.items.length;
    var at = Q.items.findIndex((it) => it.current);
    if (at < 0) at = Q.index;
    if (!n) list.appendChild(h("div", { class: "empty", text: "Очередь пуста" }));
    Q.items.forEach((it, i) => {
      var isCur = i === at;
      var row = h("div", { class: "row q" + (isCur ? " current" : ""), title: it.album || "",
        onclick: () => { if (local) post({ t: "Q.playAt", a: i }); else cmd("playQueue", i); } },
        h("span", { class: "num", text: isCur ? "\u25B6" : String(i + 1) }),
        h("div", { class: "meta" }, h("div", { class: "title", text: it.title || "—" }), h("div", { class: "artist", text: it.artist || "" })),
        h("span", { class: "time", text: it.dur ? fmtTime(it.dur) : "" }));
      if (local) row.appendChild(h("span", { class: "acts" },
        h("button", { class: "icon small", title: "Выше", disabled: i === 0,
          onclick: (e) => { e.stopPropagation(); post({ t: "Q.move", a: { from: i, to: i - 1 } }); } }, "\u2191"),
        h("button", { class: "icon small", title: "Ниже", disabled: i === n - 1,
          onclick: (e) => { e.stopPropagation(); post({ t: "Q.move", a: { from: i, to: i + 1 } }); } }, "\u2193"),
        h("button", { class: "icon small", title: "Убрать",
          onclick: (e) => { e.stopPropagation(); post({ t: "Q.removeAt", a: i }); } }, "\u2715")));
      if (isCur) curRow = row;
      list.appendChild(row);
    });
    if (curRow && !$("queue").hidden && typeof curRow.scrollIntoView === "function") curRow.scrollIntoView({ block: "nearest" });
  }

  // ---- library (Моя музыка)

  var lib = { q: "", sort: "artist", dir: "asc", rows: [], total: 0, loaded: false, dirty: false, menuRow: null };
  var LIMIT = 100;

  function libQuery(offset) {
    lib.dirty = false;
    post({ t: "lib.query", q: lib.q, sort: lib.sort, dir: lib.dir, offset: offset, limit: LIMIT });
  }

  function playAll(start, shuffle) {
    post({ t: "Q.playAll", a: { q: lib.q, sort: lib.sort, dir: lib.dir, start: start, shuffle: !!shuffle } });
  }

  $("lib-q").addEventListener("input", debounce(() => { lib.q = $("lib-q").value.trim(); libQuery(0); }, 300));
  $("lib-sort").onchange = (e) => { lib.sort = e.target.value; libQuery(0); };
  $("lib-dir").onclick = () => {
    lib.dir = lib.dir === "asc" ? "desc" : "asc";
    $("lib-dir").textContent = lib.dir === "asc" ? "\u2191" : "\u2193";
    libQuery(0);
  };
  $("lib-play").onclick = () => playAll(0, false);
  $("lib-shuffle").onclick = () => playAll(0, true);
  $("lib-more").onclick = () => libQuery(lib.rows.length);
  document.querySelectorAll("[data-smart]").forEach((b) => {
    b.onclick = () => { post({ t: "Q.playSmart", a: { kind: b.dataset.smart } }); };
  });

  function renderLibrary(m) {
    var rows = m.rows || [], off = m.offset || 0;
    lib.loaded = true;
    lib.total = m.total || 0;
    if (off === 0) lib.rows = rows.slice();
    else if (off === lib.rows.length) lib.rows = lib.rows.concat(rows);
    else return;                                // stale page for an older query
    var list = $("lib-list");
    if (off === 0) clear(list);
    if (!lib.rows.length) list.appendChild(h("div", { class: "empty",
      text: lib.q ? "Ничего не найдено" : "Библиотека пуста — добавьте папку с музыкой" }));
    rows.forEach((r, i) => { list.appendChild(libRow(r, off + i)); });
    $("lib-more").hidden = lib.rows.length >= lib.total;
    $("lib-count").textContent = lib.total ? lib.total + " треков" : "";
  }

  function libRow(r, idx) {
    var more = h("button", { class: "icon small", title: "Действия", "data-menu": "",
      onclick: (e) => {
        e.stopPropagation();
        lib.menuRow = r;
        var menu = $("row-menu");
        if (menu.hidden) openMenu(menu, more); else closeMenus();
      } }, "\u22EF");
    return h("div", { class: "row t", onclick: () => playAll(idx, false) },
      coverEl(r.cover, r.album || r.title, "sm"),
      h("div", { class: "meta" }, h("div", { class: "title", text: r.title || "Без названия" }),
        h("div", { class: "artist", text: r.artist || "" })),
      h("div", { class: "album", text: r.album || "" }),
      h("span", { class: "time", text: fmtTime(r.dur) }),
      more);
  }

  $("row-menu").querySelectorAll("button").forEach((b) => {
    b.onclick = () => {
      var r = lib.menuRow; closeMenus();
      if (!r) return;
      if (b.dataset.act === "reveal") post({ t: "Q.reveal", a: r.path });
      else post({ t: "Q.action", a: { action: b.dataset.act, track: { id: r.id } } });
    };
  });

  function renderFolders(items) {
    var list = clear($("fold-list"));
    if (!items.length) list.appendChild(h("div", { class: "empty", text: "Папок пока нет" }));
    items.forEach((f) => {
      list.appendChild(h("div", { class: "row f", title: f.path },
        h("span", { class: "path", text: f.path }),
        h("button", { class: "icon small", title: "Убрать папку",
          onclick: () => post({ t: "lib.removeFolder", path: f.path }) }, "\u2715")));
    });
  }

  function renderPlaylists(items) {
    var list = clear($("pl-list"));
    if (!items.length) list.appendChild(h("div", { class: "empty", text: "Плейлистов пока нет" }));
    items.forEach((p) => {
      list.appendChild(h("div", { class: "row f" },
        h("button", { class: "icon small", title: "Играть",
          onclick: () => post({ t: "lib.playPlaylist", id: p.id }) }, "\u25B6"),
        h("span", { class: "path", text: p.name }),
        h("span", { class: "muted small", text: String(p.count == null ? "" : p.count) })));
    });
  }

  // ---- podcasts

  var podOpen = {};

  $("pod-add").onclick = () => {
    var url = $("pod-url").value.trim();
    if (!url) return;
    post({ t: "pod.add", url: url });
    $("pod-url").value = "";
  };
  $("pod-url").addEventListener("keydown", (e) => { if (e.key === "Enter") $("pod-add").click(); });

  function renderPodcasts(items) {
    var box = clear($("pod-list"));
    if (!items.length) box.appendChild(h("div", { class: "empty", text: "Подписок нет — вставьте адрес ленты выше" }));
    items.forEach((p) => {
      var eps = p.episodes || [], showAll = !!podOpen[p.id];
      var list = h("div", { class: "list" });
      eps.slice(0, showAll ? eps.length : 10).forEach((e) => {
        var st = e.downloaded ? "скачано" : e.progress != null ? Math.round(e.progress * 100) + "%" : "";
        list.appendChild(h("div", { class: "row ep" },
          h("button", { class: "icon small", title: "Слушать", onclick: () => post({ t: "pod.play", id: e.id }) }, "\u25B6"),
          h("div", { class: "meta" }, h("div", { class: "title", text: e.title || "Выпуск" }),
            h("div", { class: "artist", text: [fmtDate(e.date), e.dur ? fmtTime(e.dur) : ""].filter(Boolean).join(" · ") })),
          h("span", { class: "state" + (e.downloaded ? " ok" : ""), text: st }),
          e.downloaded ? null : h("button", { class: "icon small", title: "Скачать",
            onclick: () => post({ t: "pod.download", id: e.id }) }, "\u2913")));
      });
      if (eps.length > 10) list.appendChild(h("button", { class: "link",
        onclick: () => { podOpen[p.id] = !showAll; renderPodcasts(items); } },
        showAll ? "Свернуть" : "Все выпуски (" + eps.length + ")"));
      box.appendChild(h("div", { class: "pod" },
        h("div", { class: "pod-head" }, coverEl(p.cover, p.title, "md"),
          h("div", { class: "meta" }, h("div", { class: "title", text: p.title || p.url }),
            h("div", { class: "artist", text: p.author || "" })),
          h("button", { class: "small danger", onclick: () => post({ t: "pod.remove", id: p.id }) }, "Отписаться")),
        list));
    });
  }

  // ---- downloads (Загрузки)

  var dlBusy = false;
  var DL_STATE = { queued: "В очереди", running: "Загрузка", done: "Готово", error: "Ошибка" };

  function pollDl() { if (view === "dl" && dlBusy) post({ t: "dl.list" }); }

  function renderDownloads(items) {
    dlBusy = items.some((d) => d.state === "queued" || d.state === "running");
    var list = clear($("dl-list"));
    if (!items.length) list.appendChild(h("div", { class: "empty", text: "Загрузок нет" }));
    items.forEach((d) => {
      var frac = d.total > 0 ? Math.min(1, d.done / d.total) : d.state === "done" ? 1 : 0;
      var bar = h("div", { class: "bar" }, h("i"));
      bar.firstChild.style.width = Math.round(frac * 100) + "%";
      list.appendChild(h("div", { class: "row dl " + d.state, title: d.file || d.url || "" },
        h("div", { class: "meta" }, h("div", { class: "title", text: d.title || d.file || d.url || "—" }),
          h("div", { class: "artist", text: d.state === "error" && d.error ? d.error : d.sub || "" })),
        h("div", { class: "prog" }, bar, h("span", { class: "state",
          text: (DL_STATE[d.state] || d.state) + (d.state === "running" && d.total > 0 ? " " + Math.round(frac * 100) + "%" : "") })),
        h("button", { class: "icon small", title: "Убрать", onclick: () => post({ t: "dl.remove", id: d.id }) }, "\u2715")));
    });
  }

  // ---- history

  var hist = { q: "", period: "week" };

  function histList() { post({ t: "hist.list", q: hist.q }); }

  $("hist-q").addEventListener("input", debounce(() => { hist.q = $("hist-q").value.trim(); histList(); }, 300));
  document.querySelectorAll("#hist-period button").forEach((b) => {
    b.onclick = () => { hist.period = b.dataset.period; markPeriod(); post({ t: "hist.stats", period: hist.period }); };
  });
  $("hist-clear").onclick = () => {
    if (typeof window.confirm !== "function" || !window.confirm("Очистить всю историю прослушивания?")) return;
    post({ t: "hist.clear" });
    // The stats cards and top lists follow the cleared history.
    post({ t: "hist.stats", period: hist.period });
  };

  function markPeriod() {
    document.querySelectorAll("#hist-period button").forEach((b) => b.classList.toggle("active", b.dataset.period === hist.period));
  }

  function renderHistory(items) {
    var list = clear($("hist-list"));
    if (!items.length) list.appendChild(h("div", { class: "empty", text: "История пуста" }));
    items.forEach((it) => {
      list.appendChild(h("div", { class: "row h" },
        coverEl(it.cover, it.title, "sm"),
        h("div", { class: "meta" }, h("div", { class: "title", text: it.title || "—" }), h("div", { class: "artist", text: it.artist || "" })),
        h("span", { class: "muted small", text: it.src === "local" ? "файл" : it.src === "ytm" ? "YouTube" : it.src || "" }),
        h("span", { class: "time", text: fmtWhen(it.at) })));
    });
  }

  function renderStats(m) {
    if (m.period) { hist.period = m.period; markPeriod(); }
    var s = m.stats || {};
    function tile(v, label) { return h("div", { class: "tile" }, h("b", { text: String(v) }), h("span", { text: label })); }
    function top(title, rows) {
      return h("div", { class: "top" }, h("h4", { text: title }),
        rows.length ? h("ol", null, rows) : h("div", { class: "muted small", text: "Пока пусто" }));
    }
    clear($("hist-stats")).append(
      h("div", { class: "tiles" }, tile(fmtMs(s.totalMs), "слушали"), tile(s.plays || 0, "прослушиваний"),
        tile(s.artists || 0, "исполнителей"), tile(s.tracks || 0, "треков")),
      h("div", { class: "tops" },
        top("Исполнители", (s.topArtists || []).map((a) => {
          return h("li", null, h("span", { text: a.name }), h("span", { class: "muted", text: fmtMs(a.ms) }));
        })),
        top("Треки", (s.topTracks || []).map((t) => {
          return h("li", null, h("span", { text: t.title + (t.artist ? " — " + t.artist : "") }), h("span", { class: "muted", text: "×" + t.plays }));
        }))));
  }

  // ---- settings

  // Russian labels: the section title under "_", then its fields.
  var LABELS = {
    privacy: { _: "Приватность", privateMode: "Приватный режим", history: "Вести историю" },
    integrations: { _: "Интеграции", lastfm: "Скробблинг в Last.fm", lastfmUser: "Пользователь Last.fm",
      discord: "Статус в Discord", discordAppId: "Discord App ID" },
    sound: { _: "Звук", endlessQueue: "Бесконечная очередь", pauseOnDisconnect: "Пауза при отключении наушников",
      eqPerDevice: "Настройки для каждого устройства", device: "Устройство вывода", eqPreset: "Пресет эквалайзера", eqOn: "Эквалайзер" },
    modes: { _: "Режимы", nightMaxVolume: "Громкость ночью не выше" },
    net: { _: "Сеть", offlineOnly: "Только офлайн" },
    overlay: { _: "Оверлей", enabled: "Включён", showOnChange: "Показывать при смене трека", onlyInGames: "Только в играх",
      clickThrough: "Пропускать клики", size: "Размер", opacity: "Непрозрачность", monitor: "Монитор", corner: "Угол", margin: "Отступ" },
    mini: { _: "Мини-плеер", size: "Вид", topmost: "Поверх всех окон", opacity: "Непрозрачность",
      fadeWhenIdle: "Бледнеть без дела", snap: "Прилипать к краям" },
    hotkeys: { _: "Горячие клавиши", toggle: "Пауза / играть", next: "Следующий", prev: "Предыдущий", like: "Нравится",
      volUp: "Громче", volDown: "Тише", mini: "Мини-плеер", overlay: "Оверлей", overlayControl: "Управление оверлеем", show: "Показать окно" },
    downloads: { _: "Загрузки", folder: "Папка загрузок" },
    updates: { _: "Обновления", feedUrl: "Адрес обновлений" }
  };
  function label(key) {
    var p = key.split("."), last = p[p.length - 1], sec = LABELS[p[0]] || {};
    return (p.length === 1 ? sec._ : p.length === 2 ? sec[last] : null) || last;
  }
  var ENUMS = {
    "overlay.size": [["s", "Маленький"], ["m", "Средний"], ["l", "Большой"]],
    "overlay.corner": [["tl", "Слева сверху"], ["tr", "Справа сверху"], ["bl", "Слева снизу"], ["br", "Справа снизу"]],
    "mini.size": [["strip", "Полоса"], ["square", "Квадрат"]]
  };
  // Shown elsewhere on the page, or not editable by hand.
  var SKIP = { "sound.deviceProfiles": 1, "modes.active": 1, "integrations.lastfmApiKey": 1 };
  var HK_STATE = { ok: "работает", taken: "занята другой программой", dup: "повторяется", none: "не задана" };

  var settings = {}, formSig = "", hotkeys = null;

  function setKey(key, value) { post({ t: "set", key: key, value: value }); }

  function fieldFor(key, value) {
    var text = label(key);
    var input;
    if (typeof value === "boolean") {
      input = h("input", { type: "checkbox", "data-key": key, onchange: (e) => setKey(key, e.target.checked) });
      return h("label", { class: "check" }, input, " " + text);
    }
    if (ENUMS[key]) {
      input = h("select", { "data-key": key, onchange: (e) => setKey(key, e.target.value) });
      ENUMS[key].forEach((o) => { input.appendChild(h("option", { value: o[0], text: o[1] })); });
    } else if (typeof value === "number") {
      input = h("input", { type: "number", step: "any", "data-key": key, onchange: () => {
        var v = input.value, n = Number(v);
        if (v !== "" && isFinite(n)) setKey(key, n);
      } });
    } else {
      input = h("input", { type: "text", spellcheck: "false", "data-key": key, onchange: (e) => setKey(key, e.target.value) });
    }
    return h("label", { class: "field" }, h("span", { text: text }), input);
  }

  function buildForm(obj, prefix, parent) {
    Object.keys(obj).forEach((k) => {
      var key = prefix ? prefix + "." + k : k, v = obj[k];
      if (SKIP[key] || Array.isArray(v)) return;
      if (v && typeof v === "object") {
        var fs = h("fieldset", null, h("legend", { text: label(key) }));
        buildForm(v, key, fs);
        if (fs.children.length > 1) parent.appendChild(fs);
      } else if (prefix) parent.appendChild(fieldFor(key, v));
    });
  }

  function lookup(key) {
    return key.split(".").reduce((o, k) => { return o == null ? undefined : o[k]; }, settings);
  }

  // Rebuilds only when the shape changes; never overwrites the field being edited.
  function renderSettings(s) {
    settings = s || {};
    var sig = JSON.stringify(settings, (k, v) => { return v && typeof v === "object" ? v : typeof v; });
    var form = $("set-form");
    if (sig !== formSig) { formSig = sig; buildForm(settings, "", clear(form)); }
    form.querySelectorAll("[data-key]").forEach((el) => {
      if (el === document.activeElement) return;
      var v = lookup(el.dataset.key);
      if (el.type === "checkbox") el.checked = !!v;
      else el.value = v == null ? "" : v;
    });
    var act = (settings.modes && settings.modes.active) || "";
    document.querySelectorAll("#modes button").forEach((b) => b.classList.toggle("active", b.dataset.mode === act));
    var ig = settings.integrations || {};
    if ($("lf-key") !== document.activeElement) $("lf-key").value = ig.lastfmApiKey || "";
    $("lf-user").textContent = ig.lastfmUser ? "Подключено: " + ig.lastfmUser : "";
  }

  document.querySelectorAll("#modes button").forEach((b) => {
    b.onclick = () => setKey("modes.active", b.dataset.mode);
  });
  $("lf-key").onchange = () => setKey("integrations.lastfmApiKey", $("lf-key").value.trim());
  $("lf-save").onclick = () => {
    post({ t: "lastfm.secret", value: $("lf-secret").value.trim() });
    $("lf-secret").value = "";
  };
  $("upd-check").onclick = () => { $("upd-text").textContent = "Проверяем…"; post({ t: "update.check" }); };
  $("res-sample").onclick = () => { $("res-list").textContent = "Замеряем…"; post({ t: "res.sample" }); };
  $("hk-suspend").onchange = () => post({ t: "hotkeys.suspend", on: $("hk-suspend").checked });

  function renderHotkeys(m) {
    hotkeys = m;
    $("hk-suspend").checked = !!m.suspended;
    var list = clear($("hk-list")), st = m.status || {};
    Object.keys(st).forEach((a) => {
      var combo = settings.hotkeys && settings.hotkeys[a];
      list.appendChild(h("div", { class: "kv-row" },
        h("span", { text: label("hotkeys." + a) }),
        h("span", { class: "mono", text: combo || "—" }),
        h("span", { class: "hk " + st[a], text: HK_STATE[st[a]] || st[a] })));
    });
  }

  function renderResources(m) {
    var list = clear($("res-list"));
    function row(cls, name, mb, cpu) {
      list.appendChild(h("div", { class: cls }, h("span", { text: name }),
        h("span", { class: "mono", text: (Number(mb) || 0).toFixed(0) + " МБ" }),
        h("span", { class: "mono", text: (Number(cpu) || 0).toFixed(1) + "%" })));
    }
    (m.parts || []).forEach((p) => row("kv-row", p.label || p.name, p.memoryMb, p.cpu));
    row("kv-row total", "Всего", m.totalMb, m.totalCpu);
  }

  // ---- network badge

  function renderNet(m) {
    var b = $("net");
    var text = m.online === false ? "Нет сети" : m.offlineOnly ? "Только офлайн" : "";
    b.textContent = text;
    b.hidden = !text;
    b.classList.toggle("off", m.online === false);
  }

  // ---- host messages

  function onLibChanged() {
    lib.dirty = true;
    if (view === "downloads") onOpen(view);
  }

  var HANDLERS = {
    player: (m) => renderPlayer(m.player),
    pos: (m) => renderPos(m.pos, m.dur),
    queue: renderQueue,
    view: (m) => showView(m.view),
    toast: (m) => toast(m.text),
    net: renderNet,
    libChanged: onLibChanged,
    library: renderLibrary,
    folders: (m) => renderFolders(m.items || []),
    playlists: (m) => renderPlaylists(m.items || []),
    podcasts: (m) => renderPodcasts(m.items || []),
    downloads: (m) => renderDownloads(m.items || []),
    history: (m) => renderHistory(m.items || []),
    stats: renderStats,
    settings: (m) => { renderSettings(m.settings); if (hotkeys) renderHotkeys(hotkeys); },
    lastfm: (m) => { $("lf-text").textContent = m.text || ""; },
    update: (m) => { $("upd-text").textContent = m.text || ""; },
    resources: renderResources,
    hotkeys: renderHotkeys,
    vis: (m) => renderVis(m.b || []),
    ytmSnapshot: (m) => { ytmArea.style.backgroundImage = m.data ? "url(\"" + m.data + "\")" : ""; }
  };

  function onHost(data) {
    var m = data;
    if (typeof m === "string") { try { m = JSON.parse(m); } catch (e) { return; } }
    if (!m || typeof m !== "object") return;
    try {
      if (m.t === "local.cmd") Engine.handle(m);
      else if (m.t === "sleep") renderSleep(m.d);
      else if (HANDLERS[m.type]) HANDLERS[m.type](m);
    } catch (e) {
      console.warn("message failed", m.type || m.t, e);
    }
  }

  if (wv && typeof wv.addEventListener === "function") wv.addEventListener("message", (e) => onHost(e.data));

  // ---- start

  (function start() {
    markPeriod();
    document.querySelectorAll("[data-icon]").forEach((b) => setIcon(b, b.dataset.icon));
    renderPlayer(P);
    renderQueue(Q);
    post({ t: "ready" });
    showView("ytm");
  })();
})();
