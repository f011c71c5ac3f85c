// STAND-IN, not the real Mesh server: one small process playing the Mesh server (control.ashx),
// the building's agent (bmsbacnet.ashx) and the building's BACnet site (a BBMD and devices),
// for the tests and local tries of the Router and the BACnet service. The site lives inside this
// process: nothing is ever sent to a real network. Message shapes: README.md beside this file.
//
//   node server.js [port] [data file]      (defaults: 4433, data.json; certificate in cert/)
'use strict';
const fs = require('fs');
const https = require('https');
const path = require('path');
const crypto = require('crypto');
const { WebSocketServer } = require('ws');

const port = Number(process.argv[2] || process.env.PORT || 4433);
const dataPath = path.resolve(process.argv[3] || path.join(__dirname, 'data.json'));
let data = JSON.parse(fs.readFileSync(dataPath, 'utf8'));
const controls = new Set();       // signed-in control.ashx sockets
const tickets = new Map();        // ticket -> { user, site, traceid, expires }
const busy = new Set();           // nodeids with an open BACnet tunnel
const fdt = new Map();            // the BBMD's foreign devices: 'ip:port' -> { ip, port, ttl, at }

const server = https.createServer({
  key: fs.readFileSync(path.join(__dirname, 'cert', 'key.pem')),
  cert: fs.readFileSync(path.join(__dirname, 'cert', 'cert.pem'))
});
const wss = new WebSocketServer({ noServer: true });
server.on('upgrade', (req, socket, head) => {
  const url = new URL(req.url, 'https://localhost');
  if (url.pathname === '/control.ashx') return wss.handleUpgrade(req, socket, head, ws => control(ws));
  if (url.pathname !== '/bmsbacnet.ashx') return refuse(socket, 404);
  const match = /^BmsBacnet client ([a-f0-9]{64})$/.exec(req.headers.authorization || '');
  const grant = match && tickets.get(match[1]);
  // Tickets are single use and short lived.
  if (grant) tickets.delete(match[1]);
  if (!grant || grant.expires < Date.now()) return refuse(socket, 401);
  wss.handleUpgrade(req, socket, head, ws => tunnel(ws, grant));
});
function refuse(socket, code) { socket.end('HTTP/1.1 ' + code + ' Refused\r\nConnection: close\r\n\r\n'); }

// An edited data file (an agent going offline, say) is pushed to every signed-in user.
fs.watchFile(dataPath, { interval: 250 }, () => {
  try { data = JSON.parse(fs.readFileSync(dataPath, 'utf8')); } catch (e) { return; }
  for (const ws of controls) lists(ws);
});

const agentOf = nodeid => data.agents.find(a => a.nodeid === nodeid);
const visible = (user, agent) => agent && user.groups.includes(agent.meshid);

function lists(ws) {
  const user = ws.user;
  ws.send(JSON.stringify({ action: 'meshes', meshes: data.groups.filter(g => user.groups.includes(g.meshid)) }));
  ws.send(JSON.stringify({ action: 'nodes', nodes: data.agents.filter(a => visible(user, a)).map(a => ({
    nodeid: a.nodeid, name: a.name, meshid: a.meshid, agentid: data.agents.indexOf(a) + 1, conn: a.online ? 1 : 0, icon: a.icon })) }));
}

function control(ws) {
  ws.on('close', () => controls.delete(ws));
  ws.on('message', raw => {
    let m;
    try { m = JSON.parse(raw.toString()); } catch (e) { return ws.close(); }
    if (!ws.user) {
      const user = m.action === 'signin' && data.users.find(u => u.username === m.username && u.password === m.password);
      if (!user) {
        ws.send(JSON.stringify({ action: 'signin', result: 'refused', message: 'Invalid user name or password.' }));
        return ws.close();
      }
      ws.user = user;
      controls.add(ws);
      ws.send(JSON.stringify({ action: 'signin', result: 'ok', userid: user.userid }));
      return lists(ws);
    }
    const answer = fields => ws.send(JSON.stringify(Object.assign({ action: m.action, reqid: m.reqid }, fields)));
    const profiles = data.profiles.filter(p => visible(ws.user, agentOf(p.nodeid)));
    switch (m.action) {
      case 'bacnetcatalog': return answer({ profiles });
      case 'bacnetprofile': {
        const profile = profiles.find(p => p.id === m.profileid && p.nodeid === m.nodeid);
        return answer(profile ? { profile } : { error: 'The shared BACnet profile was not found or you do not have access.' });
      }
      case 'interfaces': {
        const agent = agentOf(m.nodeid);
        return answer(visible(ws.user, agent) ? { netif2: agent.interfaces || {} } : { error: 'Access denied.' });
      }
      case 'bacnetauthorize': return answer(authorize(ws.user, m));
      default: return answer({ error: 'Unknown action.' });
    }
  });
}

// The code comes from the user's rights and the agent's state, in this order.
function authorize(user, m) {
  const site = m.site || {};
  const agent = agentOf(site.nodeid);
  let code = 'Supported';
  if (!visible(user, agent) || agent.meshid !== site.meshid || !user.bacnet) code = 'AccessDenied';
  else if (!agent.online) code = 'AgentOffline';
  else if (!agent.bacnet) code = 'Unsupported';
  else if (!agent.coreReady) code = 'AgentCoreNotReady';
  else if (site.mode === 'direct' && !agent.directLan) code = 'DirectLanUnsupported';
  else if (busy.has(agent.nodeid)) code = 'Busy';
  const result = { code, version: 3 };
  if (code === 'Supported' && !m.probe) {
    result.ticket = crypto.randomBytes(32).toString('hex');
    const traceid = /^[a-f0-9]{32}$/.test(m.traceid || '') ? m.traceid : crypto.randomBytes(16).toString('hex');
    tickets.set(result.ticket, { user, site, traceid, expires: Date.now() + 60000 });
  }
  return result;
}

// --- bmsbacnet.ashx: the agent's end of the tunnel and the simulated site ---------------------

const TAG = Buffer.from('BMSBAC03', 'ascii');
function frame(op, ip, port, body) {
  const head = Buffer.alloc(17);
  TAG.copy(head, 0); head[8] = op;
  ip.split('.').forEach((b, i) => { head[9 + i] = Number(b); });
  head.writeUInt16BE(port, 13); head.writeUInt16BE(body.length, 15);
  return Buffer.concat([head, body]);
}
const bvlc = (fn, body) => { const b = Buffer.concat([Buffer.from([0x81, fn, 0, 0]), body]); b.writeUInt16BE(b.length, 2); return b; };
const ipBytes = ip => Buffer.from(ip.split('.').map(Number));
const same = (a, ip, port) => a.ip === ip && a.port === port;

function tunnel(ws, grant) {
  const site = grant.site;
  const agent = agentOf(site.nodeid);
  const lan = site.mode === 'direct';
  // The agent's UDP endpoint: its LAN listener in Direct LAN, else its own temporary port.
  const self = { ip: agent.lanIp, port: lan ? site.port : agent.udpPort };
  const admitted = new Set();
  busy.add(agent.nodeid);
  ws.on('close', () => busy.delete(agent.nodeid));
  ws.send(JSON.stringify({ bacnet: 3, nodeid: site.nodeid, meshid: site.meshid, bbmd: site.bbmd, port: site.port,
    mode: site.mode, prefix: site.prefix, network: site.network, traceid: grant.traceid }));
  ws.send('c');
  if (lan && !Object.values(agent.interfaces || {}).flat().some(i => i.address === site.bbmd))
    return ws.send(frame(4, '0.0.0.0', 0, Buffer.from('LanInterfaceMissing', 'ascii')));
  ws.send(frame(2, '0.0.0.0', self.port, Buffer.alloc(0)));
  const reply = (from, payload) => ws.send(frame(3, from.ip, from.port, payload));
  const answered = device => {
    if (admitted.has(device.ip)) return;
    admitted.add(device.ip);
    ws.send(frame(5, device.ip, device.port, Buffer.from('device,' + device.instance + ' object-identifier read', 'ascii')));
  };
  ws.on('message', (raw, binary) => {
    if (!binary || raw.length < 17 || !raw.subarray(0, 8).equals(TAG)) return ws.close();
    const op = raw[8], to = { ip: Array.from(raw.subarray(9, 13)).join('.'), port: raw.readUInt16BE(13) };
    if (op === 6) { ws.send(frame(7, '0.0.0.0', 0, Buffer.alloc(0))); return ws.close(); }
    if (op !== 3) return; // op 8 is the heartbeat
    try { sendToSite(to, raw.subarray(17)); } catch (e) { /* malformed BACnet is dropped, as on a LAN */ }
  });

  function sendToSite(to, packet) {
    const bbmd = data.site.bbmd;
    const fn = packet[1], body = packet.subarray(4);
    const devices = data.site.devices;
    if (!lan && same(bbmd, to.ip, to.port)) {
      const key = self.ip + ':' + self.port;
      if (fn === 5) { // Register-Foreign-Device: recorded with its TTL; TTL 0 removes it
        const ttl = body.readUInt16BE(0);
        if (ttl === 0) fdt.delete(key); else fdt.set(key, { ip: self.ip, port: self.port, ttl, at: Date.now() });
        return reply(bbmd, bvlc(0, Buffer.from([0, 0])));
      }
      // A registration lasts its TTL plus 30 s of grace.
      const left = r => r.ttl + 30 - Math.floor((Date.now() - r.at) / 1000);
      for (const [k, r] of fdt) if (left(r) <= 0) fdt.delete(k);
      if (fn === 6) { // Read-FDT: each registration, its TTL and the seconds left
        const entries = [...fdt.values()].map(r =>
          Buffer.concat([ipBytes(r.ip), Buffer.from([r.port >> 8, r.port & 255, r.ttl >> 8, r.ttl & 255, left(r) >> 8, left(r) & 255])]));
        return reply(bbmd, bvlc(7, Buffer.concat(entries)));
      }
      if (fn !== 9 && fn !== 10) return;
      // Distribute-Broadcast-To-Network from a device that is not registered: NAK.
      if (fn === 9 && !fdt.has(key)) return reply(bbmd, bvlc(0, Buffer.from([0x00, 0x60])));
      const npdu = parseNpdu(body);
      if (npdu.message === 18) return reply(bbmd, bvlc(10, networkNumberIs()));
      // Distributed broadcasts reach the devices; their local broadcasts come back forwarded.
      if (fn === 9 && whoIs(npdu)) for (const d of devices.filter(d => inRange(npdu, d))) {
        reply(bbmd, bvlc(4, Buffer.concat([ipBytes(d.ip), Buffer.from([d.port >> 8, d.port & 255]), iAm(d)])));
        answered(d);
      }
      return;
    }
    const device = devices.find(d => same(d, to.ip, to.port));
    const npdu = parseNpdu(fn === 9 || fn === 10 || fn === 11 ? body : Buffer.alloc(0));
    // In Direct LAN, traffic sent to the agent's own listener is broadcast on the LAN.
    const targets = device && fn === 10 ? [device] : lan && same(self, to.ip, to.port) && fn === 9 ? devices : [];
    for (const d of targets) {
      if (npdu.message === 18) reply(d, bvlc(10, networkNumberIs()));
      else if (whoIs(npdu) && inRange(npdu, d)) { reply(d, bvlc(device ? 10 : 11, iAm(d))); answered(d); }
    }
  }
}

function parseNpdu(b) {
  if (b.length < 2 || b[0] !== 1) return {};
  const control = b[1]; let o = 2;
  // Addressed to another network (a DNET other than the global 0xFFFF): not for this site.
  if ((control & 0x20) && b.readUInt16BE(2) !== 0xFFFF) return {};
  if (control & 0x20) o += 3 + b[o + 2];
  if (control & 0x08) o += 3 + b[o + 2];
  if (control & 0x20) o += 1;
  return control & 0x80 ? { message: b[o] } : { apdu: b.subarray(o) };
}
const whoIs = n => n.apdu && n.apdu[0] === 0x10 && n.apdu[1] === 0x08;
// An optional Who-Is range: context tags 0 and 1 with 1..3 byte values.
function inRange(n, d) {
  const a = n.apdu; if (!a || a.length <= 2) return true;
  let o = 2; const read = () => { const len = a[o] & 7; let v = 0; for (let i = 1; i <= len; i++) v = v * 256 + a[o + i]; o += 1 + len; return v; };
  const low = read(), high = read();
  return d.instance >= low && d.instance <= high;
}
const networkNumberIs = () => Buffer.from([1, 0x80, 19, data.site.network >> 8, data.site.network & 255, 1]);
// I-Am: device object identifier, max APDU 1476, segmentation none, vendor id.
const iAm = d => Buffer.from([1, 0x00, 0x10, 0x00, 0xC4, 0x02, (d.instance >> 16) & 0x3F, (d.instance >> 8) & 255, d.instance & 255,
  0x22, 0x05, 0xC4, 0x91, 0x03, 0x21, d.vendor & 255]);

server.listen(port, '127.0.0.1', () => console.log('Mesh server stand-in on wss://localhost:' + port + ' (data: ' + dataPath + ')'));
