// Stand-in for the install folder's setup tool (server/desktop-setup.mjs). The real tool registers the CAD
// connection with the assistant and the browser; this one only records each step in DATA/setup.json, checks
// that the runtime of DATA/run.json answers for `test`, and prints the status as JSON. It writes nothing
// outside DATA.
import fs from 'node:fs';
import path from 'node:path';

const [command, ...rest] = process.argv.slice(2);
const dataDir = rest[rest.indexOf('--data-dir') + 1] ?? '.';
const read = file => { try { return JSON.parse(fs.readFileSync(path.join(dataDir, file), 'utf8')); } catch { return null; } };
const fail = message => { console.error(message); process.exit(1); };
const steps = ['register', 'test', 'finish', 'browser-register'];
const state = read('setup.json') ?? { steps: [] }, run = read('run.json');

if (command !== 'status' && !steps.includes(command)) fail(`Unbekannter Befehl: ${command}`);
if (command === 'test') {
  let ok = false;
  try { ok = run != null && (await fetch(new URL('/__cad_runtime/status', run.url), { signal: AbortSignal.timeout(2000) })).ok; } catch { }
  if (!ok) fail('Die lokale CAD-Laufzeit antwortet nicht.');
}
if (steps.includes(command) && !state.steps.includes(command)) {
  state.steps.push(command);
  fs.writeFileSync(path.join(dataDir, 'setup.json'), JSON.stringify(state));
}
const toml = run ? `[mcp_servers.lorrono_cad]\nurl = "${new URL('/mcp', run.url)}"\n` : null;
console.log(JSON.stringify({ steps: state.steps, running: run != null, toml }));
