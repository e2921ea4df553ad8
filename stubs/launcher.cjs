// Stand-in for the app's launcher script (app/launcher/launcher.cjs), run by the runtime as plain Node. It does only
// what the installed launcher waits for: it serves the session pipe of the data root, or exits 20 when another
// session already does, records each request it reads in its run folder and writes launcher-ready.json there.
'use strict';
const crypto = require('crypto'), fs = require('fs'), net = require('net'), os = require('os'), path = require('path');

const option = (name) => (process.argv.find((arg) => arg.startsWith(`--${name}=`)) || '').slice(name.length + 3);
// As InstalledDataRoot() and SessionPipeName() in the launcher; Mono serves a pipe as a Unix socket in the temp folder.
const local = process.env.LOCALAPPDATA || process.env.XDG_DATA_HOME || path.join(os.homedir(), '.local', 'share');
const dataRoot = path.join(local, 'ARAMHunter', 'data');
const pipeName = 'ARAMHunter-' + crypto.createHash('sha256').update(dataRoot.toLowerCase()).digest('hex');
const socket = path.join(os.tmpdir(), 'CoreFxPipe_' + pipeName);
const runDir = path.join(dataRoot, 'reports', option('run-id'));

net.connect(socket)
  .on('connect', () => process.exit(20))
  .on('error', () => {
    // Nothing answers: a socket file left by a session that was killed is removed before this one listens.
    fs.rmSync(socket, { force: true });
    fs.mkdirSync(runDir, { recursive: true });
    const server = net.createServer((client) => {
      let request = '';
      client.on('error', () => {}).on('data', (chunk) => { request += chunk; }).on('end', () => {
        if (request) fs.appendFileSync(path.join(runDir, 'session-requests.txt'), request + '\n');
      });
    }).listen(socket, () => {
      fs.writeFileSync(path.join(runDir, 'launcher-ready.json'), JSON.stringify({
        runId: option('run-id'),
        pid: process.pid,
        skinEditor: process.argv.includes('--skin-editor'),
        sourceExe: process.env.ARAM_HUNTER_SOURCE_EXE || null,
      }));
      const seconds = Number(option('auto-exit-seconds'));
      if (seconds > 0) setTimeout(() => server.close(() => process.exit(0)), seconds * 1000);
    });
  });
