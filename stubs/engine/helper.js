// Stand-in for the Broadcast recorder ("engine"), the Node program the app starts as
// `node helper.js` (EngineLocation: BROADCAST_NODE + BROADCAST_ENGINE_HELPER). It records
// nothing and opens no browser: it speaks the same JSON lines on stdin/stdout, keeps its
// sign-ins in memory, and follows the API's recordings/queue so a running recording shows as
// `current` and one that leaves the queue is reported finished. No packages; Node 18 or later.
'use strict';

const readline = require('readline');

const api = (process.env.HOME_RECORDER_API_URL || '').replace(/\/$/, '');
const pollMs = Number(process.env.BROADCAST_ENGINE_POLL_MS || 5000);

// The services this recorder signs in to, and the MyDisney ones that sign in together.
const supported = ['hulu', 'disney_plus', 'espn_plus', 'peacock', 'crunchyroll'];
const myDisney = ['hulu', 'disney_plus', 'espn_plus'];
const profiles = [{ name: 'Ana' }, { name: 'Kids', kids: true }, { name: 'Guest', locked: true }];

const services = Object.fromEntries(supported.map((s) => [s, 'needs_sign_in']));
let token = null;
let conditions = { hold: null, abort: false, uploads: true };
let current = null;
let signingIn = null; // { id, service }
let timer = null;

const send = (o) => process.stdout.write(JSON.stringify(o) + '\n');
const reply = (id, ok, more = {}) => send({ type: 'reply', id, ok, ...more });
const sharing = (s) => (myDisney.includes(s) ? myDisney : [s]);
const state = () => send({
  type: 'state', paired: token !== null, busy: current !== null, services,
  current, hold: conditions.hold || undefined, uploadWaiting: false,
});

async function poll() {
  if (!token || !api) return;
  let queue;
  try {
    const res = await fetch(api + '/recordings/queue', { headers: { authorization: 'Bearer ' + token } });
    if (res.status === 401) { token = null; send({ type: 'event', event: { type: 'unpaired' } }); state(); return; }
    if (!res.ok) return;
    queue = await res.json();
  } catch (e) {
    send({ type: 'log', message: 'queue: ' + e.message });
    return;
  }
  const running = queue.recording || (queue.now ? [queue.now] : []);
  const waiting = queue.queued || [];
  if (current && ![...running, ...waiting].some((q) => q.recordingId === current.recordingId)) {
    send({ type: 'event', event: { type: 'job_finished', recordingId: current.recordingId, title: current.title, service: current.service, outcome: { kind: 'ready' } } });
    current = null;
    state();
  }
  const mine = running.find((q) => services[q.service] === 'signed_in');
  if (mine && (!current || current.recordingId !== mine.recordingId)) {
    current = {
      recordingId: mine.recordingId, title: mine.name, service: mine.service,
      startedAt: Date.now(), expectedRuntimeSeconds: mine.runtimeMinutes ? mine.runtimeMinutes * 60 : undefined,
      live: false, progress: { programmeSeconds: 0, at: Date.now() },
    };
    state();
  }
}

function handle(m) {
  switch (m.type) {
    case 'token':
      token = m.token || null;
      clearInterval(timer);
      if (token) { timer = setInterval(poll, pollMs); poll(); }
      state();
      break;
    case 'state': state(); break;
    case 'conditions': conditions = { hold: m.hold || null, abort: !!m.abort, uploads: m.uploads !== false }; state(); break;
    case 'check': case 'sleep': case 'wake': reply(m.id, true); break;
    case 'sign_in':
      if (!supported.includes(m.service)) { reply(m.id, false, { message: "This recorder doesn't sign in to that service." }); break; }
      if (signingIn) reply(signingIn.id, true, { outcome: 'cancelled' });
      signingIn = { id: m.id, service: m.service };
      send({ type: 'event', event: { type: 'sign_in_step', service: m.service, step: 'signing_in' } });
      break;
    case 'confirm_sign_in':
      if (!signingIn) break;
      for (const s of sharing(signingIn.service)) services[s] = 'signed_in';
      state();
      reply(signingIn.id, true, { outcome: 'signed_in', profiles, preselected: profiles[0].name });
      signingIn = null;
      break;
    case 'cancel_sign_in':
      if (signingIn) reply(signingIn.id, true, { outcome: 'cancelled' });
      signingIn = null;
      break;
    case 'choose_profile':
      if (profiles.some((p) => p.name === m.name && !p.locked)) reply(m.id, true);
      else reply(m.id, false, { message: "That profile isn't on this account." });
      break;
    case 'disconnect':
      if (current && sharing(m.service).includes(current.service)) { reply(m.id, false, { message: 'recording now: disconnect after it finishes' }); break; }
      for (const s of sharing(m.service)) services[s] = 'needs_sign_in';
      state();
      reply(m.id, true);
      break;
    case 'sign_out':
      if (current) { reply(m.id, false, { message: 'recording now: sign out after it finishes' }); break; }
      for (const s of supported) services[s] = 'needs_sign_in';
      state();
      reply(m.id, true);
      break;
    case 'quit': process.exit(0);
  }
}

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  let m;
  try { m = JSON.parse(line); } catch { return; }
  handle(m);
}).on('close', () => process.exit(0));

send({ type: 'hello', version: 'stand-in', supported, chromeInstalled: true });
state();
