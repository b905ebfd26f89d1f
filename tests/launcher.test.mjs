// The launcher: its start (headless and in its window), and the words its checks print.
import test from 'node:test';
import assert from 'node:assert/strict';
import fs from 'node:fs';
import path from 'node:path';
import { run, install, file, jsonl, tmp, write } from './helpers.mjs';

const at = (s) => `2026-01-01T10:00:${s}Z`;
const step = (t, id, state, detail) => ({ t: at(t), type: 'step', id, state, ...(detail && { detail }) });
const plan = (t, title, ...steps) => ({ t: at(t), type: 'plan', title, steps: steps.map(([id, label]) => ({ id, label })) });
const result = (t, status, more = {}) => ({ t: at(t), type: 'result', status, ...more });
const events = (...records) => file('events.jsonl', jsonl(...records));
// A start command of the test's own: BODY runs with put(record) appending to the events file.
const command = (body) => file('start.mjs', `import fs from 'node:fs';
const ev = process.argv[process.argv.indexOf('--events') + 1];
const put = (r) => fs.appendFileSync(ev, JSON.stringify(r) + '\\n');
${body}`);
const headless = (body) => run(['--headless', '--root', install(), 'paper'], { DT_LAUNCHER_SCRIPT: command(body) });

test('--reduce folds an events file into the launch outcome', () => {
  const r = run(['--reduce', events(plan('00.000', 'T', ['a', 'A'], ['b', 'B']), step('00.000', 'a', 'active'), 'not json',
    step('01.500', 'a', 'done', 'ok'), { t: at('01.600'), type: 'log', line: 'hi' }, result('02.000', 'started', { reason: 'R', exitCode: 0 }))]);
  assert.equal(r.code, 0);
  assert.deepEqual(r.json(), { title: 'T', logs: 1, ignored: 1,
    result: { status: 'started', reason: 'R', detail: null, exitCode: 0, code: null, explain: null, actions: [] },
    steps: [{ id: 'a', label: 'A', state: 'done', detail: 'ok', elapsedMs: 1500 }, { id: 'b', label: 'B', state: 'skipped', detail: null, elapsedMs: null }] });
});

test('--headless starts paper, and a live observe start without a broker login fails with what to do', () => {
  const root = install();
  const ok = run(['--headless', '--root', root, 'paper']);
  assert.equal(ok.code, 0, ok.err);
  const good = ok.json();
  assert.equal(good.result.status, 'started');
  assert.deepEqual(good.steps.map((s) => s.state), ['done', 'done', 'done', 'done', 'done', 'skipped', 'done']);
  assert.equal(JSON.parse(fs.readFileSync(path.join(root, 'ops/runtime/running.json'))).mode, 'paper');

  const no = run(['--headless', '--root', install({ broker: false }), 'live', 'observe']);
  assert.equal(no.code, 1);
  const bad = no.json();
  assert.equal(bad.title, 'Starting ORB Trader (live, observe)');
  assert.equal(bad.result.status, 'failed');
  assert.match(bad.result.reason, /No IBKR login is saved for the live account/);
  assert.match(bad.result.explain, /broker[/\\]live\.json/);
  assert.deepEqual(bad.result.actions, ['retry', 'send-logs']);
  assert.equal(bad.steps.find((s) => s.id === 'broker').state, 'failed');
});

test('a bad argument with --headless goes to stderr with exit 2', () => {
  for (const [args, words] of [[['--bogus'], /Unknown argument: --bogus/], [['--mode', 'demo'], /--mode must be live or paper/], [['--root'], /--root needs a value/]]) {
    const r = run(['--headless', ...args]);
    assert.equal(r.code, 2, args.join(' '));
    assert.match(r.err, words);
    assert.equal(r.out, '');
  }
});

test('headless: an install the launcher cannot start fails before running anything', () => {
  const folder = (marker) => { const dir = tmp(); if (marker) write(dir, '.managed-runtime.json', marker); return dir; };
  const cases = [[folder(), {}, /not on the managed runtime/], [folder({ status: 'migrating' }), {}, /has not finished/],
    [folder({ status: 'managed', ops: '/nonexistent/ops' }), {}, /does not exist/],
    [install(), { DT_LAUNCHER_SCRIPT: '/nonexistent/release.mjs' }, /start command is missing/]];
  for (const [root, extra, words] of cases) {
    const r = run(['--headless', '--root', root], extra);
    assert.equal(r.code, 1);
    assert.equal(r.json().result.status, 'failed');
    assert.match(r.json().result.reason, words);
  }
});

test('the launcher window starts paper and its 10 s countdown closes it with exit 0', () => {
  const root = install(), began = Date.now();
  const r = run(['--root', root, 'paper'], {}, 45000);
  assert.equal(r.code, 0, r.err);
  assert.ok(Date.now() - began >= 9000, 'closed before its countdown');
  assert.equal(JSON.parse(fs.readFileSync(path.join(root, 'ops/runtime/running.json'))).mode, 'paper');
});

test('LaunchState: a re-sent plan keeps step timing, a second result changes nothing, stray lines are ignored', () => {
  const r = run(['--reduce', events(plan('00', null, ['a', 'A'], ['a', 'dup'], ['b', 'B']), step('00', 'a', 'active'),
    plan('01', 'Again', ['a', 'A2'], ['c', 'C']), step('02.250', 'a', 'done'), step('02.500', 'c', 'active'),
    result('03', 'failed', { reason: 'first', detail: 'd', code: 'c1', actions: ['retry'], exitCode: 1 }),
    result('04', 'started', { reason: 'second', code: 'c2', actions: ['send-logs'], exitCode: 0 }),
    { type: 'plan', steps: [] }, step('05', 'zz', 'done'), step('05', 'a', 'wait'), { type: 'other' })]).json();
  assert.equal(r.title, 'Again');
  assert.deepEqual(r.steps.map((s) => [s.label, s.state, s.detail, s.elapsedMs]), [['A2', 'done', null, 2250], ['C', 'failed', 'first · d', 500]]);
  assert.deepEqual(r.result, { status: 'failed', reason: 'first', detail: 'd', exitCode: 1, code: 'c1', explain: null, actions: ['retry'] });
  assert.equal(r.ignored, 4);
});

test('headless exit code: a failed result beats exit 0; no result at all is a failure naming the exit code', () => {
  const refused = headless("put({ type: 'result', status: 'refused', reason: 'no', exitCode: 1 });");
  assert.equal(refused.code, 1);
  assert.equal(refused.json().result.status, 'refused');
  const failed = headless("put({ type: 'result', status: 'failed', reason: 'IBKR refused the login' });");
  assert.deepEqual([failed.code, failed.json().result.exitCode], [1, 1]);
  const quiet = headless("console.log('usage: release.mjs <command>');");
  assert.deepEqual([quiet.code, quiet.json().result.status, quiet.json().result.exitCode], [1, 'failed', 1]);

  const silent = headless("put({ type: 'step', id: 'release', state: 'active' }); console.error('boom'); process.exitCode = 3;");
  assert.equal(silent.code, 3);
  const r = silent.json();
  assert.deepEqual([r.result.status, r.result.reason, r.result.detail, r.result.exitCode],
    ['failed', 'The start command exited with code 3 without reporting a result', 'boom', 3]);
  assert.equal(r.steps[0].state, 'failed');
});

const progress = () => events(plan('00', 'T', ['gateway', 'Broker gateway and a label long enough to be cut'], ['b', 'B']),
  step('00', 'gateway', 'active', 'opening'));

test('the progress window checks: --status-check, --outcome-check, --tray-check of an events file', () => {
  assert.deepEqual(run(['--status-check', progress()]).json(), { bar: true,
    atOnce: 'Broker gateway and a label long enough to be cut: opening', after7s: 'Broker gateway and a label long enough to be cut: opening',
    after75s: 'Broker gateway and a label long enough to be cut: opening' });

  const failed = events(result('01', 'failed', { reason: 'IBKR refused', code: 'x', explain: 'Log in again.', actions: ['retry', 'send-logs'] }));
  assert.deepEqual(run(['--outcome-check', failed], { DT_OUTCOME_OP: 'start' }).json(), { kind: 'failed', heading: 'IBKR refused',
    status: 'Log in again.', buttons: [['retry', 'Try again'], ['send-logs', 'Send logs']], closes: false });

  const tray = run(['--tray-check', progress()]);
  assert.equal(tray.code, 0, tray.err);
  const t = tray.json();
  assert.deepEqual([t.busy, t.frames, t.distinct], [true, 8, 8]);
  assert.equal(t.tip, 'ORB Trader — Starting: Broker gateway and a label long enough …');
  assert.equal(t.tip.length, 63);
});

test('StatusText: before any step it counts the wait, once work began and none is active it says nothing new', () => {
  assert.deepEqual(run(['--status-check', events(plan('00', 'T', ['a', 'A']))]).json(),
    { bar: true, atOnce: 'Getting ready…', after7s: 'Getting ready… 7 s', after75s: 'Getting ready… 1 m 15 s' });
  assert.deepEqual(run(['--status-check', events(plan('00', 'T', ['a', 'A'], ['b', 'B']), step('00', 'a', 'done'))]).json(),
    { bar: true, atOnce: null, after7s: null, after75s: null });
});

test('OutcomeView: cancelled, unknown actions, and a failure with no report', () => {
  const view = (op, ...records) => run(['--outcome-check', events(...records)], { DT_OUTCOME_OP: op }).json();
  const told = view('start', result('01', 'cancelled', { reason: 'c', explain: 'The gateway did not stop.' }));
  assert.deepEqual([told.kind, told.status, told.closes], ['cancelled', 'The gateway did not stop.', false]);
  const quiet = view('start', result('01', 'cancelled', { reason: 'c' }));
  assert.deepEqual([quiet.kind, quiet.closes], ['cancelled', true]);
  assert.match(quiet.status, /stopped again/);

  assert.deepEqual(view('start', result('01', 'failed', { reason: 'r', code: 'x', actions: ['retry', 'teleport', 'open-settings'] })).buttons,
    [['retry', 'Try again'], ['open-settings', 'Settings']]);

  for (const [op, buttons] of [['start', [['change-login', 'Change IBKR login']]], ['login', [['change-login', 'Change IBKR login']]], ['stop', []], ['restart', []]]) {
    const v = view(op, result('01', 'failed', { reason: 'It broke' }));
    assert.deepEqual([v.heading, v.status, v.buttons], ['ORB Trader did not complete that', 'It broke', buttons], op);
  }
});
