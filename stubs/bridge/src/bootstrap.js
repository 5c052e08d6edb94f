/* Stand-in for the bridge service, the Node.js program outside this repo that the launcher
   starts: it serves only what the launcher calls, with Node's own http module. */
const fs = require('fs');
const http = require('http');
const path = require('path');

const config = JSON.parse(fs.readFileSync(path.join(__dirname, '..', 'config', 'config.json'), 'utf8'));
const port = config.port || 8123;
let wrongTries = 0;

function answer(res, code, type, body) {
  res.writeHead(code, { 'Content-Type': type });
  res.end(body);
}

function clientGate(req, res) {
  let body = '';
  req.on('data', (chunk) => { body += chunk; });
  req.on('end', () => {
    let password;
    try { password = JSON.parse(body).password; } catch (e) { password = undefined; }
    if (!config.clientPassword) return answer(res, 400, 'application/json', '{"error":"no password"}');
    if (wrongTries >= 5) return answer(res, 429, 'application/json', '{"error":"too many tries"}');
    if (password === config.clientPassword) {
      wrongTries = 0;
      return answer(res, 200, 'application/json', '{"ok":true}');
    }
    wrongTries++;
    answer(res, 401, 'application/json', '{"error":"wrong password"}');
  });
}

const server = http.createServer((req, res) => {
  const page = /^\/(client|admin|overlay)\/$/.exec(req.url);
  if (req.method === 'GET' && page) {
    return answer(res, 200, 'text/html; charset=utf-8', '<!doctype html><title>' + page[1] + '</title><h1>' + page[1] + '</h1>');
  }
  if (req.method === 'POST' && req.url === '/api/shutdown') {
    res.on('finish', () => process.exit(0));
    return answer(res, 200, 'application/json', '{"ok":true}');
  }
  if (req.method === 'POST' && req.url === '/api/client-gate') return clientGate(req, res);
  answer(res, 404, 'text/plain', 'not found');
});

server.listen(port, '127.0.0.1', () => console.log('bridge listening on http://127.0.0.1:' + port));
