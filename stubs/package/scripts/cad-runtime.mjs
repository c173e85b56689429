// Stand-in for the install folder's CAD runtime (scripts/cad-runtime.mjs). It is no CAD system: `start` serves a
// plain page on 127.0.0.1:PORT/cad/ and its status address from a detached node process and records it in
// DATA/run.json; `stop` ends that process. A runtime that already answers for DATA is reused.
import { spawn } from 'node:child_process';
import fs from 'node:fs';
import http from 'node:http';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const [command, ...rest] = process.argv.slice(2);
const option = name => { const i = rest.indexOf('--' + name); return i < 0 ? undefined : rest[i + 1]; };
const runFile = path.join(option('data-dir') ?? '.', 'run.json');
const readRun = () => { try { return JSON.parse(fs.readFileSync(runFile, 'utf8')); } catch { return null; } };
const answers = async run => { try { return (await fetch(new URL('/__cad_runtime/status', run.url), { signal: AbortSignal.timeout(1000) })).ok; } catch { return false; } };
const fail = message => { console.error(message); process.exit(1); };

if (command === 'start') {
  const run = readRun();
  if (run && await answers(run)) { console.log(run.url); process.exit(0); }
  // The runtime runs on after this command; its standard streams are not this command's.
  const child = spawn(process.execPath, [fileURLToPath(import.meta.url), 'serve', ...rest], { detached: true, stdio: ['ignore', 'ignore', 'ignore', 'ipc'] });
  child.on('message', reply => { if (reply.error) fail(reply.error); console.log(reply.url); process.exit(0); });
  child.on('exit', code => fail(`Die CAD-Laufzeit wurde unerwartet beendet (${code}).`));
} else if (command === 'serve') {
  const port = Number(option('port')), url = `http://127.0.0.1:${port}/cad/`;
  const server = http.createServer((request, response) => {
    if (request.url === '/__cad_runtime/status') {
      response.writeHead(200, { 'content-type': 'application/json' });
      response.end(JSON.stringify({ ok: true, url, pid: process.pid, bridgePort: Number(option('bridge-port')) }));
    } else if (request.url.startsWith('/cad/')) {
      response.writeHead(200, { 'content-type': 'text/html; charset=utf-8' });
      response.end('<!doctype html><title>LORRONO CAD</title><h1>LORRONO CAD</h1><p>Platzhalter für die CAD-Laufzeit: Diese Seite steht für den CAD-Arbeitsplatz.</p>');
    } else { response.writeHead(404); response.end(); }
  });
  server.on('error', error => { process.send({ error: error.code === 'EADDRINUSE' ? `Port ${port} ist bereits belegt.` : error.message }); process.exit(1); });
  server.listen(port, '127.0.0.1', () => {
    fs.writeFileSync(runFile, JSON.stringify({ url, pid: process.pid }));
    process.send({ url }, () => process.disconnect());
  });
} else if (command === 'stop') {
  const run = readRun();
  if (run) {
    try { process.kill(run.pid); } catch { }
    // Waits up to 5 seconds for the process to end, so that its port is free when this command returns.
    for (let i = 0; i < 50; i++) { try { process.kill(run.pid, 0); } catch { break; } await new Promise(done => setTimeout(done, 100)); }
    fs.rmSync(runFile, { force: true });
  }
} else fail(`Unbekannter Befehl: ${command}`);
