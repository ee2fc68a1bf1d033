// Stand-in for the company CRM server (not the real server): answers the calls the tray program
// makes — login, session check, popup setting, recording-engine health, update offer, web pages and
// the Socket.IO namespace /crm. POST /stub/calls and POST /stub/engine stand for the phone system and
// the recording engine. Listens on 127.0.0.1, port from PORT (0 = any free port).
'use strict';

const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');
const { Server } = require('socket.io');

const members = JSON.parse(fs.readFileSync(path.join(__dirname, 'members.json'), 'utf8'));
const updatesDir = process.env.UPDATES_DIR || path.join(__dirname, 'updates');
const sessions = new Map();   // session id → member_id
const calls = new Map();      // callId → last crm:call payload of a call that has not ended
let engine = null;            // last engine report: { at, captureAlive, blocked }

function memberOf(cookieHeader) {
  const m = /(?:^|;\s*)sid=([^;]+)/.exec(cookieHeader || '');
  const id = m && sessions.get(m[1]);
  return id ? members.find(x => x.member_id === id) : null;
}

// A call with no extension is everyone's; otherwise only its extension's member's.
function callIsFor(member, call) {
  return !call.extension || member.extensions.map(String).includes(String(call.extension));
}

function send(res, status, body, headers = {}) {
  const json = typeof body !== 'string';
  res.writeHead(status, { 'Content-Type': json ? 'application/json' : 'text/html; charset=utf-8', ...headers });
  res.end(json ? JSON.stringify(body) : body);
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', c => chunks.push(c));
    req.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
    req.on('error', reject);
  });
}

function compareVersions(a, b) {
  const x = a.split('.').map(Number), y = b.split('.').map(Number);
  for (let i = 0; i < Math.max(x.length, y.length); i++) {
    const d = (x[i] || 0) - (y[i] || 0);
    if (d) return d;
  }
  return 0;
}

function latestZip() {
  const files = fs.existsSync(updatesDir) ? fs.readdirSync(updatesDir) : [];
  const versions = files.map(f => /^(\d+(?:\.\d+)*)\.zip$/.exec(f)).filter(Boolean).map(m => m[1]);
  return versions.sort(compareVersions).pop() || null;
}

function engineStatus(member) {
  const ageMs = engine ? Date.now() - engine.at : null;
  const blocked = new Map((engine?.blocked || []).map(b => [String(b.extension), b.reason]));
  return {
    healthy: ageMs !== null && ageMs <= 75000 && engine.captureAlive === true,
    ageMs,
    last: engine ? { captureAlive: engine.captureAlive } : null,
    mine: (member?.extensions || []).map(ext => ({
      extension: ext,
      blocked: blocked.has(String(ext)),
      blockReason: blocked.get(String(ext)) ?? null,
    })),
  };
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://localhost');
  const route = req.method + ' ' + url.pathname;
  const member = memberOf(req.headers.cookie);

  if (route === 'POST /auth/login') {
    const form = new URLSearchParams(await readBody(req));
    const m = members.find(x => x.member_id === form.get('member_id') && x.password === form.get('password'));
    if (!m) return send(res, 302, '', { Location: '/login' });
    const sid = crypto.randomBytes(16).toString('hex');
    sessions.set(sid, m.member_id);
    return send(res, 302, '', { Location: '/files', 'Set-Cookie': `sid=${sid}; HttpOnly; Path=/` });
  }
  if (route === 'GET /health/status') return send(res, 200, engineStatus(member));
  if (route === 'GET /client/latest.json') {
    const version = latestZip();
    if (!version) return send(res, 404, { error: 'no update' });
    const bytes = fs.readFileSync(path.join(updatesDir, version + '.zip'));
    return send(res, 200, {
      version,
      sha256: crypto.createHash('sha256').update(bytes).digest('hex'),
      url: `/client/${version}.zip`,
    });
  }
  if (req.method === 'GET' && url.pathname.startsWith('/client/')) {
    const file = path.join(updatesDir, path.basename(url.pathname));
    if (!fs.existsSync(file)) return send(res, 404, { error: 'not found' });
    res.writeHead(200, { 'Content-Type': 'application/zip' });
    return res.end(fs.readFileSync(file));
  }
  if (route === 'POST /stub/calls') {
    const call = JSON.parse(await readBody(req));
    if (call.event === 'ended') calls.delete(call.callId);
    else calls.set(call.callId, call);
    for (const socket of io.of('/crm').sockets.values())
      if (socket.data.callpop && callIsFor(socket.data.member, call)) socket.emit('crm:call', call);
    return send(res, 204, '');
  }
  if (route === 'POST /stub/engine') {
    const report = JSON.parse(await readBody(req));
    engine = { at: Date.now(), captureAlive: report.captureAlive === true, blocked: report.blocked || [] };
    return send(res, 204, '');
  }

  // Everything below belongs to a logged-in member.
  if (!member) return send(res, 401, { error: 'login required' });
  if (route === 'GET /crm/active-calls') return send(res, 200, [...calls.values()].filter(c => callIsFor(member, c)));
  if (route === 'GET /crm/my-settings') return send(res, 200, { popup_enabled: member.popup_enabled });
  if (route === 'POST /crm/my-settings') {
    const body = JSON.parse(await readBody(req) || '{}');
    if (typeof body.popup_enabled === 'boolean') member.popup_enabled = body.popup_enabled;
    return send(res, 200, { popup_enabled: member.popup_enabled });
  }
  if (route === 'GET /files' || route === 'GET /crm') {
    const callId = url.searchParams.get('callId');
    const title = url.pathname === '/files' ? '담다 — 파일' : '고객 관리' + (callId ? ` — 통화 ${callId}` : '');
    const esc = s => s.replace(/[&<>"]/g, c => `&#${c.charCodeAt(0)};`);
    return send(res, 200, `<!doctype html><meta charset="utf-8"><title>${esc(title)}</title><h1>${esc(title)}</h1><p>${esc(member.member_id)}</p>`);
  }
  send(res, 404, { error: 'not found' });
}

const server = http.createServer((req, res) => {
  handle(req, res).catch(e => send(res, 400, { error: e.message }));
});
const io = new Server(server);

// Only a handshake whose cookie carries a live session may join /crm.
io.of('/crm').use((socket, next) => {
  const member = memberOf(socket.handshake.headers.cookie);
  if (!member) return next(new Error('login required'));
  socket.data.member = member;
  socket.data.callpop = socket.handshake.headers['x-cylario-client'] === 'callpop';
  next();
});

server.listen(Number(process.env.PORT || 0), '127.0.0.1', () => {
  const { address, port } = server.address();
  console.log(`listening on http://${address}:${port}`);
});
