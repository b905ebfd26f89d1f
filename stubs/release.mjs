// Stand-in for the trading bot's tools/release.mjs (not in this repo): it plays
// the command the launcher and the tray host run, so they can be exercised
// without the bot. It never trades and never reaches a broker; every answer
// comes from its arguments, its stdin and the files below. Node 20, no packages.
//
//   node release.mjs start --mode live|paper [--observe] --events FILE
//       cwd = install folder. Reads .managed-runtime.json {"status":"managed","ops"},
//       <ops>/runtime/managed.json {"serverPort","release"}, <ops>/broker/<mode>.json
//       {"username"} and <ops>/runtime/running.json; writes running.json on success.
//   node release.mjs run
//       The tray host's runner. Data folder = DT_OPERATIONS_ROOT (else cwd). Reads op
//       lines {"id","op","events",...} on stdin; reads settings.json, product/login.json,
//       product/update.json, product/use-installed.json, product/retry-release.json,
//       product/position.json; writes runtime/product-state.json, product/login.json,
//       logs/runner.log and artifacts/launcher/<stamp>-start.jsonl. Never prints.
//   node release.mjs diagnostics --send
//       Bundles <data>/logs/** and runtime/product-state.json into
//       <data>/support/orb-trader-logs-<stamp>.txt and copies it into settings.json
//       "supportInbox". Last stdout line: {"sent","reference","bundle","reason"}.
//
// Events are JSON Lines (plan, step, log, result) appended to the events file.
// DT_STUB_STEP_MS (default 300) is the wait per step; DT_STUB_HEARTBEAT_MS
// (default 2000) the state file heartbeat of `run`.
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';
import readline from 'node:readline';

const envMs = (name, fallback) => (Number(process.env[name]) >= 0 && process.env[name] !== '' ? Number(process.env[name]) : fallback);
const STEP_MS = envMs('DT_STUB_STEP_MS', 300);
const HEARTBEAT_MS = envMs('DT_STUB_HEARTBEAT_MS', 2000) || 2000;
const now = () => new Date().toISOString();
const stamp = () => now().replace(/[-:.]/g, '');   // yyyyMMddTHHmmssSSSZ
const sleep = (ms) => new Promise((resolve) => setTimeout(resolve, ms));
const sha256 = (data) => crypto.createHash('sha256').update(data).digest('hex');

function readJson(file) {
  try { return JSON.parse(fs.readFileSync(file, 'utf8').replace(/^\uFEFF/, '')); } catch { return null; }
}
function writeJson(file, value) {   // whole file or nothing: temp file, then rename
  fs.mkdirSync(path.dirname(file), { recursive: true });
  const temp = `${file}.${process.pid}.tmp`;
  fs.writeFileSync(temp, JSON.stringify(value, null, 2) + '\n');
  fs.renameSync(temp, file);
}
function emit(events, record) {
  if (!events) return;
  fs.mkdirSync(path.dirname(events), { recursive: true });
  fs.appendFileSync(events, JSON.stringify({ t: now(), ...record }) + '\n');
}
const plan = (title, steps) => ({ type: 'plan', title, steps: steps.map(({ id, label, explain }) => ({ id, label, explain })) });
const failed = (reason, code, explain, actions, detail) =>
  ({ status: 'failed', reason, ...(detail && { detail }), exitCode: 1, code, explain, actions });

const STEP = {
  release: { id: 'release', label: 'Release', explain: 'Checks which release this install runs.' },
  gateway: { id: 'gateway', label: 'Broker gateway', explain: 'Starts IB Gateway, the program that connects ORB Trader to Interactive Brokers.' },
  broker: { id: 'broker', label: 'Broker login and safety check', explain: 'Signs in with the saved IBKR login and checks the account before any order.' },
  services: { id: 'services', label: 'Services', explain: 'Starts the bot and its cockpit.' },
  ready: { id: 'ready', label: 'Bot readiness', explain: 'Waits until the bot says it is ready. It starts DISARMED.' },
  hold: { id: 'hold', label: 'Startup hold', explain: 'With observe, the bot watches the market and sends no orders.' },
  tray: { id: 'tray', label: 'Tray icon', explain: 'Puts ORB Trader in the notification area.' },
  login: { id: 'login', label: 'Save IBKR login', explain: 'Keeps the login on this PC. The password itself is never written down.' },
};

function usage() {
  process.stderr.write('Usage:\n  node release.mjs start --mode live|paper [--observe] --events FILE\n' +
    '  node release.mjs run\n  node release.mjs diagnostics --send\n');
  return 2;
}

// ---- start: the launcher window and --headless ------------------------------
async function startCommand(args) {
  const option = (name) => { const i = args.indexOf(name); return i >= 0 ? args[i + 1] : undefined; };
  const mode = option('--mode'), events = option('--events'), observe = args.includes('--observe');
  if ((mode !== 'live' && mode !== 'paper') || !events) return usage();
  const root = process.cwd();
  const step = (id, state, detail) => {
    emit(events, { type: 'step', id, state, ...(detail && { detail }) });
    console.log(`${id}: ${state}${detail ? ` - ${detail}` : ''}`);
  };
  const log = (line) => { emit(events, { type: 'log', line }); console.log(line); };
  const finish = (result) => {
    emit(events, { type: 'result', ...result });
    (result.exitCode ? console.error : console.log)(result.reason);
    return result.exitCode;
  };

  const marker = readJson(path.join(root, '.managed-runtime.json'));
  const ops = marker && marker.ops;
  if (!marker || marker.status !== 'managed' || !ops || !fs.existsSync(ops)) {
    const reason = !marker ? 'This folder is not on the managed runtime'
      : marker.status !== 'managed' ? `The managed migration has not finished (status: ${marker.status ?? 'none'})`
      : 'The operations folder named in .managed-runtime.json does not exist';
    return finish(failed(reason, 'not-managed',
      `ORB Trader starts only from a managed install: ${path.join(root, '.managed-runtime.json')} must say "status":"managed" and name an existing ops folder. Send the logs to support.`,
      ['send-logs'], ops || root));
  }

  const title = `Starting ORB Trader (${mode}${observe ? ', observe' : ''})`;
  const steps = ['release', 'gateway', 'broker', 'services', 'ready', 'hold', 'tray'].map((key) => STEP[key]);
  emit(events, plan(title, steps));
  log(`${title} from ${root}, ops folder ${ops}`);
  const runningFile = path.join(ops, 'runtime', 'running.json');
  const running = readJson(runningFile);
  if (running && running.mode === mode) {
    log(`runtime/running.json says the ${mode} account has been running since ${running.at ?? 'an unknown time'}`);
    return finish({ status: 'running', reason: 'ORB Trader is already running', detail: `${mode} account`, exitCode: 0 });
  }
  if (running) log(`runtime/running.json names the ${running.mode} account; starting ${mode} replaces it`);

  const managed = readJson(path.join(ops, 'runtime', 'managed.json'));
  const port = Number.isInteger(managed && managed.serverPort) ? managed.serverPort : 3737;
  const brokerFile = path.join(ops, 'broker', `${mode}.json`);
  const work = {
    release: () => (managed && managed.release ? ['done', String(managed.release)] : ['warn', 'runtime/managed.json names no release']),
    gateway: () => ['done', `IB Gateway for the ${mode} account`],
    broker: () => {
      const login = readJson(brokerFile);
      if (login && typeof login.username === 'string' && login.username.trim()) return ['done', `signed in as ${login.username.trim()}`];
      const detail = fs.existsSync(brokerFile) ? `${brokerFile} has no username` : `${brokerFile} is missing`;
      return ['failed', detail, failed(`No IBKR login is saved for the ${mode} account`, 'no-broker-login',
        `Save the IBKR login for the ${mode} account (a JSON file ${brokerFile} with "username"), then try again.`, ['retry', 'send-logs'], detail)];
    },
    services: () => ['done', `cockpit on http://localhost:${port}/orb`],
    ready: () => ['done', 'DISARMED: arm it on the cockpit'],
    hold: () => (observe ? ['done', 'observe only: no orders are sent'] : ['skipped', 'not asked for (no --observe)']),
    tray: () => ['done', 'the launcher shows it'],
  };
  for (const { id } of steps) {
    step(id, 'active');
    await sleep(STEP_MS);
    const [state, detail, failure] = work[id]();
    step(id, state, detail);
    if (failure) return finish(failure);
  }
  writeJson(runningFile, { mode, observe, at: now() });
  log(`wrote ${runningFile}`);
  return finish({ status: 'started', reason: 'ORB Trader is running', detail: `${mode} account${observe ? ', observe only' : ''}`, exitCode: 0 });
}

// ---- run: the product tray host's runner -------------------------------------
async function runCommand() {
  const data = process.env.DT_OPERATIONS_ROOT || process.cwd();
  const at = (...parts) => path.join(data, ...parts);
  const stateFile = at('runtime', 'product-state.json');
  const loginFile = at('product', 'login.json');
  const settings = () => readJson(at('settings.json')) || {};
  const kept = () => readJson(loginFile);
  const port = () => (Number.isInteger(settings().serverPort) ? settings().serverPort : 3737);
  const note = (line) => {
    fs.mkdirSync(at('logs'), { recursive: true });
    fs.appendFileSync(at('logs', 'runner.log'), `${now()} ${line}\n`);
  };
  const S = {
    pid: process.pid, at: null, state: 'stopped', reason: null, needsLogin: false, loginUnproven: false,
    account: null, liveAllowed: false, lastOp: null, lastStatus: null, lastReason: null, lastExplain: null,
    opEvents: null, cockpitUrl: null, settingsUrl: null, alertAt: null, alertTitle: null, alertText: null,
    bootPinned: false, bootFallback: false, runningUpdate: false, setupNeeded: false,
    previewId: null, previewPosition: null, previewWorking: null,
  };
  const save = (changes = {}) => {
    const was = S.state;
    Object.assign(S, changes);
    const login = kept();
    Object.assign(S, {
      at: now(), account: login && (login.account === 'live' || login.account === 'paper') ? login.account : null,
      liveAllowed: settings().liveAllowed === true, settingsUrl: `http://localhost:${port()}/settings`,
      cockpitUrl: S.state === 'running' ? `http://localhost:${port()}/orb` : null,
    });
    try { writeJson(stateFile, S); } catch (error) { note(`state file not written: ${error.message}`); }
    if (S.state !== was || 'reason' in changes) note(`state ${S.state}${S.reason ? ` - ${S.reason}` : ''}`);
  };

  // Which copy runs: the update it downloaded, or the installed one.
  const product = (name) => at('product', name);
  note(`runner ${process.pid} up in ${data} (host ${process.env.DT_PRODUCT_HOST_VERSION ?? '?'}, session ${process.env.DT_PRODUCT_HOST_SESSION ?? '?'})` +
    (process.env.DT_PRODUCT_RELAUNCH_REASON ? `, relaunched: ${process.env.DT_PRODUCT_RELAUNCH_REASON}` : ''));
  if (fs.existsSync(product('retry-release.json'))) {
    for (const name of ['retry-release.json', 'use-installed.json']) fs.rmSync(product(name), { force: true });
    note('retry-release.json: trying the downloaded update again');
  }
  const update = readJson(product('update.json'));
  if (update) {
    if (update.needsSetup) S.setupNeeded = true;
    else if (update.broken) S.bootFallback = true;
    else if (fs.existsSync(product('use-installed.json'))) S.bootPinned = true;
    else S.runningUpdate = true;
    note(`update ${update.version ?? '?'}: ${S.setupNeeded ? 'needs the new Setup, running installed' : S.bootFallback ? 'broken, fell back to installed'
      : S.bootPinned ? 'pinned to installed (use-installed.json)' : 'running it'}`);
  }

  let current = null;   // the op with steps in progress
  async function operate(msg, ctx) {
    const { op, events } = msg;
    const wasRunning = S.state === 'running';
    if (op === 'start' && wasRunning) return { status: 'running', reason: 'ORB Trader is already running', exitCode: 0 };
    const stops = op === 'stop' || op === 'restart' || (op === 'login' && wasRunning);
    const account = op === 'login' ? msg.account : (kept() || {}).account;
    const title = op === 'stop' ? 'Stopping ORB Trader' : `${stops ? 'Restarting' : 'Starting'} ORB Trader${account ? ` (${account})` : ''}`;
    const busy = op === 'stop' ? 'stopping' : stops ? 'restarting' : 'starting';
    const pre = op === 'stop' ? '' : 'stop-';
    const stopRun = () => (wasRunning ? ['done', 'stopped'] : ['skipped', 'was not running']);
    const steps = [
      ...(op === 'login' ? [{ ...STEP.login, run: () => keep(msg) }] : []),
      ...(stops ? [
        { id: `${pre}services`, label: 'Stop services', explain: 'Stops the bot and its cockpit. Orders resting at IBKR stay.', run: stopRun },
        { id: `${pre}gateway`, label: 'Stop broker gateway', explain: 'Closes IB Gateway.', run: stopRun },
      ] : []),
      ...(op === 'stop' ? [] : [
        { ...STEP.gateway, run: () => ['done', `IB Gateway for the ${(kept() || {}).account ?? 'kept'} account`] },
        { ...STEP.broker, run: brokerCheck },
        { ...STEP.services, run: () => ['done', `cockpit on port ${port()}`] },
        { ...STEP.ready, run: () => ['done', 'DISARMED: arm it on the cockpit'] },
      ]),
    ];
    emit(events, plan(title, steps));
    if ((op === 'start' || op === 'restart') && !kept()) {
      const reason = 'No IBKR login is saved';
      save({ state: 'setup', needsLogin: true, reason });
      return failed(reason, 'no-login', 'Enter your IBKR username and password, then ORB Trader starts.', ['change-login']);
    }
    let began = false;
    for (const { id, label, run } of steps) {
      if (id !== 'login' && !began) { began = true; save({ state: busy, reason: title }); }
      emit(events, { type: 'step', id, state: 'active' });
      await sleep(STEP_MS);
      if (ctx.cancelled) {
        emit(events, { type: 'step', id, state: 'failed', detail: 'cancelled' });
        if (began) save({ state: 'stopped', reason: `${title}: cancelled` });
        return { status: 'cancelled', reason: `${title}: cancelled`, detail: `at ${label}`, exitCode: 1 };
      }
      const [state, detail, failure, changes] = run();
      emit(events, { type: 'step', id, state, ...(detail && { detail }) });
      note(`${op}: ${id} ${state}${detail ? ` - ${detail}` : ''}`);
      if (failure) { if (changes) save(changes); return failure; }
    }
    if (op === 'stop') {
      save({ state: 'stopped', reason: 'ORB Trader stopped' });
      return { status: 'stopped', reason: wasRunning ? 'ORB Trader stopped trading' : 'ORB Trader was not running', exitCode: 0 };
    }
    save({ state: 'running', reason: 'ORB Trader is running' });
    emit(events, { type: 'log', line: `cockpit: ${S.cockpitUrl}` });
    return { status: 'started', reason: 'ORB Trader is running', detail: `${(kept() || {}).account} account, DISARMED`, exitCode: 0 };
  }

  function keep({ username, password, account }) {
    const user = typeof username === 'string' ? username.trim() : '';
    const pass = typeof password === 'string' ? password : '';
    if (!user || !pass) return ['failed', 'username or password is empty', failed('The IBKR username or password is empty',
      'login-empty', 'Type both your IBKR username and password, then save again.', ['change-login'])];
    if (account !== 'paper' && account !== 'live') return ['failed', `unknown account "${account}"`, failed(`Unknown account "${account}"`,
      'login-account', 'Choose Paper or Live, then save again.', ['change-login'])];
    if (account === 'live' && settings().liveAllowed !== true) return ['failed', 'live trading is not allowed here', failed(
      'This build trades the paper account only', 'live-not-allowed',
      'Choose the paper account. Live trading needs "liveAllowed": true in settings.json.', ['change-login'])];
    writeJson(loginFile, { username: user, account, passwordSha256: sha256(pass) });
    S.needsLogin = false; S.loginUnproven = false;
    return ['done', `kept for ${user} (${account})`];
  }

  function brokerCheck() {
    const login = kept();
    if (!login) {
      const reason = 'No IBKR login is saved';
      return ['failed', 'product/login.json is missing', failed(reason, 'no-login', 'Enter your IBKR username and password, then ORB Trader starts.',
        ['change-login']), { state: 'setup', needsLogin: true, reason }];
    }
    if (login.account === 'live' && settings().liveAllowed !== true) {
      const reason = 'IBKR refused the live login';
      return ['failed', 'live trading is not allowed (settings.json liveAllowed)', failed(reason, 'live-refused',
        `The kept login ${login.username} is for the live account, but this install no longer allows live trading. Log in to the paper account, or send the logs to support.`,
        ['change-login', 'send-logs']), { state: 'setup', loginUnproven: true, reason }];
    }
    S.loginUnproven = false;
    return ['done', `signed in as ${login.username} (${login.account})`];
  }

  async function handle(msg) {
    const { id = null, op, events = null } = msg;
    note(`op ${op} ${id ?? ''}${events ? ` -> ${events}` : ''}`);
    if (!msg.self) S.opEvents = null;
    if (op === 'relaunch') {
      save({ state: 'restarting', reason: 'relaunching' });
      note('relaunch: exiting with code 75');
      process.exit(75);
    }
    let result;
    if (['login', 'start', 'stop', 'restart'].includes(op)) {
      const ctx = current = { op, cancelled: false };
      try { result = await operate(msg, ctx); } finally { current = null; }
    } else {
      result = failed(`Unknown op ${op}`, 'unknown-op', `This runner knows login, start, stop, restart, cancel, preview and relaunch, not "${op}".`, ['send-logs']);
    }
    emit(events, { type: 'result', ...result });
    const alert = result.status === 'failed' && ['login', 'start', 'restart'].includes(op);
    save({
      lastOp: op, lastStatus: result.status, lastReason: result.reason ?? null, lastExplain: result.explain ?? null,
      alertAt: alert ? now() : null, alertTitle: alert ? 'ORB Trader could not start' : null, alertText: alert ? result.reason : null,
    });
    note(`op ${op} ${id ?? ''}: ${result.status} - ${result.reason}`);
  }

  let chain = Promise.resolve();
  const enqueue = (msg) => { chain = chain.then(() => handle(msg)).catch((error) => note(`op failed: ${error.stack}`)); };
  const heartbeat = setInterval(() => save(), HEARTBEAT_MS);

  const login = kept();
  if (login) {
    const events = at('artifacts', 'launcher', `${stamp()}-start.jsonl`);
    save({ state: 'starting', reason: 'Starting with the kept IBKR login', opEvents: events, needsLogin: false });
    enqueue({ id: null, op: 'start', events, self: true });
  } else {
    save({ state: 'setup', reason: 'Log in to IBKR to start', needsLogin: true });
  }

  const input = readline.createInterface({ input: process.stdin, crlfDelay: Infinity });
  input.on('line', (line) => {
    if (!line.trim()) return;
    let msg;
    try { msg = JSON.parse(line); } catch { note(`ignored a line that is not JSON (${line.length} chars)`); return; }
    if (!msg || typeof msg !== 'object') return;
    if (msg.op === 'cancel') {
      note(current ? `cancel: ${current.op} stops after its current step` : 'cancel: nothing in progress');
      if (current) current.cancelled = true;
    } else if (msg.op === 'preview') {
      const position = fs.existsSync(product('position.json')) ? readJson(product('position.json')) : {};
      save({
        previewId: msg.id ?? null,
        previewPosition: position ? position.open === true : null,
        previewWorking: position ? (Number.isInteger(position.working) ? position.working : 0) : null,
      });
    } else enqueue(msg);
  });
  // Closed input means quit: finish what is queued, stop what runs, leave.
  input.on('close', () => {
    note('input closed: quitting');
    chain.then(async () => {
      if (S.state === 'running') await operate({ op: 'stop', events: null }, { cancelled: false });
      clearInterval(heartbeat);
      save({ state: 'stopped', reason: 'ORB Trader quit' });
      process.exit(0);
    });
  });
}

// ---- diagnostics --send: bundle the logs and hand them to support -----------
function diagnosticsCommand(args) {
  if (!args.includes('--send')) return usage();
  const data = process.env.DT_OPERATIONS_ROOT || process.cwd();
  const answer = (result) => { console.log(JSON.stringify(result)); return result.sent ? 0 : 1; };
  const walk = (folder) => {
    let entries;
    try { entries = fs.readdirSync(folder, { withFileTypes: true }); } catch { return []; }
    return entries.sort((a, b) => a.name.localeCompare(b.name))
      .flatMap((entry) => (entry.isDirectory() ? walk(path.join(folder, entry.name)) : entry.isFile() ? [path.join(folder, entry.name)] : []));
  };
  const files = walk(path.join(data, 'logs'));
  const stateFile = path.join(data, 'runtime', 'product-state.json');
  if (fs.existsSync(stateFile)) files.push(stateFile);
  if (!files.length) {
    console.log(`Nothing to collect in ${data}.`);
    return answer({ sent: false, reference: null, bundle: null, reason: 'There are no logs to send' });
  }
  const text = files.map((file) => {
    const content = fs.readFileSync(file, 'utf8');
    return `=== ${path.relative(data, file).split(path.sep).join('/')} ===\n${content}${content.endsWith('\n') ? '' : '\n'}`;
  }).join('\n');
  const bundle = path.join(data, 'support', `orb-trader-logs-${stamp()}.txt`);
  fs.mkdirSync(path.dirname(bundle), { recursive: true });
  fs.writeFileSync(bundle, text);
  console.log(`Collected ${files.length} file(s) into ${bundle}`);

  const inbox = (readJson(path.join(data, 'settings.json')) || {}).supportInbox;
  const notSent = (reason) => { console.log(`Not sent: ${reason}`); return answer({ sent: false, reference: null, bundle, reason }); };
  if (typeof inbox !== 'string' || !inbox.trim()) return notSent('No support inbox is set (supportInbox in settings.json)');
  if (!fs.existsSync(inbox) || !fs.statSync(inbox).isDirectory()) return notSent(`The support inbox folder does not exist: ${inbox}`);
  try { fs.copyFileSync(bundle, path.join(inbox, path.basename(bundle))); } catch (error) { return notSent(`Could not copy the logs to ${inbox}: ${error.message}`); }
  const reference = `ORB-${sha256(fs.readFileSync(bundle)).slice(0, 8).toUpperCase()}`;
  console.log(`Sent to ${inbox}`);
  console.log(`Reference: ${reference}`);
  return answer({ sent: true, reference, bundle, reason: null });
}

const [command, ...rest] = process.argv.slice(2);
const commands = { start: startCommand, run: runCommand, diagnostics: diagnosticsCommand };
if (!commands[command]) process.exitCode = usage();
else Promise.resolve(commands[command](rest)).then((code) => { if (code !== undefined) process.exitCode = code; });
