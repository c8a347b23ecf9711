'use strict';
// Hinaus {id, m, p}; herein Antworten {id, ok, d | fehler} und Ereignisse {e, d}.
// Texte: t(deutsch, englisch) oder ein Paar [deutsch, englisch] für T().

const W = window.chrome && window.chrome.webview;
const S = {
	start: {}, einst: {}, offen: false, ansicht: 'eintraege', ordner: '*', suche: '', wahl: null,
	liste: [], papierkorb: [], nachher: [], fuer: '', el: {}, uhr: 0, upd: {}, regung: Date.now(),
	gen: { art: 'zeichen', laenge: 20, gross: true, klein: true, ziffern: true, zeichen: true, aehnlicheMeiden: true, anzahl: 5, trenner: '-', ziffer: true },
};
const t = (de, en) => (S.einst.sprache === 'en' ? en : de);
const T = x => (Array.isArray(x) ? t(...x) : x);
const $ = s => document.querySelector(s);

// Nachrichten
let nummer = 0;
const warten = new Map();
function rufe(m, p = {}) {
	if (!W) return Promise.reject(new Error('kein_webview'));
	const id = ++nummer;
	return new Promise((ok, nein) => { warten.set(id, { ok, nein }); W.postMessage(JSON.stringify({ id, m, p })); });
}
// Wie rufe, zeigt aber den Fehler; der Aufrufer bricht ab.
async function tu(m, p) {
	try { return await rufe(m, p); } catch (f) {
		if (f.message === 'gesperrt') gesperrt();
		note(fehlerText(f.message), true);
		f.gezeigt = true;
		throw f;
	}
}
if (W) W.addEventListener('message', ev => {
	let x;
	try { x = typeof ev.data === 'string' ? JSON.parse(ev.data) : ev.data; } catch { return; }
	if (x.e) { if (EREIGNIS[x.e]) los(EREIGNIS[x.e])(x.d || {}); return; }
	const w = warten.get(x.id);
	if (!w) return;
	warten.delete(x.id);
	if (x.ok) w.ok(x.d ?? null); else w.nein(new Error(x.fehler || '?'));
});
const FEHLER = {
	gesperrt: ['Der Tresor ist gesperrt.', 'The vault is locked.'],
	probe_abgelaufen: ['Probezeit abgelaufen: Lizenz nötig.', 'Trial expired: licence needed.'],
	nicht_gefunden: ['Nicht gefunden.', 'Not found.'],
	kurz: ['Mindestens 8 Zeichen.', 'At least 8 characters.'],
	anhang_gross: ['Datei zu groß.', 'File too large.'],
	kein_fenster: ['Kein Zielfenster.', 'No target window.'],
	kein_login: ['Erst anmelden.', 'Sign in first.'],
	kein_update: ['Erst herunterladen.', 'Download first.'],
	rechte: ['Keine Berechtigung.', 'Permission denied.'],
	passwort: ['Falsches Passwort.', 'Wrong password.'],
	code: ['Falscher Code.', 'Wrong code.'],
	nicht_erreichbar: ['Server nicht erreichbar.', 'Server not reachable.'],
	hochladen: ['Der Server hat das Hochladen abgelehnt, nichts wurde ersetzt.', 'The server refused the upload; nothing was replaced.'],
	anmeldung: ['Der Server hat die Anmeldung abgelehnt.', 'The server refused the sign-in.'],
	aus: ['Die Cloud ist nicht verbunden.', 'The cloud is not connected.'],
	kein_tresor: ['In der Cloud ist noch kein Tresor eingerichtet.', 'No vault is set up in the cloud yet.'],
	kein_modul: ['Der Server hat kein Passwort-Modul.', 'The server has no password module.'],
	laeuft: ['Ein Abgleich läuft schon.', 'A sync is already running.'],
	login_fehler: ['Der Server hat die Anmeldung nicht begonnen.', 'The server did not start the sign-in.'],
	keine_sicherung: ['Keine Sicherungsdatei.', 'Not a backup file.'],
	datei: ['Die Datei ist nicht lesbar.', 'The file cannot be read.'],
	pin: ['Die PIN hat 4 bis 12 Ziffern.', 'The PIN has 4 to 12 digits.'],
	abgelehnt: ['Nicht bestätigt.', 'Not confirmed.'],
	schluessel: ['Kein gespeicherter Schlüssel: mit dem Passwort entsperren.', 'No stored key: unlock with the password.'],
	'FormatException: migration': ['Kein gültiger Authenticator-Link.', 'Not a valid authenticator link.'],
	'FormatException: totp': ['Kein gültiges TOTP-Geheimnis.', 'Not a valid TOTP secret.'],
};
// Ein Code, auch mit angehängtem Detail ("nicht_erreichbar: …"), wird zum Satz.
const fehlerText = f => { f = String(f || '?'); const [c, ...d] = f.split(': '); return FEHLER[f] ? T(FEHLER[f]) : FEHLER[c] ? T(FEHLER[c]) + ' ' + d.join(': ') : f; };
const PW = ['Passwort', 'Password'], HPW = ['Hauptpasswort', 'Master password'], BEN = ['Benutzer', 'User'], WDH = ['Wiederholen', 'Repeat'];
const verschieden = () => t('Nicht gleich.', 'Not the same.');
const neuesPw = (a, b) => (a.length < 8 ? fehlerText('kurz') : a !== b ? verschieden() : '');

// Bausteine
// Ein Handler: sein Knopf ruht, solange er läuft; Fehler zeigt er.
const los = f => async (...a) => {
	const b = a[0] && a[0].currentTarget, knopf = b && b.tagName === 'BUTTON';
	if (knopf) b.disabled = true;
	try { await f(...a); } catch (x) { if (!x.gezeigt) note(String(x.message || x), true); } finally { if (knopf) b.disabled = false; }
};
// h('tag#id.klasse', {attribute}?, ...kinder)
function h(tag, a, ...kinder) {
	const [vorn, ...klassen] = tag.split('.'), [name, id] = vorn.split('#'), el = document.createElement(name);
	if (!a || typeof a !== 'object' || a instanceof Node || Array.isArray(a)) { kinder.unshift(a); a = {}; }
	if (id) el.id = id;
	if (klassen.length) el.className = klassen.join(' ');
	for (const [k, v] of Object.entries(a)) {
		if (v == null || v === false) continue;
		if (k.startsWith('on')) el.addEventListener(k.slice(2), los(v));
		else if (k === 'class') el.className = v;
		else if (k in el) el[k] = v;
		else el.setAttribute(k, v === true ? '' : v);
	}
	return fuell(el, ...kinder);
}
// Setzt die Kinder eines Elements; Listen werden flach, leere Werte fallen weg.
function fuell(el, ...kinder) {
	el.replaceChildren(...kinder.flat(9).filter(x => x != null && x !== false).map(x => (x instanceof Node ? x : String(x))));
	return el;
}
const B = (l, fn, cls) => h('button', { class: cls, onclick: fn }, T(l));
const K = (l, fn, title) => h('button.klein', { title, onclick: fn }, T(l));
const reihe = (...x) => h('div.knoepfe', x);
const teil = (l, ...x) => h('section', l && h('h2', T(l)), x);
const seite = (l, ...x) => h('div.seite', h('h1', T(l)), x);
const leise = x => h('small.leise', x);
const info = paare => h('div.info', paare.filter(p => p[1]).map(([l, w]) => h('div', h('span', T(l)), h('b', w))));
const tabelle = (kopf, zeilen) => h('div.tabelle', h('table', h('tr', kopf.map(x => h('th', T(x)))), zeilen));
const tr = (a, ...zellen) => h('tr', a, zellen.map(z => h('td', z)));
const ABBR = ['Abbrechen', 'Cancel'];
function note(l, warnung) {
	const n = h('div.note', { class: warnung && 'note warn', onclick: () => n.remove() }, T(l));
	$('#noten').append(n);
	setTimeout(() => n.remove(), warnung ? 9000 : 4000);
}
function datum(w, zeit) {
	if (w == null || w === '') return '–';
	const d = new Date(typeof w === 'number' ? w * 1000 : w);
	return isNaN(d) ? String(w) : d[zeit ? 'toLocaleString' : 'toLocaleDateString'](t('de-DE', 'en-GB'));
}
const STUFE = [['sehr schwach', 'very weak'], ['schwach', 'weak'], ['mittel', 'fair'], ['stark', 'strong'], ['sehr stark', 'very strong']];
const stufe = r => `${T(STUFE[r.stufe] || STUFE[0])} · ${r.bit} Bit`;
const ART = { login: ['Anmeldung', 'Login'], notiz: ['Notiz', 'Note'], karte: ['Karte', 'Card'], person: ['Person', 'Identity'] };
const art = k => T(ART[k] || ART.login);

const pwFeld = (i, ...mehr) => h('div.pw', i, K(['zeigen', 'show'], () => { i.type = i.type === 'password' ? 'text' : 'password'; }), mehr);
// Ein Feld, das o[k] mitschreibt; x: Auswahl (wahl) oder Zeilen (lang).
function feld(o, k, typ = 'text', x) {
	const setz = v => { o[k] = v; };
	if (typ === 'an') return h('input', { type: 'checkbox', checked: !!o[k], onchange: e => setz(e.target.checked) });
	if (typ === 'wahl') return h('select', { onchange: e => setz(e.target.value) }, x.map(([w, l]) => h('option', { value: w, selected: String(o[k]) === String(w) }, T(l))));
	if (typ === 'lang') return h('textarea', { rows: x || 3, value: o[k] ?? '', spellcheck: false, oninput: e => setz(e.target.value) });
	const i = h('input', {
		type: { pw: 'password', zahl: 'number', datum: 'date', farbe: 'color' }[typ] || 'text', value: o[k] ?? '', autocomplete: 'off', spellcheck: false,
		oninput: e => setz(typ === 'zahl' ? Number(e.target.value) : e.target.value),
	});
	return typ === 'pw' ? pwFeld(i) : i;
}
// felder: [schlüssel, text, typ, x]; die Werte stehen danach in o.
const formular = (felder, o) => h('div.form', felder.map(([k, l, typ, x]) => {
	if (o[k] === undefined) o[k] = typ === 'an' ? false : typ === 'wahl' ? x[0][0] : '';
	return h(typ === 'an' ? 'label.an' : 'label', typ === 'an' && feld(o, k, typ), h('span', T(l)), typ !== 'an' && feld(o, k, typ, x));
}));
// Ein Dialog; knoepfe: [text, fn, haupt]. Gibt fn Text oder false, bleibt er offen.
function modal(titel, inhalt, knoepfe = [[['Schließen', 'Close']]], fest) {
	return new Promise(fertig => {
		const fehl = h('p.fehl'), zu = w => { m.remove(); fertig(w); };
		const m = h('div.schleier', h('div.modal', h('h2', T(titel)), inhalt, fehl, reihe(knoepfe.map(([l, fn, haupt]) => B(l, async () => {
			const w = fn ? await fn() : null;
			if (typeof w === 'string') fehl.textContent = w; else if (w !== false) zu(w ?? null);
		}, haupt && 'haupt')))));
		m.zu = zu; m.fest = fest;
		document.body.append(m);
		(m.querySelector('input,select,textarea') || m.querySelector('.haupt'))?.focus();
	});
}
// Fragt nach Werten; ein Fehlertext von pruef(o) hält den Dialog offen.
const frage = (titel, felder, o = {}, text, pruef) => modal(titel, [text && h('p', T(text)), formular(felder, o)],
	[[ABBR], ['OK', async () => (pruef && (await pruef(o))) || o, true]]);
const ja = l => modal(['Bitte bestätigen', 'Please confirm'], h('p', T(l)), [[ABBR], ['OK', () => true, true]]);
function messer(i) {
	const m = h('small.messer');
	let z;
	const neu = () => {
		clearTimeout(z);
		z = setTimeout(async () => {
			const r = i.value ? await rufe('staerke', { passwort: i.value }).catch(() => null) : null;
			m.className = 'messer s' + (r ? r.stufe : '');
			m.textContent = r ? stufe(r) : '';
		}, 200);
	};
	i.addEventListener('input', neu);
	neu();
	return m;
}

// Fenster
const setzMax = max => document.body.classList.toggle('max', !!max);
function titelKnoepfe() {
	$('#bVerst').hidden = S.einst.imHintergrund === false;
}
const fenster = (m, p) => rufe('fenster.' + m, p).then(r => { if (r && 'max' in r) setzMax(r.max); return r; }).catch(() => null);
$('#titel').addEventListener('mousedown', e => { if (e.button === 0 && !e.target.closest('button')) fenster('ziehen'); });
$('#titel').addEventListener('dblclick', e => { if (!e.target.closest('button')) fenster('max'); });
for (const r of ['o', 'u', 'l', 'r', 'lo', 'ro', 'lu', 'ru']) {
	document.body.append(h('div.rand', { 'data-r': r, onmousedown: e => e.button === 0 && fenster('groesse', { r }) }));
}
for (const [s, m] of [['#bMin', 'min'], ['#bMax', 'max'], ['#bZu', 'zu'], ['#bVerst', 'verstecken']]) $(s).onclick = () => fenster(m);
function farben() {
	const hg = S.einst.hgFarbe || '#070d16', st = document.documentElement.style;
	st.setProperty('--hg', hg);
	st.setProperty('--akzent', S.einst.akzentFarbe || '#18c8ff');
	const [r, g, b] = [1, 3, 5].map(i => parseInt(hg.slice(i, i + 2), 16) || 0);
	document.body.classList.toggle('hell', 0.299 * r + 0.587 * g + 0.114 * b > 150);
}
// Das Kontextmenü der Eingabefelder; die Wahl (oder -1) geht zurück.
function textMenue(d) {
	menueZu(null);
	const m = S.menue = h('div.menue', { onmousedown: e => e.preventDefault() },
		(d.punkte || []).map(p => (p.art === '-' ? h('hr') : h('button', { disabled: !p.aktiv, onclick: () => menueZu(p.id) }, p.text))));
	document.body.append(m);
	m.style.left = Math.max(0, Math.min(d.x, innerWidth - m.offsetWidth - 4)) + 'px';
	m.style.top = Math.max(0, Math.min(d.y, innerHeight - m.offsetHeight - 4)) + 'px';
}
function menueZu(id) {
	if (!S.menue) return;
	S.menue.remove();
	S.menue = null;
	if (id != null) rufe('fenster.textMenueWahl', { id }).catch(() => {});
}
document.addEventListener('mousedown', e => { S.regung = Date.now(); if (S.menue && !S.menue.contains(e.target)) menueZu(-1); });
window.addEventListener('blur', () => menueZu(-1));
document.addEventListener('keydown', e => {
	S.regung = Date.now();
	if (e.key === 'Escape') {
		if (S.menue) return menueZu(-1);
		const m = [...document.querySelectorAll('.schleier')].pop();
		if (m && !m.fest) m.zu(null);
	} else if (e.key === 'Enter' && e.target.tagName === 'INPUT') {
		const b = e.target.closest('.schleier')?.querySelector('.haupt, .wahl');
		if (b) { e.preventDefault(); b.click(); }
	}
});

// Ereignisse
const nachEntsperren = f => (S.offen ? f() : S.nachher.push(f));
const zuEintraegen = () => { S.ansicht = 'eintraege'; S.ordner = '*'; S.wahl = null; zeichnen(); };
const EREIGNIS = {
	gesperrt: () => gesperrt(),
	hinweis: d => note(d.text, d.warnung),
	tresor: () => S.offen && neuLaden(),
	cloud: d => { S.start.cloud = d; if (S.ansicht === 'cloud') ansichtNeu(); },
	cloudLogin: d => {
		S.cloudWartet = false;
		if (S.ansicht === 'cloud') ansichtNeu();
		if (d.ok) return nachEntsperren(() => cloudVerbinden(d.benutzer));
		note(['Anmeldung abgebrochen.', 'Sign-in cancelled.'], true);
	},
	lizenz: d => {
		S.start.lizenz = d;
		for (const z of document.querySelectorAll('.lizenzzeile')) z.replaceWith(lizenzZeile());
		if (S.ansicht === 'lizenz') ansichtNeu();
	},
	laufwerke: d => { if (S.lw) S.lw.liste = d.liste || []; if (S.el.lw?.isConnected) lwZeichnen(); },
	entsperrenFuer: d => { S.fuer = d.titel || ''; const f = $('#fuer'); if (f) f.textContent = fuerText(); },
	suche: d => nachEntsperren(() => { zuEintraegen(); $('#suche').value = S.suche = d.text || ''; liste(); $('#suche').focus(); }),
	neuFuer: d => nachEntsperren(() => { zuEintraegen(); return editor(null, { name: d.name || '', fenster: d.fenster || '', programm: d.programm || '' }); }),
	schnellsuche: d => nachEntsperren(() => schnellsuche(d)),
	update: d => { S.upd.fort = d; const f = S.el.fort; if (f) { f.max = d.gesamt || 1; f.value = d.geladen; } },
	wache: d => nachEntsperren(() => wache(d)),
	aktiv: () => hello(true),
	hintergrund: d => { S.einst.imHintergrund = d.an; titelKnoepfe(); const c = $('#hgAn'); if (c) c.checked = d.an; },
	fenster: d => setzMax(d.max),
	textMenue,
};

// Start und Aufbau
async function start() {
	if (!W) return fuell($('#app'), h('p.leer', 'WebView2?'));
	const f = await fenster('bereit');
	S.start = await tu('start');
	S.einst = S.start.einst || {};
	S.offen = S.start.offen;
	farben();
	if (f) setzMax(f.max);
	if (S.offen) await laden();
	zeichnen();
	hello(true);
}
async function laden() {
	const r = await tu('eintraege');
	S.liste = r.liste || [];
	S.papierkorb = r.papierkorb || [];
}
async function neuLaden() {
	await laden();
	navNeu();
	if (S.el.lst?.isConnected) liste();
}
function zeichnen() {
	clearInterval(S.uhr);
	document.documentElement.lang = t('de', 'en');
	titelKnoepfe();
	$('#titelText').textContent = t('Passwortmanager', 'Password manager');
	if (!S.offen) return sperre();
	$('#app').className = 'offen';
	fuell($('#app'), nav(), h('main', V[S.ansicht]()));
}
function ansichtNeu() { const m = S.offen && $('main'); if (m) { clearInterval(S.uhr); fuell(m, V[S.ansicht]()); } }
function navNeu() { const n = S.offen && $('nav'); if (n) n.replaceWith(nav()); }
function gesperrt() {
	if (!S.offen && $('#app').className === 'sperre') return;
	Object.assign(S, { offen: false, liste: [], papierkorb: [], wahl: null, import: null, lw: null });
	for (const m of document.querySelectorAll('.schleier')) m.zu(null);
	zeichnen();
}
async function entsperrt() {
	S.offen = true;
	S.fuer = '';
	await laden();
	zeichnen();
	for (const f of S.nachher.splice(0)) await los(f)();
}

// Lizenz: die Seite zeigt den Zustand des Programms.
const LIZENZ = { master: 'Master licence', lizenziert: 'Licensed', test: 'Trial', pruefung: 'Check due', ungueltig: 'Invalid token', abgelaufen: 'Trial expired' };
const lizenzText = (z = {}) => (S.einst.sprache === 'en' && LIZENZ[z.art] ? LIZENZ[z.art] + (z.art === 'test' ? `: ${z.testRest} days` : '') : z.text || '–');
function lizenzZeile() {
	const z = (S.start.lizenz || {}).zustand || {};
	return h('div', { class: 'lizenzzeile ' + (z.darf ? 'gut' : 'schlecht') }, lizenzText(z));
}

// Sperrbildschirm
const fuerText = () => (S.fuer ? t('Entsperren für: ', 'Unlock for: ') + S.fuer : '');
function sperre() {
	const st = S.start, karte = h('div.karte'), fehl = h('p.fehl');
	$('#app').className = 'sperre';
	fuell($('#app'), h('div.mitte', h('div.logo', 'AlroVan'), karte, lizenzZeile()));
	if (!st.eingerichtet) {
		const o = {};
		return karte.append(h('h1', t('Tresor anlegen', 'Create vault')),
			h('p.leise', fehlerText('kurz')),
			formular([['passwort', HPW, 'pw'], ['passwort2', WDH, 'pw']], o), fehl,
			B(['Tresor anlegen', 'Create vault'], async () => {
				if ((fehl.textContent = neuesPw(o.passwort, o.passwort2))) return;
				const r = await tu('tresor.anlegen', { passwort: o.passwort });
				st.eingerichtet = true;
				await codeZeigen(r.code);
				await entsperrt();
			}, 'haupt breit'));
	}
	const enter = e => e.key === 'Enter' && auf();
	const pw = h('input', { type: 'password', placeholder: T(HPW), onkeydown: enter });
	const code = st.zweitfaktor ? h('input', { inputMode: 'numeric', autocomplete: 'off', placeholder: t('Code der Authenticator-App', 'Authenticator app code'), onkeydown: enter }) : '';
	const auf = async () => {
		const r = await tu('tresor.entsperren', { passwort: pw.value, code: code ? code.value.replace(/\s/g, '') : '' });
		if (r.ok) return entsperrt();
		fehl.textContent = fehlerText(r.fehler || 'passwort');
		(r.fehler === 'code' ? code : pw).select();
	};
	karte.append(h('h1', t('Tresor entsperren', 'Unlock vault')), h('p#fuer.fuer', fuerText()),
		pwFeld(pw), code, fehl, B(['Entsperren', 'Unlock'], auf, 'haupt breit'),
		reihe(st.pin && B(['Mit PIN', 'With PIN'], pinEntsperren), st.hello && B('Windows Hello', () => hello(false)),
			B(['Passwort vergessen?', 'Forgot the password?'], wiederherstellen, 'link')));
	pw.focus();
}
const codeZeigen = code => modal(['Wiederherstellungscode', 'Recovery code'], [
	h('p', t('Nur jetzt sichtbar.', 'Shown only now.')),
	h('div.code', code),
], [[['Als PDF speichern', 'Save as PDF'], async () => {
	const r = await tu('pdf', { name: t('Wiederherstellungscode', 'Recovery-code') });
	if (r) note(r.ok ? r.pfad : 'PDF ✕', !r.ok);
	return false;
}], [['Ich habe ihn aufbewahrt', 'I have kept it'], null, true]], true);
async function pinEntsperren() {
	let offen = false;
	await frage('PIN', [['pin', 'PIN', 'pw']], {}, null, async o => {
		const r = await tu('tresor.pin', { pin: o.pin });
		S.start.pin = r.pin;
		if (r.ok) offen = true;
		else if (r.pin) return t(`Falsche PIN, noch ${r.rest} Versuche.`, `Wrong PIN, ${r.rest} tries left.`);
	});
	if (offen) await entsperrt(); else if (!S.start.pin) sperre();
}
// Windows Hello; von selbst (auto) beim Laden und bei "aktiv".
async function hello(auto) {
	const st = S.start;
	if (S.offen || S.helloLaeuft || !st.eingerichtet || !st.hello) return;
	S.helloLaeuft = true;
	try {
		const r = auto ? await rufe('tresor.hello', { auto: true }).catch(() => null) : await tu('tresor.hello', {});
		if (r && r.ok) return await entsperrt();
		if (!auto && r) note('Windows Hello: ' + fehlerText(r.fehler), true);
	} finally { S.helloLaeuft = false; }
}
async function wiederherstellen() {
	const w = await frage(['Mit dem Wiederherstellungscode', 'With the recovery code'],
		[['code', ['Wiederherstellungscode', 'Recovery code']], ['passwort', ['Neues Hauptpasswort', 'New master password'], 'pw'], ['passwort2', WDH, 'pw']], {}, null,
		async o => neuesPw(o.passwort, o.passwort2) || ((await tu('tresor.wiedercode', { code: o.code.trim(), passwort: o.passwort })).ok ? '' : fehlerText('code')));
	if (w) await entsperrt();
}

// Navigation
const ANSICHTEN = {
	generator: 'Generator', sicherheit: ['Sicherheit', 'Security'], daten: ['Import, Export, Sicherung', 'Import, export, backup'], laufwerke: ['Netzlaufwerke', 'Network drives'],
	windows: ['Windows-Anmeldungen', 'Windows credentials'], cloud: 'Cloud', einst: ['Einstellungen', 'Settings'], lizenz: ['Lizenz und Update', 'Licence and update'],
};
function nav() {
	const punkt = (v, l, o, n) => h('button', {
		class: 'np' + (o ? ' sub' : '') + (S.ansicht === v && (!o || S.ordner === o) ? ' an' : ''),
		onclick: () => { S.ansicht = v; if (o) { S.ordner = o; S.wahl = null; } zeichnen(); },
	}, h('span', T(l)), n != null && h('small', n));
	return h('nav',
		h('div.nk', t('Einträge', 'Entries')),
		punkt('eintraege', ['Alle', 'All'], '*', S.liste.length),
		ordnerListe().map(o => punkt('eintraege', o, o)),
		punkt('eintraege', ['Papierkorb', 'Trash'], '#papierkorb', S.papierkorb.length),
		h('div.nk', t('Werkzeuge', 'Tools')),
		Object.entries(ANSICHTEN).map(([v, l]) => punkt(v, l)),
		h('div.fuss', lizenzZeile(),
			B(['Sperren', 'Lock'], async () => { await tu('tresor.sperren'); gesperrt(); })));
}
const ordnerListe = () => [...new Set(S.liste.map(k => k.ordner).filter(Boolean))].sort((a, b) => a.localeCompare(b));
const V = {};

// Einträge
V.eintraege = () => {
	const papier = S.ordner === '#papierkorb', ed = S.el.ed = h('div.editor');
	S.el.lst = h('div.liste');
	liste();
	if (S.wahl && S.wahl !== 'neu' && !papier) setTimeout(() => los(editor)(S.wahl));
	return h('div.eintraege', h('div.links', h('div.lkopf',
		h('input#suche', { type: 'search', value: S.suche, placeholder: t('Suchen …', 'Search …'), oninput: e => { S.suche = e.target.value; liste(); } }),
		papier ? B(['Leeren', 'Empty'], async () => {
			if (!(await ja(['Den Papierkorb endgültig leeren?', 'Empty the trash for good?']))) return;
			note(t('Gelöscht: ', 'Deleted: ') + (await tu('papierkorb.leeren')).anzahl);
			await neuLaden();
		}) : B(['+ Neu', '+ New'], () => editor(null, { ordner: /^[*#]/.test(S.ordner) ? '' : S.ordner }), 'haupt')), S.el.lst), ed);
};
function liste() {
	const papier = S.ordner === '#papierkorb', q = S.suche.trim().toLowerCase();
	const l = (papier ? S.papierkorb : S.liste)
		.filter(k => papier || S.ordner === '*' || k.ordner === S.ordner)
		.filter(k => !q || [k.name, k.benutzer, k.url, k.ordner].join('\n').toLowerCase().includes(q))
		.sort((a, b) => b.favorit - a.favorit || a.name.localeCompare(b.name));
	fuell(S.el.lst, ...(l.length ? l.map(zeileEintrag) : [h('p.leer', '–')]));
}
function zeileEintrag(k) {
	const papier = k.papierkorb != null, id = k.id;
	return h('div', { class: 'zeile' + (S.wahl === id ? ' an' : ''), 'data-id': id, onclick: () => !papier && editor(id) },
		h('span', { class: 'ico a-' + k.art }, (k.name || '?')[0].toUpperCase()),
		h('div.zt', h('b', k.name || '–', k.favorit && ' ★'), h('small', k.benutzer || k.url || art(k.art))),
		k.art === 'login' && !papier && h('i', { class: 'st s' + k.staerke }),
		papier && [
			K(['Wiederherstellen', 'Restore'], async () => { await tu('eintrag.wiederherstellen', { id }); await neuLaden(); }),
			K('✕', async () => {
				if (!(await ja(t(`„${k.name}“ endgültig löschen?`, `Delete "${k.name}" for good?`)))) return;
				await tu('eintrag.loeschen', { id });
				await neuLaden();
			}),
		]);
}
async function kopieren(id, feld, index) {
	const r = await tu('eintrag.kopieren', { id, feld, index });
	note(t(`Kopiert (${r.sekunden} s)`, `Copied (${r.sekunden} s)`));
}
const ARTFELDER = {
	login: [['benutzer', BEN], ['passwort', PW, 'pw'], ['url', ['Adresse', 'Address']]],
	notiz: [],
	karte: [['inhaber', ['Inhaber', 'Holder']], ['nummer', ['Nummer', 'Number'], 'pw'], ['gueltig', ['Gültig bis', 'Valid until']], ['pruefnr', ['Prüfnummer', 'Security code'], 'pw'], ['pin', 'PIN', 'pw']],
	person: [['vorname', ['Vorname', 'First name']], ['nachname', ['Nachname', 'Last name']], ['email', 'E-Mail'], ['telefon', ['Telefon', 'Phone']], ['adresse', ['Anschrift', 'Address'], 'lang']],
};
async function editor(id, vorlage) {
	S.wahl = id || 'neu';
	for (const z of document.querySelectorAll('.zeile')) z.classList.toggle('an', z.dataset.id === id);
	const e = id ? await tu('eintrag', { id }) : { art: 'login', name: '', ...vorlage };
	if (S.el.ed?.isConnected && S.wahl === (id || 'neu')) editorZeichnen(e, id, e.totp);
}
// e wird direkt bearbeitet und ganz gespeichert, mit allen Feldern.
function editorZeichnen(e, id, altTotp) {
	clearInterval(S.uhr);
	const login = e.art === 'login', kopie = (f, n) => id && K(['kopieren', 'copy'], () => kopieren(id, f, n));
	const zeile = (l, ...x) => h('div.ez', h('span', T(l)), h('div.ei', x));
	const auf = (l, n, ...x) => h('details', { open: n > 0 && l === ANH }, h('summary', T(l) + (n != null ? ` (${n})` : '')), x);
	const felder = (ARTFELDER[e.art] || []).map(([f, l, typ]) => {
		if (f !== 'passwort') return zeile(l, feld(e, f, typ), typ !== 'lang' && kopie(f));
		const box = feld(e, f, 'pw'), i = box.firstChild;
		box.append(K(['erzeugen', 'generate'], async () => {
			i.value = e.passwort = (await tu('generator', S.gen)).passwort;
			i.type = 'text';
			i.dispatchEvent(new Event('input'));
		}));
		if (id) box.append(kopie(f));
		return zeile(l, box, messer(i));
	});
	// Der TOTP-Code läuft mit, bei geändertem Schlüssel mit dem eingegebenen.
	const code = h('b.totpcode'), rest = h('small');
	let sek = 0;
	const totp = async () => {
		const r = e.totp ? await rufe('eintrag.totp', { id: e.totp === altTotp ? id || '' : '', totp: e.totp }).catch(() => null) : null;
		code.textContent = r ? r.code : e.totp ? '–' : '';
		sek = r ? r.rest : 30;
		rest.textContent = r ? sek + ' s' : '';
	};
	// Ohne Eingabe seit 2 min ruht der Code: jede Nachricht hielte den Tresor offen.
	const tick = () => (Date.now() - S.regung < 12e4 ? totp() : (code.textContent = rest.textContent = ''));
	if (login) { S.uhr = setInterval(() => { if (--sek <= 0) tick(); else if (rest.textContent) rest.textContent = sek + ' s'; }, 1000); totp(); }
	const fbox = h('div'), abox = h('div');
	e.felder = e.felder || [];
	const felderZeichnen = () => fuell(fbox, ...e.felder.map((f, n) => h('div.feldzeile',
		feld(f, 'name'), h('input', { type: f.geheim ? 'password' : 'text', value: f.wert || '', autocomplete: 'off', oninput: ev => { f.wert = ev.target.value; } }),
		h('label.an', h('input', { type: 'checkbox', checked: !!f.geheim, onchange: ev => { f.geheim = ev.target.checked; f.typ = f.geheim ? 'geheim' : 'text'; felderZeichnen(); } }), t('geheim', 'secret')),
		kopie('felder', n), K('✕', () => { e.felder.splice(n, 1); felderZeichnen(); }))),
	K(['+ Feld', '+ Field'], () => { e.felder.push({ name: '', wert: '', typ: 'text', geheim: false }); felderZeichnen(); }));
	const anhaenge = () => fuell(abox, ...(e.anhaenge || []).map(a => h('div.feldzeile', h('span', a.name), leise(Math.ceil((a.groesse || 0) / 1024) + ' KB'),
		K(['speichern unter …', 'save as …'], async () => { const r = await tu('anhang.speichern', { id, aid: a.id }); if (r) note(r.pfad); }),
		K('✕', async () => {
			if (!(await ja(t(`Anhang „${a.name}“ entfernen?`, `Remove attachment "${a.name}"?`)))) return;
			e.anhaenge = (await tu('anhang.entfernen', { id, aid: a.id })).anhaenge;
			anhaenge();
		}))),
	id && K(['+ Datei', '+ File'], async () => { const r = await tu('anhang.hinzufuegen', { id }); if (r) { e.anhaenge = r.anhaenge; anhaenge(); } }));
	felderZeichnen();
	anhaenge();
	const speichern = async () => {
		if (!String(e.name || '').trim()) return note(['Bitte einen Namen eingeben.', 'Please enter a name.'], true);
		const r = await tu('eintrag.speichern', { id: id || '', eintrag: e });
		note(['Gespeichert.', 'Saved.']);
		await neuLaden();
		await editor(r.id);
	};
	const schliessen = () => { clearInterval(S.uhr); S.wahl = null; liste(); fuell(S.el.ed); };
	fuell(S.el.ed, h('div.ekopf',
		id ? h('span', { class: 'ico a-' + e.art }, art(e.art)[0])
			: h('select', { onchange: ev => { e.art = ev.target.value; editorZeichnen(e, id, altTotp); } }, Object.keys(ART).map(w => h('option', { value: w, selected: e.art === w }, art(w)))),
		h('input.name', { value: e.name || '', placeholder: 'Name', oninput: ev => { e.name = ev.target.value; } }),
		h('label.an', feld(e, 'favorit', 'an'), t('Favorit', 'Favourite'))),
	e._geteilt && h('p.hinweis', t('Geteilter Eintrag', 'Shared entry')),
	felder,
	login && zeile(['TOTP-Schlüssel', 'TOTP secret'], h('input', { value: e.totp || '', onchange: ev => { e.totp = ev.target.value.trim(); return totp(); } }), code, rest, e.totp && kopie('totp')),
	zeile(['Notiz', 'Note'], feld(e, 'notiz', 'lang', e.art === 'notiz' ? 10 : 3)),
	zeile(['Ordner', 'Folder'], feld(e, 'ordner')),
	zeile(['Läuft ab am', 'Expires on'], feld(e, 'ablauf', 'datum')),
	auf(['Eigene Felder', 'Custom fields'], e.felder.length, fbox),
	login && auf(['Auto-Eingabe', 'Auto-type'], null,
		zeile(['Tastenfolge', 'Key sequence'], h('input', { value: e.autotype || '', placeholder: S.einst.autotypeFolge || FOLGE, oninput: ev => { e.autotype = ev.target.value; } })),
		zeile(['Fenstertitel', 'Window title'], feld(e, 'fenster')), zeile(['Programm', 'Program'], feld(e, 'programm'))),
	e.verlauf?.length > 0 && auf(['Passwortverlauf', 'Password history'], e.verlauf.length,
		e.verlauf.map(v => zeile(datum(v.datum) + ' – ' + datum(v.bis), pwFeld(h('input', { type: 'password', value: v.passwort || '', readonly: true })), leise(v.benutzer || '')))),
	auf(ANH, (e.anhaenge || []).length, abox),
	reihe(B(['Speichern', 'Save'], speichern, 'haupt'),
		id && e.url && B(['Öffnen', 'Open'], () => tu('eintrag.oeffnen', { id })),
		id && login && B(['Tippen', 'Type'], () => tu('eintrag.tippen', { id })),
		id && !e._geteilt && B(['In den Papierkorb', 'Move to trash'], async () => { await tu('eintrag.papierkorb', { id }); schliessen(); await neuLaden(); }, 'gefahr'),
		B(['Schließen', 'Close'], schliessen)));
	if (!id) S.el.ed.querySelector('.name').focus();
}
const ANH = ['Anhänge', 'Attachments'], FOLGE = '{BENUTZER}{TAB}{PASSWORT}{ENTER}';

// Schnellsuche und Wache
async function schnellsuche(d) {
	const lst = h('div'), q = h('input', { type: 'search', placeholder: t('Suchen …', 'Search …'), oninput: () => fuellen() });
	const fuellen = () => {
		const s = q.value.trim().toLowerCase();
		const l = s ? S.liste.filter(k => k.art === 'login' && [k.name, k.benutzer, k.url].join(' ').toLowerCase().includes(s)).slice(0, 30) : d.treffer || [];
		fuell(lst, ...l.map(k => h('button.wahl', { onclick: ev => ev.currentTarget.closest('.schleier').zu(k.id) }, h('b', k.name), h('small', k.benutzer))));
	};
	fuellen();
	const id = await modal(['Schnellsuche', 'Quick search'], [d.titel && h('p.leise', d.titel), q, lst], [[ABBR]]);
	if (id) await tu('schnellsuche.wahl', { id });
}
async function wache(d) {
	const l = d.liste || [], lesbar = l.filter(a => a.lesbar);
	if (!lesbar.length) return note(l.map(a => a.name).join(', ') + t(': neue Windows-Anmeldungen.', ': new Windows credentials.'));
	if (await ja(l.map(a => a.name).join(', ') + t(': neue Windows-Anmeldungen. Lesbare importieren?', ': new Windows credentials. Import readable ones?'))) zeigeImport(await tu('import.windows', { ziele: lesbar.map(a => a.ziel) }));
}
function zeigeImport(v) { if (v) { S.import = v; S.ansicht = 'daten'; zeichnen(); } }

// Generator
V.generator = () => {
	const o = S.gen, box = h('div'), aus = h('input.gross', { readonly: true }), st = h('small');
	const erzeugen = async () => { const r = await tu('generator', o); aus.value = r.passwort; st.textContent = stufe(r); };
	const bauen = () => fuell(box, formular([['art', ['Art', 'Kind'], 'wahl', [['zeichen', ['Zeichen', 'Characters']], ['woerter', ['Wörter', 'Words']]]],
		...(o.art === 'woerter' ? [['anzahl', ['Wörter', 'Words'], 'zahl'], ['trenner', ['Trenner', 'Separator']], ['gross', 'Aa', 'an'], ['ziffer', '0–9', 'an']]
			: [['laenge', ['Länge', 'Length'], 'zahl'], ['gross', 'A–Z', 'an'], ['klein', 'a–z', 'an'], ['ziffern', '0–9', 'an'], ['zeichen', '!#%', 'an'], ['aehnlicheMeiden', ['ohne l 1 O 0', 'no l 1 O 0'], 'an']])], o));
	box.onchange = e => { if (e.target.tagName === 'SELECT') bauen(); los(erzeugen)(); };
	bauen();
	setTimeout(los(erzeugen));
	return seite('Generator', teil(null, h('div.ergebnis', aus, st), box,
		reihe(B(['Neu erzeugen', 'Generate again'], erzeugen, 'haupt'))));
};

// Sicherheit
V.sicherheit = () => {
	const box = h('div'), lbox = h('div');
	const gruppe = (l, liste2, text) => liste2.length > 0 && teil(T(l) + ` (${liste2.length})`,
		liste2.map(x => h('button.wahl', { onclick: () => { zuEintraegen(); return editor(x.id); } }, h('b', x.name || '–'), h('small', text(x)))));
	setTimeout(los(async () => {
		const r = await tu('sicherheit');
		fuell(box, h('h2', r.punkte + ' / 100 · ', leise(t(`${r.gesamt} Anmeldungen, ${r.ohneTotp} ohne TOTP`, `${r.gesamt} logins, ${r.ohneTotp} without TOTP`))),
			gruppe(['Schwache Passwörter', 'Weak passwords'], r.schwach, x => x.benutzer || x.url),
			gruppe(['Mehrfach verwendet', 'Reused'], r.doppelt, x => x.info + '×'),
			gruppe(['Älter als ein Jahr', 'Older than a year'], r.alt, x => datum(x.info)),
			gruppe(['Läuft ab (90 Tage)', 'Expiring (90 days)'], r.ablauf, x => datum(x.bis) + (x.tage < 0 ? ' · ' + t('abgelaufen', 'expired') : '')));
	}));
	return seite(['Sicherheitscheck', 'Security check'], box, teil(['Datenlecks', 'Data breaches'], B(['Prüfen', 'Check'], async () => {
		fuell(lbox, '…');
		const r = await tu('lecks').finally(() => fuell(lbox));
		fuell(lbox, h('p', t(`${r.geprueft} geprüft, ${r.funde.length} in Datenlecks.`, `${r.geprueft} checked, ${r.funde.length} in data breaches.`)),
			gruppe(['Gefunden', 'Found'], r.funde, x => x.anzahl + '×'));
	}, 'haupt'), lbox));
};

// Import, Export, Sicherungen
V.daten = () => {
	const mig = {}, ex = {}, vbox = h('div'), sbox = h('div');
	const zeigen = v => { if (v) { S.import = v; vorschau(vbox); } };
	vorschau(vbox);
	sicherungen(sbox);
	return seite(['Import, Export, Sicherung', 'Import, export, backup'],
		teil('Import',
			reihe(B(['Datei …', 'File …'], async () => zeigen(await tu('import.datei'))),
				B(['Windows-Anmeldeinformationen', 'Windows credentials'], async () => zeigen(await tu('import.windows', {})))),
			formular([['text', ['Migrationslink (otpauth-migration://…)', 'Migration link (otpauth-migration://…)'], 'lang', 2]], mig),
			B(['Link lesen', 'Read link'], async () => zeigen(await tu('import.migration', { text: mig.text.trim() }))), vbox),
		teil('Export', h('p.hinweis', t('Die Datei ist unverschlüsselt.', 'The file is not encrypted.')),
			formular([['format', 'Format', 'wahl', [['csv', 'CSV'], ['json', 'JSON'], ['xml', 'KeePass XML']]]], ex),
			B(['Exportieren …', 'Export …'], async () => { const r = await tu('export', ex); if (r) note(`${r.anzahl} → ${r.pfad}`); })),
		sbox);
};
const neuDoppelt = r => { note(t(`${r.neu} neu, ${r.doppelt} schon vorhanden.`, `${r.neu} new, ${r.doppelt} already there.`)); return neuLaden(); };
function vorschau(box) {
	const v = S.import;
	if (!v) return fuell(box);
	fuell(box, h('div.vorschau',
		h('p', `${v.format} · ${v.anzahl}` + (v.uebersprungen ? ` · ${v.uebersprungen} ${t('übersprungen', 'skipped')}` : '')),
		tabelle([['Art', 'Kind'], 'Name', BEN, ['Adresse', 'Address'], ['Ordner', 'Folder']], (v.vorschau || []).slice(0, 500).map(z => tr({}, art(z.art), z.name, z.benutzer, z.url, z.ordner))),
		reihe(B(['Verwerfen', 'Discard'], () => { S.import = null; vorschau(box); }),
			v.anzahl > 0 && B(['Übernehmen', 'Take over'], async () => {
				const r = await tu('import.uebernehmen', { puffer: v.puffer });
				S.import = null;
				vorschau(box);
				await neuDoppelt(r);
			}, 'haupt'))));
}
function sicherungen(box) {
	const e = S.einst;
	const neu = async () => { S.einst = await tu('einst.setzen', { werte: {} }); sicherungen(box); };
	const pruefen = async () => {
		const w = await frage(['Sicherung prüfen', 'Check a backup'], [['passwort', ['Passwort der Sicherung', 'Password of the backup'], 'pw']], {}, ['Danach die Datei wählen.', 'Then choose the file.']);
		const r = w && (await tu('sicherung.pruefen', { passwort: w.passwort }));
		if (!r) return;
		if (!r.ok) return note(r.datei + ': ' + fehlerText(r.fehler), true);
		const p = { datei: r.datei, passwort: w.passwort };
		const wahl = await modal(r.datei, h('p', `${r.anzahl} ${t('Einträge. Einspielen ersetzt den Tresor, danach gilt das Passwort der Sicherung.', 'entries. Restoring replaces the vault; the backup\'s password applies then.')}`),
			[[ABBR], [['Zusammenführen', 'Merge'], () => ({ m: 'sicherung.zusammenfuehren' })], [['Einspielen', 'Restore'], () => ({ m: 'sicherung.einspielen' })]]);
		const x = wahl && (await tu(wahl.m, p));
		if (x && 'neu' in x) await neuDoppelt(x);
		else if (x) { note(x.ok ? ['Eingespielt.', 'Restored.'] : fehlerText('passwort'), !x.ok); await neuLaden(); }
	};
	fuell(box, teil(['Sicherungen', 'Backups'],
		info([[['Ordner', 'Folder'], e.sicherungOrdner || t('Standard', 'default')], [['Zuletzt', 'Last'], datum(e.sicherungZuletzt, true)], [['Fehler', 'Error'], e.sicherungFehler]]),
		reihe(B(['Jetzt sichern', 'Back up now'], async () => { note((await tu('sicherung.jetzt')).datei); await neu(); }, 'haupt'),
			B(['Ordner wählen …', 'Choose folder …'], async () => { if ((await tu('sicherung.ordner')).ordner) await neu(); }),
			B(['Prüfen, einspielen …', 'Check, restore …'], pruefen))));
}

// Netzlaufwerke
const LWSTATUS = { neu: ['ungeprüft', 'not checked'], verbunden: ['verbunden', 'connected'], 'neu-verbunden': ['neu verbunden', 'reconnected'], fehler: ['Fehler', 'error'] };
const lwHolen = async () => { S.lw = await tu('laufwerke'); lwZeichnen(); };
const lwErgebnis = r => { S.lw.liste = r.liste; lwZeichnen(); note(t(`${r.gut} von ${r.gesamt} verbunden.`, `${r.gut} of ${r.gesamt} connected.`), r.gut < r.gesamt); };
V.laufwerke = () => {
	S.el.lw = h('div');
	setTimeout(los(lwHolen));
	return seite(['Netzlaufwerke', 'Network drives'],
		reihe(B(['+ Neues Laufwerk', '+ New drive'], () => lwBearbeiten(), 'haupt'),
			B(['Jetzt prüfen', 'Check now'], async () => lwErgebnis(await tu('laufwerke.pruefen', {}))),
			B(['Protokoll', 'Log'], async () => modal(['Protokoll', 'Log'], h('pre.protokoll', (await tu('laufwerke.protokoll') || []).join('\n') || '–')))),
		S.el.lw);
};
function lwZeichnen() {
	const { liste: l = [], vorhanden = [] } = S.lw || {};
	fuell(S.el.lw, l.length ? tabelle([['Aktiv', 'On'], 'Name', ['Laufwerk', 'Drive'], ['Freigabe', 'Share'], BEN, 'Status', ''],
		l.map(d => tr({ class: d.aktiv === false ? 'aus' : '' },
			h('input', { type: 'checkbox', checked: d.aktiv !== false, onchange: async ev => { await tu('laufwerk.aktiv', { id: d.id, an: ev.target.checked }); await lwHolen(); } }),
			[d.name || '–', d.tresorId && leise(t(' · Tresor', ' · vault'))], d.buchstabe || '–', d.pfad, d.benutzer || '–',
			[h('span', { class: 'status ' + d.status }, T(LWSTATUS[d.status] || d.status)), d.meldung && leise(' ' + d.meldung), h('br'),
				leise(datum(d.geprueft, true))],
			[K(['bearbeiten', 'edit'], () => lwBearbeiten(d)),
				K('✕', async () => {
					const w = await modal(['Laufwerk entfernen', 'Remove drive'], h('p', `${d.name || d.pfad}: ` + t('auch in Windows trennen?', 'also disconnect it in Windows?')),
						[[ABBR], [['Nur entfernen', 'Remove only'], () => ({ trennen: false })], [['Entfernen und trennen', 'Remove and disconnect'], () => ({ trennen: true }), true]]);
					if (w) { await tu('laufwerk.entfernen', { id: d.id, trennen: w.trennen }); await lwHolen(); }
				})]))) : h('p.leer', '–'),
	vorhanden.length > 0 && teil(['Vorschläge', 'Suggestions'], vorhanden.map(v => h('div.feldzeile', h('b', v.buchstabe), h('span', v.pfad),
		K(['übernehmen', 'take over'], () => lwBearbeiten({ buchstabe: v.buchstabe, pfad: v.pfad }))))));
}
async function lwBearbeiten(d = {}) {
	const o = { name: d.name || '', buchstabe: d.buchstabe || '', pfad: d.pfad || '', benutzer: d.benutzer || '', passwort: '', aktiv: d.aktiv !== false, tresorId: d.tresorId || '' };
	const w = await frage(d.id ? ['Laufwerk bearbeiten', 'Edit drive'] : ['Neues Laufwerk', 'New drive'], [
		['name', 'Name'], ['buchstabe', ['Buchstabe (Z:)', 'Letter (Z:)']], ['pfad', ['Freigabe (\\\\server\\…)', 'Share (\\\\server\\…)']],
		['tresorId', ['Anmeldung aus dem Tresor', 'Sign-in from the vault'], 'wahl', [['', ['– die Angaben hier –', '– the details here –']],
			...S.liste.filter(k => k.art === 'login').map(k => [k.id, k.name + (k.benutzer ? ` (${k.benutzer})` : '')])]],
		['benutzer', BEN], ['passwort', d.hatPasswort ? ['Passwort (leer = bleibt)', 'Password (empty = unchanged)'] : PW, 'pw'], ['aktiv', ['Aktiv', 'Active'], 'an'],
	], o, null, x => (x.pfad.trim() ? '' : t('Freigabe fehlt.', 'Share missing.')));
	if (!w) return;
	await tu('laufwerk.speichern', { laufwerk: d.id ? { ...w, id: d.id } : w });
	await lwHolen();
}

// Windows-Anmeldungen
V.windows = () => {
	const box = h('div');
	const holen = async () => {
		const l = await tu('windows');
		fuell(box, tabelle(['Name', ['Art', 'Type'], BEN, ['Geschrieben', 'Written'], ''],
			l.map(a => tr({ title: a.ziel }, a.name, a.typName, a.benutzer || '–', datum(a.geschrieben), [
				a.lesbar && K(PW, async () => modal(a.name, h('div.code', (await tu('windows.passwort', { ziel: a.ziel, typ: a.typ })).passwort ?? '–'))),
				K('✕', async () => {
					if (!(await ja(t(`„${a.name}“ aus Windows löschen?`, `Delete "${a.name}" from Windows?`)))) return;
					if (!(await tu('windows.loeschen', { ziel: a.ziel, typ: a.typ })).ok) note('✕', true);
					await holen();
				})]))));
	};
	const schreiben = async (a = {}) => {
		const w = await frage(a.ziel ? a.name : ['Neue Windows-Anmeldeinformation', 'New Windows credential'], [
			['ziel', ['Ziel (Server oder Adresse)', 'Target (server or address)']], ['benutzer', BEN], ['passwort', PW, 'pw'],
			['typ', ['Art', 'Type'], 'wahl', [['1', ['Allgemein', 'Generic']], ['2', ['Windows / Domäne', 'Windows / domain']]]],
		], { ziel: a.ziel || '', benutzer: a.benutzer || '', typ: String(a.typ || 1) }, null, x => (x.ziel.trim() ? '' : t('Ziel fehlt.', 'Target missing.')));
		if (!w) return;
		if (!(await tu('windows.schreiben', { ...w, typ: Number(w.typ) })).ok) note('✕', true);
		await holen();
	};
	setTimeout(los(holen));
	return seite(['Windows-Anmeldeinformationen', 'Windows credentials'], reihe(B(['+ Neu', '+ New'], () => schreiben(), 'haupt')), box);
};

// Cloud
V.cloud = () => {
	const c = S.start.cloud || {}, o = { adresse: c.adresse || '' };
	const abgleich = async () => {
		const r = await tu('cloud.abgleich');
		note(r.ok ? t(`Abgeglichen: ${r.hoch} hoch, ${r.runter} herunter.`, `Synced: ${r.hoch} up, ${r.runter} down.`) : fehlerText(r.fehler), !r.ok);
	};
	const anmelden = async () => {
		const r = await tu('cloud.login', { adresse: o.adresse.trim() });
		if (!r.ok) return note(fehlerText(r.fehler), true);
		S.cloudWartet = true;
		ansichtNeu();
	};
	return seite('Cloud', teil(null,
		info([[['Adresse', 'Address'], c.adresse],
			[BEN, c.benutzer], ['Status', c.status], [['Letzter Abgleich', 'Last sync'], c.zuletzt && datum(c.zuletzt, true)], [['Fehler', 'Error'], c.fehler && fehlerText(c.fehler)]]),
		c.verbunden ? reihe(B(['Jetzt abgleichen', 'Sync now'], abgleich, 'haupt'),
			B(['Aktualisieren', 'Refresh'], async () => { S.start.cloud = await tu('cloud.info'); ansichtNeu(); }),
			B(['Trennen', 'Disconnect'], async () => {
				if (!(await ja(['Von der Cloud trennen? Die Einträge hier bleiben.', 'Disconnect from the cloud? The entries here stay.']))) return;
				S.start.cloud = await tu('cloud.trennen');
				ansichtNeu();
			}, 'gefahr'))
			: [formular([['adresse', ['Adresse des Servers', 'Server address']]], o), S.cloudWartet
				? reihe(t('Die Anmeldung läuft im Browser …', 'Signing in with the browser …'),
					B(ABBR, async () => { await tu('cloud.loginAbbrechen'); S.cloudWartet = false; ansichtNeu(); }))
				: B(['Im Browser anmelden', 'Sign in with the browser'], anmelden, 'haupt')]));
};
async function cloudVerbinden(benutzer) {
	let r;
	const w = await frage(['Cloud-Tresor', 'Cloud vault'], [['passwort', ['Passwort des Cloud-Tresors', 'Password of the cloud vault'], 'pw']], {}, benutzer,
		async o => { r = await tu('cloud.verbinden', { passwort: o.passwort }); return r.ok ? '' : fehlerText(r.fehler); });
	if (!w) return;
	S.cloudWartet = false;
	note(t('Verbunden: ', 'Connected: ') + r.uebernommen);
	ansichtNeu();
}

// Einstellungen: [schlüssel, text, typ, x, vorgabe]
const EINST = [
	[['Allgemein', 'General'], [['sprache', ['Sprache', 'Language'], 'wahl', [['de', 'Deutsch'], ['en', 'English']], 'de'], ['fensterBeimStart', ['Fenster beim Start zeigen', 'Show window at start'], 'an', 0, false]]],
	[['Verhalten', 'Behaviour'], [
		['sperrenNach', ['Sperren nach … Minuten (0 = nie)', 'Lock after … minutes (0 = never)'], 'zahl', 0, 15],
		['sperrenBeiWindowsSperre', ['Sperren, wenn Windows sperrt', 'Lock when Windows locks'], 'an', 0, true],
		['sperrenBeimSchliessen', ['Sperren beim Schließen', 'Lock on close'], 'an', 0, false],
		['ablageSekunden', ['Zwischenablage leeren nach … s', 'Clear clipboard after … s'], 'zahl', 0, 20],
		['erkennung', ['Anmeldefenster erkennen', 'Detect sign-in windows'], 'an', 0, true],
		['erkennungGesperrt', ['Auch bei gesperrtem Tresor', 'Also while locked'], 'an', 0, true],
		['erkennungAusnahmen', ['Ausnahmen (je Zeile)', 'Exceptions (per line)'], 'lang', 0, ''],
		['autotypeAn', ['Auto-Eingabe per Tastenkürzel', 'Auto-type by shortcut'], 'an', 0, true],
		['autotypeTaste', ['Kürzel der Auto-Eingabe', 'Auto-type shortcut'], 'text', 0, 'Strg+Alt+A'],
		['autotypeFolge', ['Standard-Tastenfolge', 'Default key sequence'], 'text', 0, FOLGE],
		['schnellAn', ['Schnellsuche per Tastenkürzel', 'Quick search by shortcut'], 'an', 0, true],
		['schnellTaste', ['Kürzel der Schnellsuche', 'Quick search shortcut'], 'text', 0, 'Strg+Alt+Leertaste'],
		['waechterAn', ['Netzlaufwerke überwachen', 'Watch network drives'], 'an', 0, true],
		['waechterSekunden', ['Laufwerke prüfen alle … s', 'Check drives every … s'], 'zahl', 0, 60],
		['lwMeldung', ['Laufwerksänderungen melden', 'Report drive changes'], 'an', 0, true],
		['cloudMinuten', ['Cloud abgleichen alle … min', 'Cloud sync every … min'], 'zahl', 0, 3],
		['wacheMinuten', ['Windows-Anmeldungen prüfen alle … min', 'Check Windows logins every … min'], 'zahl', 0, 2],
		['sicherungAuto', ['Automatisch sichern', 'Back up automatically'], 'an', 0, true],
		['sicherungAnzahl', ['Aufbewahrte Sicherungen', 'Backups to keep'], 'zahl', 0, 30]]],
];
V.einst = () => {
	const o = {}, st = S.start, farbe = { hg: S.einst.hgFarbe || '#070d16', akzent: S.einst.akzentFarbe || '#18c8ff' };
	for (const [, l] of EINST) for (const [k, , , , std] of l) o[k] = S.einst[k] ?? std;
	const schalter = (l, an, f, id) => h('label.an', h('input', {
		type: 'checkbox', id, checked: !!an,
		onchange: async ev => { const c = ev.target; try { c.checked = await f(c.checked); } catch (x) { c.checked = !c.checked; throw x; } },
	}), h('span', T(l)));
	const speichern = async () => {
		const alt = S.einst.sprache;
		S.einst = st.einst = await tu('einst.setzen', { werte: o });
		note(['Gespeichert.', 'Saved.']);
		if (S.einst.sprache !== alt) zeichnen();
	};
	return seite(['Einstellungen', 'Settings'],
		teil('Windows',
			schalter(['Mit Windows starten', 'Start with Windows'], st.autostart, async an => (st.autostart = (await tu('autostart', { an })).an)),
			schalter(['Im Infobereich weiterlaufen', 'Keep running in the tray'], S.einst.imHintergrund !== false,
				async an => { const r = await tu('fenster.hintergrund', { an }); S.einst.imHintergrund = r.an; titelKnoepfe(); return r.an; }, 'hgAn'),
			schalter(['Passwortspeicher der Browser sperren', 'Block browser password saving'], st.browserSchutz,
				async an => (st.browserSchutz = (await tu('browserSchutz', { an })).an))),
		EINST.map(([l, felder]) => teil(l, formular(felder, o))),
		reihe(B(['Einstellungen speichern', 'Save settings'], speichern, 'haupt')),
		teil(['Farben', 'Colours'], formular([['hg', ['Hintergrund', 'Background'], 'farbe'], ['akzent', ['Akzent', 'Accent'], 'farbe']], farbe),
			B(['Übernehmen', 'Apply'], async () => { await tu('fenster.farbe', farbe); Object.assign(S.einst, { hgFarbe: farbe.hg, akzentFarbe: farbe.akzent }); farben(); })),
		schutz());
};
function schutz() {
	const st = S.start, box = h('section');
	const an = x => h('b', { class: x ? 'gut' : 'leise' }, x ? t('an', 'on') : t('aus', 'off'));
	const zeile = (l, zustand, knopf) => h('div.feldzeile', h('span', T(l)), zustand, knopf);
	const pwNeu = () => frage(['Hauptpasswort ändern', 'Change the master password'], [['alt', ['Bisheriges Passwort', 'Current password'], 'pw'], ['neu', ['Neues Passwort', 'New password'], 'pw'], ['neu2', WDH, 'pw']], {}, null,
		async o => neuesPw(o.neu, o.neu2) || ((await tu('tresor.passwort', { alt: o.alt, neu: o.neu })).ok ? '' : fehlerText('passwort')));
	const codeNeu = async () => {
		let code;
		const w = await frage(['Neuer Wiederherstellungscode', 'New recovery code'], [['passwort', HPW, 'pw']], {}, ['Der bisherige Code gilt dann nicht mehr.', 'The old code stops working.'],
			async o => { code = (await tu('tresor.neuerWiedercode', { passwort: o.passwort })).code; return code ? '' : fehlerText('passwort'); });
		if (w) await codeZeigen(code);
	};
	const pinAn = async () => {
		const w = await frage('PIN', [['pin', ['PIN (4 bis 12 Ziffern)', 'PIN (4 to 12 digits)'], 'pw'], ['pin2', WDH, 'pw']], {}, null,
			o => (!/^\d{4,12}$/.test(o.pin) ? t('4 bis 12 Ziffern.', '4 to 12 digits.') : o.pin !== o.pin2 ? verschieden() : ''));
		if (w) Object.assign(st, await tu('pin.an', { pin: w.pin }));
	};
	const helloUm = async () => {
		const r = await tu(st.hello ? 'hello.aus' : 'hello.an');
		if (!st.hello && !r.hello) note(['Nicht bestätigt.', 'Not confirmed.'], true);
		st.hello = r.hello;
	};
	const zweitAus = async () => {
		const w = await frage(['Zweiten Faktor ausschalten', 'Turn off the second factor'], [['passwort', HPW, 'pw']], {}, null,
			async o => ((await tu('zweitfaktor.aus', { passwort: o.passwort })).ok ? '' : fehlerText('passwort')));
		if (w) st.zweitfaktor = false;
	};
	const zweitAn = async () => {
		const r = await tu('zweitfaktor.beginnen', {}), o = {};
		st.zweitfaktor = !!(await modal(['Zweiter Faktor', 'Second factor'], [
			h('p', t('Mit der Authenticator-App scannen.', 'Scan with the authenticator app.')),
			h('img.qr', { alt: 'QR', src: 'data:image/svg+xml;charset=utf-8,' + encodeURIComponent(r.qr) }), h('p.mono', r.geheim), formular([['code', 'Code']], o),
		], [[ABBR], [['Bestätigen', 'Confirm'], async () => (await tu('zweitfaktor.bestaetigen', { code: o.code.replace(/\s/g, '') })).ok || fehlerText('code'), true]]));
	};
	const um = f => async () => { await f(); bauen(); };
	const bauen = () => fuell(box, h('h2', t('Entsperren und Schutz', 'Unlocking and protection')),
		zeile(HPW, null, B(['Ändern …', 'Change …'], pwNeu)),
		zeile(['Wiederherstellungscode', 'Recovery code'], null, B(['Neu erstellen …', 'Create new …'], codeNeu)),
		zeile('PIN', an(st.pin), st.pin ? B(['Ausschalten', 'Turn off'], um(async () => { st.pin = (await tu('pin.aus')).pin; })) : B(['Einrichten …', 'Set up …'], um(pinAn))),
		zeile('Windows Hello', an(st.hello), B(st.hello ? ['Ausschalten', 'Turn off'] : ['Einschalten', 'Turn on'], um(helloUm))),
		zeile(['Zweiter Faktor', 'Second factor'], an(st.zweitfaktor), st.zweitfaktor ? B(['Ausschalten …', 'Turn off …'], um(zweitAus)) : B(['Einrichten …', 'Set up …'], um(zweitAn))));
	bauen();
	return box;
}

// Lizenz und Update
V.lizenz = () => {
	const L = S.start.lizenz || {}, z = L.zustand || {}, o = {}, ubox = h('div');
	const setz = async m => { S.start.lizenz = await tu(m); ansichtNeu(); };
	updateZeichnen(ubox);
	return seite(['Lizenz', 'Licence'],
		h('section', { class: z.darf ? '' : 'warnung' },
			info([[['Zustand', 'State'], lizenzText(z)], [['Inhaber', 'Holder'], z.inhaber], ['E-Mail', z.email], [['Gültig bis', 'Valid until'], z.bis && datum(z.bis)],
				[['Probezeit', 'Trial'], z.art === 'test' && `${z.testRest} / ${z.testTage}`], ['Token', z.token && z.token.slice(0, 6) + '… ' + (z.tokenArt || '')],
				[['Abgelehnt', 'Rejected'], z.abgelehnt], ['Version', L.version || S.start.version]]),
			formular([['token', 'Token']], o),
			reihe(B(['Aktivieren', 'Activate'], async () => {
				const r = await tu('lizenz.aktivieren', { token: o.token.trim() });
				S.start.lizenz = r.lizenz;
				note(r.ok ? ['Lizenz aktiviert.', 'Licence activated.'] : fehlerText(r.fehler), !r.ok);
				ansichtNeu();
			}, 'haupt'), B(['Neu prüfen', 'Check again'], () => setz('lizenz.pruefen')), B(['Neu laden', 'Reload'], () => setz('lizenz')),
			z.token && B(['Token entfernen', 'Remove token'], async () => { if (await ja(['Den Token entfernen?', 'Remove the token?'])) await setz('lizenz.entfernen'); }, 'gefahr'))),
		h('h1', 'Update'), ubox);
};
function updateZeichnen(box) {
	const u = S.upd, neu = () => updateZeichnen(box);
	S.el.fort = u.laden ? h('progress', { max: u.fort?.gesamt || 1, value: u.fort?.geladen || 0 }) : null;
	fuell(box, teil(null,
		(u.version || u.grund) && h('p', u.ok ? (u.neuer ? t(`Version ${u.version} ist da.`, `Version ${u.version} is available.`) : t('Aktuell.', 'Up to date.')) : u.grund),
		u.hinweis && h('p.hinweis', u.hinweis), S.el.fort,
		reihe(B(['Nach Updates suchen', 'Check for updates'], async () => { S.upd = await tu('update.pruefen'); neu(); }),
			u.neuer && !u.geladen && B(['Herunterladen', 'Download'], async () => {
				Object.assign(u, { laden: true, fort: null }); neu();
				const r = await tu('update.holen').finally(() => { u.laden = false; neu(); });
				if (r.ok) u.geladen = true; else note(r.grund, true);
				neu();
			}, 'haupt'),
			u.geladen && B(['Installieren', 'Install'], async () => {
				if (!(await ja(['Installieren und das Programm beenden?', 'Install and close the program?']))) return;
				const r = await tu('update.starten');
				if (!r.ok) note(r.grund, true);
			}, 'haupt'))));
}

start().catch(x => { if (!x.gezeigt) note(String(x.message || x), true); });
