'use strict';
// Welrovan im Browser: Anmeldung, Bild, Eingaben und die Menüs der Fernsteuerung.

const $ = id => document.getElementById(id);
const canvas = $('screen');
const ctx2d = canvas.getContext('2d');

let ws = null;            // WebSocket zur Sitzung
let hello = null;         // letzte hello-Nachricht
let viewOnly = false;
let firstHello = true;    // erste hello-Nachricht dieser Verbindung
let noReconnect = false;  // abgelöst oder abgemeldet: nicht von selbst neu verbinden
let reconnectTimer = 0;
let lastFull = 0;
let lastClip = '';        // zuletzt abgeglichener Text (keine Echos)
let updateShown = false;
let fmPath = '', fmParent = null;
let countdown = 0;
const shown = { codec: '', adapt: '', desktop: '', blocked: '' };

// ---------- Hilfen ----------

function send(msg) {
  if (ws && ws.readyState === WebSocket.OPEN) ws.send(JSON.stringify(msg));
}

function toast(text) {
  const p = document.createElement('p');
  p.textContent = text;
  $('toasts').append(p);
  setTimeout(() => p.remove(), 7000);
}

function message(text) {
  $('msgText').textContent = text;
  if (!$('msgDlg').open) $('msgDlg').showModal();
}

function openDlg(id) {
  const d = $(id);
  if (!d.open) d.showModal();
}

function size(bytes) {
  if (bytes < 1024) return bytes + ' B';
  const units = ['KB', 'MB', 'GB', 'TB'];
  let v = bytes, i = -1;
  do { v /= 1024; i++; } while (v >= 1024 && i < units.length - 1);
  return v.toLocaleString('de-DE', { maximumFractionDigits: 1 }) + ' ' + units[i];
}

function listText(v) {
  if (Array.isArray(v)) return v.join(', ');
  if (typeof v === 'number') return v > 0 ? String(v) : '';
  return v ? String(v) : '';
}

function query(path, params) {
  const q = new URLSearchParams();
  for (const [k, v] of Object.entries(params)) if (v) q.set(k, v);
  const s = q.toString();
  return s ? path + '?' + s : path;
}

// POST mit Fortschritt; die Antwort ist JSON (oder leer).
function post(url, body, type, progress) {
  return new Promise((resolve, reject) => {
    const x = new XMLHttpRequest();
    x.open('POST', url);
    if (type) x.setRequestHeader('Content-Type', type);
    if (progress) x.upload.onprogress = e => { if (e.lengthComputable) progress(e.loaded / e.total); };
    x.onload = () => {
      let json = {};
      try { json = JSON.parse(x.responseText); } catch (e) { json = {}; }
      resolve({ ok: x.status >= 200 && x.status < 300, status: x.status, json });
    };
    x.onerror = () => reject(new Error('Keine Verbindung zum Ziel-PC.'));
    x.send(body === undefined ? null : body);
  });
}

function failText(r) {
  if (r.json && r.json.error) return r.json.error;
  if (r.status === 401) return 'Die Anmeldung ist abgelaufen – bitte neu anmelden.';
  if (r.status === 403) return 'Nicht erlaubt (Modus „Nur ansehen“).';
  return 'Fehler ' + r.status + '.';
}

// ---------- Anmeldung ----------

async function start() {
  let s;
  try {
    const r = await fetch('/api/session', { cache: 'no-store' });
    s = await r.json();
  } catch (e) {
    setTimeout(start, 3000);
    return;
  }
  document.title = 'Welrovan – ' + s.host;
  $('startHost').textContent = s.host;
  $('title').textContent = s.host + (s.edition === 'pro' ? ' · PRO' : '');
  setViewOnly(s.viewOnly);
  if (s.loggedIn) showRemote();
  else showStart();
}

function showStart() {
  closeSocket();
  $('remote').hidden = true;
  $('start').hidden = false;
  $('password').value = '';
  $('password').focus();
}

function showRemote() {
  $('start').hidden = true;
  $('remote').hidden = false;
  noReconnect = false;
  connect();
}

$('loginForm').addEventListener('submit', async e => {
  e.preventDefault();
  const err = $('loginError');
  err.hidden = true;
  let r;
  try {
    r = await post('/api/login', JSON.stringify({ password: $('password').value }), 'application/json');
  } catch (ex) {
    r = { ok: false, status: 0, json: { error: ex.message } };
  }
  if (r.ok) { showRemote(); return; }
  err.textContent = r.json.error || (r.status === 400 ? 'Bitte das Passwort eingeben.' : 'Anmeldung fehlgeschlagen.');
  err.hidden = false;
});

$('logoutBtn').addEventListener('click', async () => {
  noReconnect = true;
  closeSocket();
  try { await post('/api/logout'); } catch (e) { /* die Seite geht trotzdem zurück */ }
  showStart();
});

// ---------- Verbindung ----------

function connect() {
  clearTimeout(reconnectTimer);
  closeSocket();
  firstHello = true;
  setOverlay('Verbinde …', false);
  const sock = new WebSocket('wss://' + location.host + '/ws');
  sock.binaryType = 'arraybuffer';
  sock.onopen = () => {
    send({ t: 'vis', v: !document.hidden });
  };
  sock.onmessage = e => {
    if (typeof e.data === 'string') onJson(JSON.parse(e.data));
    else onBinary(e.data);
  };
  sock.onclose = e => {
    if (ws !== sock) return;
    ws = null;
    stopMedia();
    if (noReconnect) return;
    // 1000: der PC hat getrennt (Symbol im Infobereich, Leerlauf) – bleibt so; 1001 (Umzug) und Abbrüche: neu verbinden.
    if (e.code === 1000) { setOverlay('Der PC hat die Verbindung beendet.', true); return; }
    setOverlay('Verbindung getrennt – neuer Versuch …', false);
    reconnectTimer = setTimeout(afterClose, 2000);
  };
  ws = sock;
}

async function afterClose() {
  try {
    const s = await (await fetch('/api/session', { cache: 'no-store' })).json();
    if (!s.loggedIn) { showStart(); return; }
    connect();
  } catch (e) {
    reconnectTimer = setTimeout(afterClose, 3000);
  }
}

function closeSocket() {
  const sock = ws;
  ws = null;
  if (sock) sock.close();
  stopMedia();
}

function setOverlay(text, button) {
  $('overlay').hidden = !text;
  $('overlayText').textContent = text || '';
  $('reconnectBtn').hidden = !button;
}

$('reconnectBtn').addEventListener('click', () => { noReconnect = false; connect(); });

document.addEventListener('visibilitychange', () => send({ t: 'vis', v: !document.hidden }));

function requestFull() {
  const now = performance.now();
  if (now - lastFull < 1000) return;
  lastFull = now;
  send({ t: 'full' });
}

function showState() {
  $('state').textContent = [shown.codec, shown.adapt, shown.desktop, shown.blocked].filter(Boolean).join(' · ');
}

// ---------- Nachrichten vom Ziel-PC ----------

function onJson(m) {
  switch (m.t) {
    case 'hello': onHello(m); break;
    case 'status':
      if (m.ok) setOverlay('', false); else setOverlay(m.text, false);
      break;
    case 'desktop':
      shown.desktop = m.secure ? 'Sicherer Desktop „' + m.name + '“ (Anmeldung, Sperre oder UAC)' : '';
      showState();
      break;
    case 'blocked':
      shown.blocked = m.name ? 'Eingaben blockiert: „' + m.name + '“ läuft mit Administratorrechten' : '';
      showState();
      break;
    case 'codec':
      if (m.codec === 'jpeg') {
        shown.codec = 'JPEG';
        $('codec').value = 'jpeg';
      } else {
        shown.codec = 'H.264 (' + String(m.enc || '').split('|')[0] + ', ' + (m.hw ? 'Grafikkarte' : 'Software') + ')';
      }
      if (m.text) toast(m.text);
      showState();
      break;
    case 'cursor':
      canvas.style.cursor = /^[a-z-]+$/.test(m.shape) ? m.shape : 'default';
      break;
    case 'adapt':
      shown.adapt = m.level > 0 ? 'Verbindung ' + (m.slower ? 'langsam' : 'besser') + ' – Stufe ' + m.level + ': ' + m.label : '';
      showState();
      break;
    case 'info': toast(m.text); break;
    case 'pro':
      if (m.fn === 'window') {
        noReconnect = true;
        setOverlay(m.msg, true);
      } else {
        message(m.msg);
      }
      break;
    case 'power':
      toast({ lock: 'Ziel-PC wird gesperrt.', logoff: 'Benutzer wird abgemeldet.', restart: 'Ziel-PC startet neu.',
        shutdown: 'Ziel-PC wird heruntergefahren.' }[m.a] || 'Ausgelöst.');
      break;
    case 'clip': onClip(m.text, m.image, true); break;
    case 'clip_auto': onClip(m.text, null, false); break;
    case 'clip_image': onClip('', m.image, false); break;
    case 'audio': onAudioFormat(m); break;
    case 'files': showOffer($('offerList'), m.files, m.refused, 'Keine kopierten Dateien auf dem Ziel-PC.'); break;
    case 'fm_offer': showOffer($('fmOffer'), m.files, m.skipped, 'Nichts zum Herunterladen ausgewählt.'); break;
    case 'fm': showFolder(m); break;
    case 'modes': showModes(m); break;
    case 'mode_set': startCountdown(m); break;
    case 'mode_failed': stopCountdown(); message(m.text); break;
    case 'mode_reverted': stopCountdown(); toast(m.text); break;
  }
}

function onHello(m) {
  const first = firstHello;
  firstHello = false;
  hello = m;
  setOverlay('', false);
  document.title = 'Welrovan – ' + m.host;
  $('title').textContent = m.host + (m.pro ? ' · PRO' : '');
  setViewOnly(m.viewOnly);
  $('sasBtn').hidden = !m.sas;

  const sel = $('monitor');
  sel.replaceChildren(...m.monitors.map((mon, i) => {
    const o = document.createElement('option');
    o.value = i;
    o.textContent = mon.name + ' (' + mon.width + '×' + mon.height + ')';
    return o;
  }));
  sel.value = m.mon;
  sel.hidden = m.monitors.length < 2;

  setControls(m);
  if (first) {
    const saved = loadPrefs();
    if (saved) setControls(saved);
    sendCfg();
  }
  if (m.codec === 'jpeg' && !shown.codec) { shown.codec = 'JPEG'; showState(); }

  const info = [
    ['PC', m.host],
    ['Welrovan', m.app + ' · ' + m.releasePage],
    ['Ausgabe', m.pro ? 'PRO' + (m.licensee ? ' – ' + m.licensee : '') : 'Standard'],
    ['Betrieb', m.svc ? 'als Windows-Dienst' : m.elevated ? 'mit Administratorrechten' : 'als Benutzerprogramm'],
    ['Zugriff', m.viewOnly ? 'nur ansehen' : 'steuern'],
    ['Bildschirme', m.monitors.map(x => x.name + ' ' + x.width + '×' + x.height).join(', ')],
  ];
  if (m.update) info.push(['Letztes Update', updateText(m.update)]);
  $('infoList').replaceChildren(...info.flatMap(([k, v]) => {
    const dt = document.createElement('dt'), dd = document.createElement('dd');
    dt.textContent = k;
    dd.textContent = v;
    return [dt, dd];
  }));
  if (m.update && !updateShown) { updateShown = true; toast(updateText(m.update)); }
}

function updateText(u) {
  return u.ok ? 'Update auf Version ' + u.to + (u.note ? ': ' + u.note : ' installiert.') : 'Update auf ' + (u.to || '?') + ' fehlgeschlagen: ' + (u.note || '');
}

function setViewOnly(on) {
  viewOnly = !!on;
  for (const el of document.querySelectorAll('.ctl')) el.hidden = viewOnly;
}

// ---------- Einstellungen ----------

const PREFS = 'welrovan.einstellungen';
const hasVideo = typeof VideoDecoder === 'function';
if (!hasVideo) $('codec').querySelector('option[value=h264]').disabled = true;

function loadPrefs() {
  try { return JSON.parse(localStorage.getItem(PREFS)); } catch (e) { return null; }
}

// Übernimmt die Werte, die p enthält (hello nennt nur Qualität, Größe, Takt und Übertragung).
function setControls(p) {
  for (const k of ['quality', 'scale', 'fps']) {
    if (typeof p[k] === 'number') $(k).value = p[k];
    $(k + 'Out').textContent = $(k).value;
  }
  if (typeof p.codec === 'string') $('codec').value = p.codec === 'h264' && hasVideo ? 'h264' : 'jpeg';
  for (const k of ['sharp', 'adapt', 'clipAuto']) if (typeof p[k] === 'boolean') $(k).checked = p[k];
  if (['off', 'aac', 'pcm'].includes(p.audio)) $('audio').value = p.audio;
}

function sendCfg() {
  const cfg = {
    quality: +$('quality').value, scale: +$('scale').value, fps: +$('fps').value, codec: $('codec').value,
    sharp: $('sharp').checked, adapt: $('adapt').checked, audio: $('audio').value, clipAuto: $('clipAuto').checked,
  };
  localStorage.setItem(PREFS, JSON.stringify(cfg));
  if ($('monitor').value !== '') cfg.monitor = +$('monitor').value;
  if (cfg.audio !== 'off') audioContext();
  send({ t: 'cfg', ...cfg });
}

for (const k of ['quality', 'scale', 'fps']) $(k).addEventListener('input', () => { $(k + 'Out').textContent = $(k).value; });
for (const k of ['quality', 'scale', 'fps', 'codec', 'sharp', 'adapt', 'audio', 'clipAuto', 'monitor'])
  $(k).addEventListener('change', sendCfg);

// ---------- Bild ----------

function onBinary(buf) {
  const type = new Uint8Array(buf, 0, 1)[0];
  if (type === 1) onTiles(buf);
  else if (type === 2) onVideo(buf);
  else if (type === 3) onAudio(buf);
}

function fit(w, h) {
  if (canvas.width !== w || canvas.height !== h) { canvas.width = w; canvas.height = h; }
}

// Typ 1: u16 Breite, u16 Höhe, u16 Kachelzahl; je Kachel u16 x, y, w, h, u32 Länge, JPEG.
let tileChain = Promise.resolve();
function onTiles(buf) {
  const v = new DataView(buf);
  const fw = v.getUint16(1, true), fh = v.getUint16(3, true), n = v.getUint16(5, true);
  const tiles = [];
  let off = 7;
  for (let i = 0; i < n; i++) {
    const len = v.getUint32(off + 8, true);
    tiles.push({ x: v.getUint16(off, true), y: v.getUint16(off + 2, true), w: v.getUint16(off + 4, true),
      h: v.getUint16(off + 6, true), data: new Uint8Array(buf, off + 12, len) });
    off += 12 + len;
  }
  const decoded = Promise.all(tiles.map(t => createImageBitmap(new Blob([t.data], { type: 'image/jpeg' }))));
  decoded.catch(() => {});   // der Fehler wird in der Kette behandelt
  tileChain = tileChain.then(() => decoded).then(bitmaps => {
    fit(fw, fh);
    bitmaps.forEach((b, i) => { ctx2d.drawImage(b, tiles[i].x, tiles[i].y, tiles[i].w, tiles[i].h); b.close(); });
  }).catch(() => requestFull()).then(() => send({ t: 'ack' }));
}

// Typ 2: Byte 1 Schlüsselbild-Bit, u16 Breite, u16 Höhe, Annex-B-Zugriffseinheit.
let vdec = null, vconf = '', vwait = true, vgood = false, vts = 0;   // vgood: schon ein Bild dekodiert
const vpending = new Map();   // Zeitstempel → [Breite, Höhe, Ankunft]

function avcCodec(data) {
  for (let i = 0; i + 6 < data.length; i++) {
    if (data[i] === 0 && data[i + 1] === 0 && data[i + 2] === 1 && (data[i + 3] & 0x1f) === 7)
      return 'avc1.' + [data[i + 4], data[i + 5], data[i + 6]].map(b => b.toString(16).padStart(2, '0')).join('');
  }
  return '';
}

function openDecoder(codec, w, h) {
  dropDecoder();
  vdec = new VideoDecoder({ output: drawVideo, error: videoFailed });
  vdec.configure({ codec, optimizeForLatency: true });
  vconf = codec + ' ' + w + 'x' + h;
}

function dropDecoder() {
  for (let i = 0; i < vpending.size; i++) send({ t: 'ack' });
  vpending.clear();
  if (vdec && vdec.state !== 'closed') vdec.close();
  vdec = null;
  vwait = true;
}

function onVideo(buf) {
  const v = new DataView(buf);
  const key = (v.getUint8(1) & 1) === 1, w = v.getUint16(2, true), h = v.getUint16(4, true);
  const data = new Uint8Array(buf, 6);
  if (!hasVideo) { send({ t: 'ack' }); return; }
  if (key) {
    const codec = avcCodec(data);
    if (codec && (!vdec || vdec.state === 'closed' || vconf !== codec + ' ' + w + 'x' + h)) {
      try { openDecoder(codec, w, h); } catch (e) { videoFailed(); send({ t: 'ack' }); return; }
    }
    if (vdec) vwait = false;
  }
  if (!vdec || vwait) { send({ t: 'ack' }); requestFull(); return; }
  vts += 33333;
  vpending.set(vts, [w, h, performance.now()]);
  try {
    vdec.decode(new EncodedVideoChunk({ type: key ? 'key' : 'delta', timestamp: vts, data }));
  } catch (e) {
    videoFailed();
  }
}

function drawVideo(frame) {
  const s = vpending.get(frame.timestamp) || [frame.displayWidth, frame.displayHeight];
  const pending = vpending.delete(frame.timestamp); // nach einer Sekunde schon quittiert: nicht noch einmal
  fit(s[0], s[1]);
  ctx2d.drawImage(frame, 0, 0, s[0], s[1]);
  frame.close();
  vgood = true;
  if (pending) send({ t: 'ack' });
}

function videoFailed() {
  const never = !vgood;
  dropDecoder();
  vconf = '';
  if (never && $('codec').value === 'h264') {
    toast('Dieser Browser kann das H.264-Video nicht dekodieren – Bildübertragung per JPEG.');
    $('codec').value = 'jpeg';
    sendCfg();
  } else {
    requestFull();
  }
}

// Was der Dekoder nach einer Sekunde nicht ausgegeben hat, gilt als verloren (sonst bliebe der Strom stehen).
setInterval(() => {
  const now = performance.now();
  for (const [ts, s] of vpending) {
    if (now - s[2] > 1000) { vpending.delete(ts); send({ t: 'ack' }); requestFull(); }
  }
}, 1000);

function stopMedia() {
  dropDecoder();
  vconf = '';
  stopAudio();
}

// ---------- Ton ----------

let actx = null, adec = null, aformat = null, playAt = 0, ats = 0;

function audioContext() {
  if (!actx) actx = new AudioContext();
  if (actx.state === 'suspended') actx.resume();
  return actx;
}

function stopAudio() {
  if (adec && adec.state !== 'closed') adec.close();
  adec = null;
  aformat = null;
}

function onAudioFormat(m) {
  stopAudio();
  if (!m.ok) { toast('Ton: ' + m.text); return; }
  aformat = m;
  audioContext();
  if (m.codec !== 'aac') return;
  if (typeof AudioDecoder !== 'function') {
    toast('Dieser Browser kann AAC nicht abspielen – Ton als PCM.');
    $('audio').value = 'pcm';
    sendCfg();
    return;
  }
  const cfg = new Uint8Array(m.cfg || []);
  adec = new AudioDecoder({
    output: playDecoded,
    error: () => { adec = null; toast('Der Ton ließ sich nicht dekodieren.'); },
  });
  try {
    adec.configure({ codec: 'mp4a.40.' + (cfg.length ? cfg[0] >> 3 : 2), sampleRate: m.rate,
      numberOfChannels: m.channels, description: cfg });
  } catch (e) {
    adec = null;
    toast('Der Ton ließ sich nicht dekodieren.');
  }
}

function onAudio(buf) {
  if (!aformat || !actx) return;
  if (aformat.codec === 'aac') {
    if (!adec || adec.state !== 'configured') return;
    ats += 1024 * 1e6 / aformat.rate;
    adec.decode(new EncodedAudioChunk({ type: 'key', timestamp: Math.round(ats), data: new Uint8Array(buf, 1) }));
    return;
  }
  const pcm = new Int16Array(buf.slice(1, 1 + ((buf.byteLength - 1) & ~1)));
  const ch = aformat.channels, frames = Math.floor(pcm.length / ch);
  if (!frames) return;
  const ab = actx.createBuffer(ch, frames, aformat.rate);
  for (let c = 0; c < ch; c++) {
    const out = ab.getChannelData(c);
    for (let i = 0; i < frames; i++) out[i] = pcm[i * ch + c] / 32768;
  }
  play(ab);
}

function playDecoded(data) {
  const ab = actx.createBuffer(data.numberOfChannels, data.numberOfFrames, data.sampleRate);
  for (let c = 0; c < data.numberOfChannels; c++)
    data.copyTo(ab.getChannelData(c), { planeIndex: c, format: 'f32-planar' });
  data.close();
  play(ab);
}

function play(ab) {
  const now = actx.currentTime;
  if (playAt < now + 0.02 || playAt > now + 0.5) playAt = now + 0.08;
  const src = actx.createBufferSource();
  src.buffer = ab;
  src.connect(actx.destination);
  src.start(playAt);
  playAt += ab.duration;
}

// ---------- Maus und Tastatur ----------

function point(e) {
  const r = canvas.getBoundingClientRect();
  if (!canvas.width || !canvas.height) return { x: 0, y: 0 };
  const k = Math.min(r.width / canvas.width, r.height / canvas.height);
  const w = canvas.width * k, h = canvas.height * k;
  const clamp = v => Math.min(1, Math.max(0, v));
  return { x: clamp((e.clientX - r.left - (r.width - w) / 2) / w), y: clamp((e.clientY - r.top - (r.height - h) / 2) / h) };
}

let moveEvent = null;
canvas.addEventListener('pointermove', e => {
  if (viewOnly) return;
  if (!moveEvent) requestAnimationFrame(() => { send({ t: 'mm', ...point(moveEvent) }); moveEvent = null; });
  moveEvent = e;
});
canvas.addEventListener('pointerdown', e => {
  canvas.focus();
  if (actx && actx.state === 'suspended') actx.resume();
  if (viewOnly) return;
  e.preventDefault();
  canvas.setPointerCapture(e.pointerId);
  send({ t: 'md', ...point(e), b: e.button });
});
canvas.addEventListener('pointerup', e => {
  if (viewOnly) return;
  e.preventDefault();
  send({ t: 'mu', ...point(e), b: e.button });
});
canvas.addEventListener('contextmenu', e => e.preventDefault());
canvas.addEventListener('wheel', e => {
  e.preventDefault();
  if (viewOnly) return;
  // Windows-Radeinheiten: 120 je Raste, positiv = nach oben bzw. nach rechts
  const unit = e.deltaMode === 0 ? 1.2 : e.deltaMode === 1 ? 40 : 120;
  const dy = Math.round(-e.deltaY * unit), dx = Math.round(e.deltaX * unit);
  if (dy || dx) send({ t: 'wh', dy, dx });
}, { passive: false });
canvas.addEventListener('keydown', e => {
  if (viewOnly || !e.code) return;
  e.preventDefault();
  send({ t: 'kd', c: e.code });
});
canvas.addEventListener('keyup', e => {
  if (viewOnly || !e.code) return;
  e.preventDefault();
  send({ t: 'ku', c: e.code });
});
canvas.addEventListener('blur', () => { if (!viewOnly) send({ t: 'release' }); });

// ---------- Menüs ----------

for (const b of document.querySelectorAll('[data-open]')) b.addEventListener('click', () => openDlg(b.dataset.open));
for (const b of document.querySelectorAll('[data-close]')) b.addEventListener('click', () => b.closest('dialog').close());

$('sasBtn').addEventListener('click', () => send({ t: 'sas' }));
for (const b of document.querySelectorAll('[data-combo]'))
  b.addEventListener('click', () => send({ t: 'combo', keys: b.dataset.combo.split(' ') }));
$('releaseBtn').addEventListener('click', () => send({ t: 'release' }));
$('typeBtn').addEventListener('click', () => {
  const s = $('typeText').value;
  if (!s) return;
  send({ t: 'text', s });
  $('keysDlg').close();
  canvas.focus();
});

const powerAsk = {
  lock: 'Den Ziel-PC jetzt sperren?',
  logoff: 'Den Benutzer am Ziel-PC jetzt abmelden? Nicht gespeicherte Arbeit geht verloren.',
  restart: 'Den Ziel-PC jetzt neu starten? Die Verbindung bricht dabei ab.',
  shutdown: 'Den Ziel-PC jetzt herunterfahren? Er ist danach nicht mehr erreichbar.',
};
for (const b of document.querySelectorAll('[data-power]')) {
  b.addEventListener('click', () => {
    if (!confirm(powerAsk[b.dataset.power])) return;
    send({ t: 'power', a: b.dataset.power });
    $('powerDlg').close();
  });
}

// ---------- Zwischenablage ----------

$('clipGetBtn').addEventListener('click', () => send({ t: 'clip_get' }));
$('clipSetBtn').addEventListener('click', () => {
  lastClip = $('clipText').value;
  send({ t: 'clip_set', text: lastClip });
});

function onClip(text, image, asked) {
  if (text) {
    lastClip = text;
    $('clipText').value = text;
    navigator.clipboard?.writeText(text).then(
      () => { if (asked) toast('Text vom Ziel-PC liegt in der Zwischenablage.'); },
      () => { if (asked) openDlg('clipDlg'); });
  } else if (asked && !image) {
    toast('Die Zwischenablage des Ziel-PCs ist leer.');
  }
  if (image) {
    $('clipImage').src = image.u;
    $('clipImageLink').href = image.u;
    $('clipImageSize').textContent = image.w + '×' + image.h + ', ' + size(image.bytes);
    $('clipImageBox').hidden = false;
    copyImage(image.u).then(
      () => toast('Bild vom Ziel-PC liegt in der Zwischenablage.'),
      () => { if (asked) openDlg('clipDlg'); else toast('Auf dem Ziel-PC wurde ein Bild kopiert – unter „Zwischenablage“.'); });
  }
}

async function copyImage(url) {
  const blob = await (await fetch(url)).blob();
  await navigator.clipboard.write([new ClipboardItem({ 'image/png': blob })]);
}

async function pasteImage(blob) {
  if (blob.type !== 'image/png') {
    const bmp = await createImageBitmap(blob);
    const c = document.createElement('canvas');
    c.width = bmp.width;
    c.height = bmp.height;
    c.getContext('2d').drawImage(bmp, 0, 0);
    blob = await new Promise(ok => c.toBlob(ok, 'image/png'));
  }
  const r = await post('/api/clipimage', blob, 'image/png');
  if (!r.ok) { toast(failText(r)); return; }
  send({ t: 'clip_set_image', token: r.json.token });
  toast('Bild liegt jetzt in der Zwischenablage des Ziel-PCs.');
}

$('clipDlg').addEventListener('paste', e => {
  const file = [...e.clipboardData.files].find(f => f.type.startsWith('image/'));
  if (!file || viewOnly) return;
  e.preventDefault();
  pasteImage(file).catch(ex => toast(ex.message));
});
$('clipImageFile').addEventListener('change', e => {
  const file = e.target.files[0];
  e.target.value = '';
  if (file) pasteImage(file).catch(ex => toast(ex.message));
});

// Automatischer Abgleich Browser → Ziel-PC, sobald das Fenster wieder den Fokus hat.
window.addEventListener('focus', async () => {
  if (viewOnly || !$('clipAuto').checked || !ws || !navigator.clipboard?.readText) return;
  try {
    const text = await navigator.clipboard.readText();
    if (text && text !== lastClip) { lastClip = text; send({ t: 'clip_set', text, quiet: true }); }
  } catch (e) { /* ohne Erlaubnis kein Abgleich */ }
});

// ---------- Dateien ----------

async function sendFiles(files, dest) {
  const state = $('uploadState');
  for (const f of files) {
    const r = await post(query('/api/upload', { name: f.name, dest }), f, null,
      p => { state.textContent = f.name + ' … ' + Math.round(p * 100) + ' %'; });
    if (!r.ok) { state.textContent = f.name + ': ' + failText(r); toast(state.textContent); return false; }
    state.textContent = 'Angekommen: ' + (r.json.saved || f.name);
  }
  return true;
}

async function sendFolder(files, dest) {
  const state = $('uploadState');
  const top = files[0].webkitRelativePath.split('/')[0];
  let r = await post(query('/api/upload/folder', { name: top, dest }));
  if (!r.ok) { toast(failText(r)); return false; }
  const folder = r.json.opened, landing = r.json.landing;
  const dirOf = f => f.webkitRelativePath.split('/').slice(1, -1).join('/');
  const dirs = new Set();
  for (const f of files) {
    const parts = dirOf(f).split('/').filter(Boolean);
    for (let i = 1; i <= parts.length; i++) dirs.add(parts.slice(0, i).join('/'));
  }
  let complete = true;
  for (const d of [...dirs].sort((a, b) => a.split('/').length - b.split('/').length)) {
    r = await post(query('/api/upload/folder', { folder, path: d }));
    if (!r.ok) { complete = false; break; }
  }
  for (let i = 0; complete && i < files.length; i++) {
    const f = files[i];
    r = await post(query('/api/upload', { name: f.name, folder, path: dirOf(f) }), f, null,
      p => { state.textContent = top + ': Datei ' + (i + 1) + ' von ' + files.length + ' … ' + Math.round(p * 100) + ' %'; });
    if (!r.ok) complete = false;
  }
  await post(query('/api/upload/folder/done', { folder, complete: complete ? '1' : '0' }));
  state.textContent = complete ? 'Ordner angekommen: ' + (landing || top) : top + ': ' + failText(r);
  toast(state.textContent);
  return complete;
}

function uploadInput(input, folder, dest) {
  input.addEventListener('change', async () => {
    const files = [...input.files];
    input.value = '';
    if (!files.length) return;
    try {
      await (folder ? sendFolder(files, dest()) : sendFiles(files, dest()));
    } catch (e) {
      toast(e.message);
    }
    if (dest()) send({ t: 'fm_list', p: fmPath });
  });
}
uploadInput($('uploadFiles'), false, () => '');
uploadInput($('uploadFolder'), true, () => '');
uploadInput($('fmUploadFiles'), false, () => fmPath);
uploadInput($('fmUploadFolder'), true, () => fmPath);

$('filesGetBtn').addEventListener('click', () => send({ t: 'files_get' }));

function showOffer(list, files, refused, empty) {
  const items = (files || []).map(f => {
    const li = document.createElement('li'), a = document.createElement('a');
    a.href = f.url;
    a.download = f.name;
    a.textContent = f.name;
    li.append(a, ' ' + (f.folder ? 'Ordner, ' + f.count + ' Dateien, als ZIP' : size(f.bytes)));
    return li;
  });
  if (!items.length) { const li = document.createElement('li'); li.textContent = empty; items.push(li); }
  const skipped = listText(refused);
  if (skipped) { const li = document.createElement('li'); li.textContent = 'Nicht übertragbar: ' + skipped; items.push(li); }
  list.replaceChildren(...items);
}

// Dateimanager
function join(dir, name) { return dir.endsWith('\\') ? dir + name : dir + '\\' + name; }
function selected() { return [...document.querySelectorAll('#fmRows input:checked')].map(c => c.value); }

$('fmOpenBtn').addEventListener('click', () => { $('filesDlg').close(); send({ t: 'fm_list' }); });
$('fmUpBtn').addEventListener('click', () => { if (fmParent) send({ t: 'fm_list', p: fmParent }); });
$('fmPlaces').addEventListener('change', e => { if (e.target.value) send({ t: 'fm_list', p: e.target.value }); e.target.value = ''; });
$('fmNewBtn').addEventListener('click', () => {
  const n = prompt('Name des neuen Ordners:', 'Neuer Ordner');
  if (n) send({ t: 'fm_new', p: fmPath, n });
});
$('fmRenameBtn').addEventListener('click', () => {
  const sel = selected();
  if (sel.length !== 1) { toast('Bitte genau einen Eintrag markieren.'); return; }
  const n = prompt('Neuer Name:', sel[0]);
  if (n && n !== sel[0]) send({ t: 'fm_rename', p: join(fmPath, sel[0]), n });
});
$('fmDeleteBtn').addEventListener('click', () => {
  const sel = selected();
  if (!sel.length) { toast('Bitte Einträge markieren.'); return; }
  if (confirm(sel.length === 1 ? '„' + sel[0] + '“ in den Papierkorb legen?' : sel.length + ' Einträge in den Papierkorb legen?'))
    send({ t: 'fm_delete', p: fmPath, sel });
});
$('fmGetBtn').addEventListener('click', () => {
  const sel = selected();
  if (!sel.length) { toast('Bitte Einträge markieren.'); return; }
  send({ t: 'fm_get', p: fmPath, sel });
});

function showFolder(m) {
  openDlg('fmDlg');
  const note = $('fmNote');
  if (m.text) { note.textContent = m.text; note.className = 'error'; return; }
  fmPath = m.path;
  fmParent = m.parent;
  $('fmPath').textContent = m.path;
  $('fmUpBtn').disabled = !m.parent;
  note.textContent = m.error || [m.note, m.truncated ? 'Nur die ersten ' + m.shown + ' Einträge.' : ''].filter(Boolean).join(' ');
  note.className = m.error ? 'error' : 'small';
  const places = $('fmPlaces');
  places.replaceChildren(places.options[0], ...m.places.map(p => {
    const o = document.createElement('option');
    o.value = p.path;
    o.textContent = (p.drive ? 'Laufwerk ' : '') + p.name;
    return o;
  }));
  $('fmRows').replaceChildren(...m.entries.map(e => {
    const tr = document.createElement('tr');
    const box = document.createElement('input');
    box.type = 'checkbox';
    box.value = e.name;
    const name = document.createElement(e.dir ? 'a' : 'span');
    name.textContent = e.name + (e.dir ? '\\' : '');
    if (e.dir) {
      name.href = '#';
      name.addEventListener('click', ev => { ev.preventDefault(); send({ t: 'fm_list', p: join(fmPath, e.name) }); });
    }
    if (e.hidden) tr.className = 'hidden-entry';
    const cells = [box, name, e.dir ? '' : size(e.size), e.modified ? new Date(e.modified).toLocaleString('de-DE') : ''];
    tr.append(...cells.map(c => { const td = document.createElement('td'); td.append(c); return td; }));
    return tr;
  }));
  $('fmOffer').replaceChildren();
}

// ---------- Bildschirmauflösung ----------

$('modesBtn').addEventListener('click', () => send({ t: 'modes' }));

function modeName(x) { return x.w + '×' + x.h + ' (' + x.hz + ' Hz)'; }

function showModes(m) {
  $('modesTitle').textContent = 'Auflösung: ' + m.name;
  const list = $('modesList');
  list.replaceChildren(...m.modes.map(x => {
    const o = document.createElement('option');
    o.value = JSON.stringify({ w: x.w, h: x.h, hz: x.hz });
    o.textContent = modeName(x) + (x.w === m.current.w && x.h === m.current.h && x.hz === m.current.hz ? ' – aktuell' : '');
    o.selected = o.textContent.endsWith('aktuell');
    return o;
  }));
  openDlg('modesDlg');
}

$('modeApplyBtn').addEventListener('click', () => {
  if (!$('modesList').value) return;
  send({ t: 'mode', ...JSON.parse($('modesList').value) });
  $('modesDlg').close();
});

function startCountdown(m) {
  stopCountdown();
  let left = m.seconds;
  const tick = () => {
    $('modeText').textContent = 'Der Bildschirm zeigt jetzt ' + modeName(m) + '. Ohne Antwort wird in ' + left +
      ' s zurückgestellt.';
    if (left-- <= 0) { clearInterval(countdown); $('modeText').textContent = 'Wird zurückgestellt …'; }
  };
  tick();
  countdown = setInterval(tick, 1000);
  openDlg('modeDlg');
}

function stopCountdown() {
  clearInterval(countdown);
  if ($('modeDlg').open) $('modeDlg').close();
}

$('modeDlg').addEventListener('close', () => clearInterval(countdown));
$('modeKeepBtn').addEventListener('click', () => { send({ t: 'mode_keep' }); stopCountdown(); });
$('modeRevertBtn').addEventListener('click', () => { send({ t: 'mode_revert' }); stopCountdown(); });

// ---------- Update (PRO) ----------

let updateToken = '';
$('updateFile').addEventListener('change', async e => {
  const file = e.target.files[0];
  e.target.value = '';
  if (!file) return;
  const text = $('updateText'), install = $('updateInstallBtn');
  install.hidden = true;
  try {
    const r = await post('/api/update', file, 'application/octet-stream',
      p => { text.textContent = 'Hochladen … ' + Math.round(p * 100) + ' %'; });
    if (!r.ok) { text.textContent = failText(r); return; }
    const o = r.json;
    const relation = o.relation > 0 ? 'neuer als' : o.relation < 0 ? 'älter als' : 'dieselbe wie';
    text.textContent = 'Welrovan ' + o.version + ' – ' + relation + ' die installierte Version ' + o.current + '.' +
      (o.canInstall ? '' : ' ' + (o.reason || ''));
    updateToken = o.token;
    install.hidden = !o.canInstall;
  } catch (ex) {
    text.textContent = ex.message;
  }
});

$('updateInstallBtn').addEventListener('click', async () => {
  const text = $('updateText');
  $('updateInstallBtn').hidden = true;
  try {
    const r = await post(query('/api/update/install', { token: updateToken }));
    text.textContent = r.ok
      ? 'Update auf Version ' + r.json.extracted + ' gestartet – die Verbindung ist gleich kurz weg und kommt von selbst wieder.'
      : failText(r);
  } catch (ex) {
    text.textContent = ex.message;
  }
});

start();
