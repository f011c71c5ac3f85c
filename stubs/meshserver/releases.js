// STAND-IN, not the real release host: serves the elneNia release manifest and the setup it names
// on https://releases.example (127.0.0.1:443; the README's setup maps that name to this machine),
// for the Router's Check for updates and Install BACnet Support. The manifest is computed from the
// file it serves. The installer is not part of this source: by default a short placeholder file is
// served, which the Router's own checks refuse.
//
//   node releases.js [version] [setup file]      (defaults: 1.12.9, setup-placeholder.txt)
'use strict';
const fs = require('fs');
const https = require('https');
const path = require('path');
const crypto = require('crypto');

const version = process.argv[2] || '1.12.9';
const setupPath = path.resolve(process.argv[3] || path.join(__dirname, 'setup-placeholder.txt'));
const setupUrl = '/downloads/elnenia/elneNia-Remote-Access-Setup.exe';

const server = https.createServer({
  key: fs.readFileSync(path.join(__dirname, 'cert', 'key.pem')),
  cert: fs.readFileSync(path.join(__dirname, 'cert', 'cert.pem'))
}, (req, res) => {
  const url = new URL(req.url, 'https://releases.example');
  if (req.method !== 'GET') return send(res, 404, 'text/plain', 'Not found.');
  if (url.pathname === setupUrl) return send(res, 200, 'application/octet-stream', fs.readFileSync(setupPath));
  if (url.pathname !== '/downloads/elnenia/release.json') return send(res, 404, 'text/plain', 'Not found.');
  // Read on every request, so a replaced setup file is described as it is now.
  const setup = fs.readFileSync(setupPath);
  send(res, 200, 'application/json', JSON.stringify({
    Version: version, SetupUrl: 'https://releases.example' + setupUrl,
    Sha384: crypto.createHash('sha384').update(setup).digest('hex'), Size: setup.length,
    BacnetProtocol: 1, BacnetSessionProtocol: 1, BacnetLocalClientProtocol: 1, BacnetProfileProtocol: 1 }));
});
function send(res, code, type, body) { res.writeHead(code, { 'Content-Type': type, 'Content-Length': Buffer.byteLength(body) }); res.end(body); }

server.listen(443, '127.0.0.1', () => console.log('Release host stand-in on https://releases.example (version ' + version + ', setup: ' + setupPath + ')'));
