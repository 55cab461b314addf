// Shared Web Audio chain for the app page and the YouTube Music page.
// The host may paste this file inside an if-block, so the API is published only through
// window.AudioEngine, and a second load keeps the first instance.
window.AudioEngine = window.AudioEngine || (function () {
  "use strict";

  var Ctx = window.AudioContext || window.webkitAudioContext;

  function create() {
    var ctx = null, fadeGain = null, replayGain = null, analyser = null, freq = null;
    var sources = new Map();        // element -> MediaElementAudioSourceNode
    var elements = new Set();       // every attached element, with or without Web Audio
    var sinkId = "";

    // Built on first use; without Web Audio every stage is a quiet no-op.
    function ensure() {
      if (ctx || !Ctx) return ctx;
      try {
        ctx = new Ctx();
        fadeGain = ctx.createGain();
        replayGain = ctx.createGain();
        analyser = ctx.createAnalyser();
        analyser.fftSize = 2048;
        analyser.smoothingTimeConstant = 0.7;
        freq = new Uint8Array(analyser.frequencyBinCount);
        fadeGain.connect(replayGain);
        replayGain.connect(analyser);
        analyser.connect(ctx.destination);
      } catch (e) {
        ctx = null;
      }
      return ctx;
    }

    function attach(el) {
      if (!el) return el;
      elements.add(el);
      if (sources.has(el) || !ensure()) return el;
      try {
        var src = ctx.createMediaElementSource(el);
        src.connect(fadeGain);
        sources.set(el, src);
      } catch (e) {
        // Already owned by another context, or not a media element: leave it playing directly.
      }
      return el;
    }

    function fade(to, ms) {
      to = Math.max(0, Math.min(1, Number(to) || 0));
      ms = Math.max(0, Number(ms) || 0);
      if (!ensure()) return Promise.resolve(to);
      var g = fadeGain.gain, now = ctx.currentTime;
      try {
        g.cancelScheduledValues(now);
        g.setValueAtTime(g.value, now);
        if (ms > 0) g.linearRampToValueAtTime(to, now + ms / 1000);
        else g.setValueAtTime(to, now);
      } catch (e) {
        g.value = to;
      }
      return new Promise(function (res) { setTimeout(function () { res(to); }, ms); });
    }

    function setGainDb(db) {
      var lin = Math.pow(10, (Number(db) || 0) / 20);
      if (ensure()) replayGain.gain.setValueAtTime(lin, ctx.currentTime);
      return lin;
    }

    // Log-spaced bands from ~32 Hz to ~16 kHz, each the peak of its bins.
    function bands(count) {
      count = count || 36;
      var out = new Array(count).fill(0);
      if (!analyser) return out;
      analyser.getByteFrequencyData(freq);
      var nyq = ctx.sampleRate / 2, n = freq.length;
      var lo = 32, hi = Math.min(16000, nyq);
      for (var i = 0; i < count; i++) {
        var f0 = lo * Math.pow(hi / lo, i / count), f1 = lo * Math.pow(hi / lo, (i + 1) / count);
        var b0 = Math.floor(f0 / nyq * n), b1 = Math.max(b0 + 1, Math.ceil(f1 / nyq * n));
        var peak = 0;
        for (var b = b0; b < b1 && b < n; b++) if (freq[b] > peak) peak = freq[b];
        out[i] = peak | 0;
      }
      return out;
    }

    function setSink(id) {
      id = id || "";
      if (ensure() && typeof ctx.setSinkId === "function") {
        return ctx.setSinkId(id).then(function () { sinkId = id; outputs().then(remember); return true; });
      }
      var jobs = [];
      elements.forEach(function (el) {
        if (typeof el.setSinkId === "function") jobs.push(el.setSinkId(id));
      });
      if (!jobs.length) return Promise.reject(new Error("setSinkId is not supported"));
      return Promise.all(jobs).then(function () { sinkId = id; outputs().then(remember); return true; });
    }

    // The device in use is tracked by its group (one physical device), so the default sink counts
    // too: unplugging the headphones that "default" stood for is a removal of the current device.
    var usedGroup = "";
    function outputs() {
      var md = navigator.mediaDevices;
      if (!md || typeof md.enumerateDevices !== "function") return Promise.resolve([]);
      return md.enumerateDevices().then(function (list) {
        return list.filter(function (d) { return d.kind === "audiooutput"; });
      }, function () { return []; });
    }
    function remember(outs) {
      var id = sinkId || "default";
      var d = outs.filter(function (x) { return x.deviceId === id; })[0];
      usedGroup = d ? d.groupId : "";
    }

    function onDeviceChange(cb) {
      var md = navigator.mediaDevices;
      if (!md || typeof md.addEventListener !== "function") return;
      outputs().then(remember);
      md.addEventListener("devicechange", function () {
        var before = usedGroup;
        outputs().then(function (outs) {
          cb(!!before && !outs.some(function (d) { return d.groupId === before; }));
          remember(outs);
        });
      });
    }

    function resume() {
      if (ctx && ctx.state === "suspended") return ctx.resume().catch(function () {});
      return Promise.resolve();
    }

    return {
      attach: attach, fade: fade, setGainDb: setGainDb, bands: bands,
      setSink: setSink, onDeviceChange: onDeviceChange, resume: resume
    };
  }

  return { create: create };
})();
