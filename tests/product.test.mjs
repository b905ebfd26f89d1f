// The product build: its setup, one op through the runner, the tray host, and the checks of its rules.
import test from 'node:test';
import assert from 'node:assert/strict';
import { spawn } from 'node:child_process';
import fs from 'node:fs';
import path from 'node:path';
import { setTimeout as sleep } from 'node:timers/promises';
import { run, env, exe, repo, product, file, tmp } from './helpers.mjs';

test('--product-check prints the resolved setup; a folder without a sound product.json is refused', () => {
  const { root, data } = product({ prototype: true });
  const r = run(['--product-check', '--root', root, '--data', data]);
  assert.equal(r.code, 0, r.err);
  assert.deepEqual(r.json(), { install: root, data, node: process.execPath, script: path.join(repo, 'stubs', 'release.mjs'),
    version: '1.2.0', prototype: true, eventsFolder: path.join(data, 'artifacts', 'launcher'), stateFile: path.join(data, 'runtime', 'product-state.json') });

  const damaged = path.dirname(file('product.json', 'not json'));
  for (const [folder, words] of [[tmp(), /has no product\.json/], [damaged, /product\.json is damaged/]]) {
    const no = run(['--product-check', '--root', folder]);
    assert.equal(no.code, 1);
    assert.match(no.err, words);
    assert.equal(no.out, '');
  }
});

test('--job-probe runs the op it names: start with a kept login, without one it asks for a login', () => {
  const kept = product({ login: true });
  const ok = run(['--job-probe', 'start', '--root', kept.root, '--data', kept.data]);
  assert.equal(ok.code, 0, ok.err);
  assert.ok(['started', 'running'].includes(ok.json().result.status), ok.out);

  const none = product();
  const no = run(['--job-probe', 'start', '--root', none.root, '--data', none.data]);
  assert.notEqual(no.code, 0);
  const r = no.json().result;
  assert.deepEqual([r.status, r.code, r.reason, r.actions], ['failed', 'no-login', 'No IBKR login is saved', ['change-login']]);
  const stop = run(['--job-probe', 'stop', '--root', none.root, '--data', none.data]);
  assert.deepEqual([stop.code, stop.json().result.status], [0, 'stopped']);

  // A runner that writes its result line in two pieces: the probe waits for the whole line.
  const halves = file('runner.mjs', `import fs from 'node:fs';
process.stdin.once('data', (line) => {
  const text = JSON.stringify({ type: 'result', status: 'started', reason: 'ORB Trader is running', exitCode: 0 }) + '\\n';
  const events = JSON.parse(line).events;
  fs.appendFileSync(events, text.slice(0, 30));
  setTimeout(() => fs.appendFileSync(events, text.slice(30)), 1000);
});`);
  const whole = run(['--job-probe', 'start', '--root', kept.root, '--data', kept.data], { DT_LAUNCHER_SCRIPT: halves }, 20000);
  assert.deepEqual([whole.code, whole.json().result.status, whole.json().result.reason], [0, 'started', 'ORB Trader is running']);
});

test('--login-line-check: the op line is pure ASCII and a non-ASCII password parses back the same', () => {
  const password = 'pässwörd ✓😀 "\\<';
  const r = run(['--login-line-check', file('login.json', { username: 'du123', password, account: 'paper' })]);
  assert.match(r.out, /^[\x20-\x7e]+\n$/);
  assert.match(r.out, /p\\u00e4ssw\\u00f6rd \\u2713\\ud83d\\ude00/);
  assert.deepEqual(JSON.parse(r.out), { id: 'check', op: 'login', events: null, username: 'du123', password, account: 'paper' });
});

test('--open-url-check opens absolute http and https only', () => {
  for (const url of ['http://localhost:3737/orb', 'https://vendor.example/download']) assert.deepEqual(run(['--open-url-check', url]).json(), { opens: true, url, why: null });
  for (const [url, words] of [['', /no address to open yet/], ['/tmp/orb.html', /opens only web addresses/], ['file:///etc/passwd', /opens only web/], ['ftp://x.example/a', /opens only web/]]) {
    const r = run(['--open-url-check', url]).json();
    assert.deepEqual([r.opens, r.url], [false, null], url);
    assert.match(r.why, words);
  }
});

test('--show-check: a double-click waits while busy, else login, cockpit or settings', () => {
  const cases = [[{ state: 'starting', needsLogin: true }, 'wait'], [null, 'wait'], [{ state: 'setup', needsLogin: true }, 'login'],
    [{ state: 'running', loginUnproven: true, cockpitUrl: 'http://x/orb' }, 'login'], [{ state: 'running', cockpitUrl: 'http://x/orb' }, 'cockpit'],
    [{ state: 'running' }, 'settings'], [{ state: 'stopped', settingsUrl: 'http://x/settings' }, 'settings']];
  for (const [state, show] of cases) assert.deepEqual(run(['--show-check', state ? file('s.json', state) : path.join(tmp(), 'none.json')]).json(), { show }, JSON.stringify(state));
});

test('--tray-check STATE.json: the tray menu for each runner state', () => {
  const items = (state) => run(['--tray-check', file('state.json', state)]).json();
  const login = items({ state: 'setup', needsLogin: true });
  assert.deepEqual([login.Label, login.Next, login.Login, login.StartStop, login.StartStopText, login.OpenCockpit, login.Restart],
    ['Needs IBKR login', 'Next: log in to IBKR', true, true, 'Start trading', false, false]);
  const running = items({ state: 'running', account: 'paper', cockpitUrl: 'http://x/orb', settingsUrl: 'http://x/settings' });
  assert.deepEqual([running.Label, running.Next, running.StartStopText, running.Restart, running.OpenCockpit, running.OpenSettings, running.UseInstalledVisible],
    ['Trading (paper)', null, 'Stop trading', true, true, true, false]);
  const busy = items({ state: 'restarting' });
  assert.deepEqual([busy.Label, busy.Login, busy.StartStop, busy.Restart], ['Restarting', false, false, false]);
  for (const [flag, text] of [['bootPinned', 'Try the downloaded update again'], ['bootFallback', 'Try the downloaded update again'], ['runningUpdate', 'Use the installed version']]) {
    const i = items({ state: 'running', [flag]: true });
    assert.deepEqual([i.UseInstalledVisible, i.UseInstalledText], [true, text], flag);
  }
  const setup = items({ state: 'stopped', setupNeeded: true });
  assert.deepEqual([setup.SetupVisible, setup.Next, setup.SendLogs, setup.Quit], [true, 'Next: Start trading', true, true]);
});

test('--send-logs-check: sent with its reference, not sent with the reason and bundle, no answer', () => {
  const text = (output) => run(['--send-logs-check', file('out.txt', output)]).json();
  assert.deepEqual(text('Collected 2 file(s)\n{"sent":true,"reference":"ORB-AB12CD34","bundle":"/d/b.txt","reason":null}\n\n'),
    { text: 'Your logs were sent to support. Quote reference ORB-AB12CD34 when you write to them.', sent: true, reference: 'ORB-AB12CD34' });
  assert.deepEqual(text('{"sent":false,"reference":null,"bundle":"/d/b.txt","reason":"No support inbox is set"}\n'), { sent: false, reference: null,
    text: 'Your logs were not sent: No support inbox is set.\n\nThey are saved in /d/b.txt: attach that file to an email to support.' });
  for (const output of ['', 'Traceback: no JSON here\n']) {
    const r = text(output);
    assert.deepEqual([r.sent, r.reference], [false, null]);
    assert.match(r.text, /could not collect its logs: the diagnostics command gave no answer/);
  }
});

test('--runner-watch-check: frozen only at 60 s and 60 polls; exit 75 relaunches, a third restart in ten minutes stops', () => {
  const r = run(['--runner-watch-check', file('cases.txt', 'frozen 59.9 60\nfrozen 60 59\nfrozen 60 60\n\nexit 75 5\nexit 1 2\nexit 137 3\nexit 1.5 0\nfrozen soon\n')]).json();
  assert.deepEqual(r.map((d) => d.frozen ?? d.after ?? 'error'), [false, false, true, 'relaunch', 'restart', 'stopped', 'error', 'error']);
  assert.match(r[7].error, /expected: frozen SECONDS POLLS/);
  assert.equal(r[7].case, 'frozen soon');
});

test('--host-log-check: past 1 MB host.log moves to host.1.log, which a second rollover replaces', () => {
  const lines = Array.from({ length: 23 }, (_, i) => `${i}:${'x'.repeat(100 * 1024)}`);
  const r = run(['--host-log-check', file('lines.txt', lines.join('\n') + '\n')]).json();
  const numbers = (name) => r[name].map((l) => l.match(/^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}  (\d+):x+$/)[1]);
  assert.deepEqual(numbers('host.1.log'), ['11', '12', '13', '14', '15', '16', '17', '18', '19', '20', '21']);
  assert.deepEqual(numbers('host.log'), ['22']);
});

test('the tray host starts the runner with the kept login and restarts it after it dies', async () => {
  const { root, data } = product({ login: true });
  const host = spawn('mono', [exe, '--root', root, '--data', data], { env: env(), stdio: ['ignore', 'ignore', 'pipe'] });
  let err = '';
  host.stderr.on('data', (d) => { err += d; });
  const read = (name) => { try { return fs.readFileSync(path.join(data, name), 'utf8'); } catch { return ''; } };
  const state = () => { try { return JSON.parse(read('runtime/product-state.json')); } catch { return {}; } };
  const until = async (what, ok) => {
    for (const end = Date.now() + 30000; !ok(); await sleep(200)) {
      if (host.exitCode !== null || Date.now() > end) assert.fail(`no ${what} (host exit ${host.exitCode})\n${read('logs/host.log')}${err.slice(0, 2000)}`);
    }
  };
  const pids = [];
  try {
    await until('running runner', () => state().state === 'running' && /runner started/.test(read('logs/host.log')));
    const first = state().pid;
    pids.push(first);
    assert.match(read('logs/host.log'), new RegExp(`runner started: pid ${first}\\b`));
    process.kill(first, 'SIGKILL');
    await until('restart', () => state().pid !== first && state().state === 'running');
    pids.push(state().pid);
    assert.match(read('logs/host.log'), new RegExp(`runner exited: code \\d+ -> restart[^]*runner started: pid ${state().pid} \\(again: crash\\)`));
    assert.match(read('logs/runner.log'), /relaunched: crash/);
  } finally {
    host.kill('SIGKILL');
    for (const pid of [...pids, state().pid]) try { process.kill(pid, 'SIGKILL'); } catch {}
  }
});
