// Stand-in for the BrinoTia server, not the real service: node brinotia-server.mjs PORT (0 picks a
// free one) listens on 127.0.0.1, prints its port, and keeps heartbeats and queued commands per PIN
// in memory. The agent's routes:
//   POST /api/companion/heartbeat { pin, token, agent }, GET /api/companion/commands?pin=&token=
// and the ones a person or a test uses to drive and read it:
//   POST /api/monitors/{pin}/commands { type, url } queues a command,
//   GET /api/monitors/{pin} gives { heartbeat, queued }.
import { createServer } from 'node:http';

const monitors = new Map();
const monitor = (pin) => monitors.get(pin) ?? monitors.set(pin, { heartbeat: null, commands: [] }).get(pin);

const server = createServer(async (req, res) => {
  const send = (status, body) => {
    res.writeHead(status, { 'content-type': 'application/json' });
    res.end(JSON.stringify(body));
  };
  const url = new URL(req.url, 'http://127.0.0.1');
  let body = '';
  for await (const chunk of req) body += chunk;
  try {
    const route = `${req.method} ${url.pathname}`;
    const match = url.pathname.match(/^\/api\/monitors\/([^/]+)(\/commands)?$/);
    if (route === 'POST /api/companion/heartbeat') {
      const { pin, token, agent } = JSON.parse(body);
      const mon = monitor(pin);
      mon.heartbeat = { pin, token, agent, at: new Date().toISOString(), count: (mon.heartbeat?.count ?? 0) + 1 };
      send(200, { ok: true });
    } else if (route === 'GET /api/companion/commands') {
      send(200, { commands: monitor(url.searchParams.get('pin')).commands.splice(0) });
    } else if (match && req.method === 'POST' && match[2]) {
      const mon = monitor(decodeURIComponent(match[1]));
      mon.commands.push(JSON.parse(body));
      send(200, { queued: mon.commands.length });
    } else if (match && req.method === 'GET' && !match[2]) {
      const mon = monitor(decodeURIComponent(match[1]));
      send(200, { heartbeat: mon.heartbeat, queued: mon.commands.length });
    } else {
      send(404, { error: 'not found' });
    }
  } catch (err) {
    send(400, { error: err.message });
  }
});
server.listen(Number(process.argv[2] ?? 0), '127.0.0.1', () => console.log(server.address().port));
