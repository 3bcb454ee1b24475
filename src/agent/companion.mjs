// BrinoTia Companion Agent: opens the player, sends a heartbeat every HeartbeatMs and asks the
// server for commands every PollMs. run-agent.ps1 hands it the settings of agent.config.ps1 as
// JSON in BRINOTIA_AGENT_CONFIG.
import { spawn } from 'node:child_process';
import { appendFileSync, writeFileSync } from 'node:fs';
import { dirname, join } from 'node:path';
import { fileURLToPath } from 'node:url';

const here = dirname(fileURLToPath(import.meta.url));
const config = JSON.parse(process.env.BRINOTIA_AGENT_CONFIG);
const base = config.ServerBaseUrl.replace(/\/+$/, '');
const playerUrl = config.PlayerUrl || `${base}/player/${encodeURIComponent(config.MonitorPin)}`;

function log(line) {
  appendFileSync(join(here, 'agent.log'), `${new Date().toISOString()} ${line}\n`);
}

function openUrl(url) {
  const args = ['--new-window'];
  if (config.ForceSecondary) args.push(`--window-position=${config.SecondaryX},${config.SecondaryY}`);
  args.push(url);
  // On Windows the browser is found only through start, run by cmd with every argument quoted.
  const child = process.platform === 'win32'
    ? spawn(process.env.ComSpec || 'cmd.exe', ['/d', '/s', '/c', `"start "" ${[config.BrowserExe, ...args].map((a) => `"${a}"`).join(' ')}"`],
      { windowsVerbatimArguments: true, detached: true, stdio: 'ignore' })
    : spawn(config.BrowserExe, args, { detached: true, stdio: 'ignore' });
  child.on('error', (err) => log(`No se pudo abrir ${url}: ${err.message}`));
  child.unref();
  log(`Abriendo ${url}`);
}

async function call(path, options) {
  const res = await fetch(base + path, options);
  if (res.status !== 200) throw new Error(`el servidor respondio ${res.status}`);
  return res.json();
}

async function heartbeat() {
  await call('/api/companion/heartbeat', {
    method: 'POST',
    headers: { 'content-type': 'application/json' },
    body: JSON.stringify({ pin: config.MonitorPin, token: config.MonitorToken, agent: config.AgentName }),
  });
}

async function poll() {
  const query = new URLSearchParams({ pin: config.MonitorPin, token: config.MonitorToken });
  const { commands } = await call(`/api/companion/commands?${query}`);
  for (const command of commands ?? []) {
    if (command.type === 'open') openUrl(command.url || playerUrl);
  }
}

// A failed call is logged; the next interval tries again.
function every(ms, name, job) {
  const run = () => job().catch((err) => log(`Error en ${name}: ${err.cause?.message ?? err.message}`));
  run();
  setInterval(run, ms);
}

writeFileSync(join(here, 'agent.pid'), String(process.pid));
log(`Agente ${config.AgentName} iniciado (PID ${process.pid}), servidor ${base}`);
openUrl(playerUrl);
every(config.HeartbeatMs, 'latido', heartbeat);
every(config.PollMs, 'consulta de comandos', poll);
